/*
 * Keeps one lifecycle row per work order in SQLite, holding the intake condition, the customer's
 * repair authorization and the final delivery, and guards status and money changes on closed
 * orders. Ensure creates the table. Intake inserts the row. Authorize and Deliver later fill their
 * own columns once each, because each UPDATE only matches while the timestamp is still NULL.
 * CheckStatus and CheckFinancialMutable read work_orders.status inside the caller's transaction.
 * ApplyDirect and Read open their own connections from a file path, and ApplyDirect commits only
 * if the chosen action throws nothing.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MotoTaller.Cliente;

public static class OrderLifecycle
{
    /// <summary>
    /// A null value becomes DBNull.Value so SQLite stores NULL instead of the parameter being
    /// rejected.
    /// </summary>
    private static void Param(SqliteCommand c, string name, object? value) => c.Parameters.AddWithValue(name, value ?? DBNull.Value);
    /// <summary>
    /// A missing key or a non-string value gives an empty string. The length check runs after
    /// trimming, so "  abc  " counts as 3 characters. It throws when the text is over max, or when
    /// required is set and the text is empty.
    /// </summary>
    private static string Str(JsonElement e, string key, int max = 500, bool required = false)
    {
        var s = e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
        if (s.Length > max || (required && s.Length == 0)) throw new ArgumentException("Verifica " + key + " (máximo " + max + " caracteres).");
        return s;
    }
    /// <summary>
    /// IF NOT EXISTS lets this run before every operation. order_id as primary key allows at most
    /// one lifecycle row per order, and the mileage CHECK matches the range enforced in Intake.
    /// </summary>
    public static void Ensure(SqliteConnection db, SqliteTransaction? tx=null)
    {
        using var c=db.CreateCommand(); c.Transaction=tx;
        c.CommandText=@"CREATE TABLE IF NOT EXISTS order_lifecycle(
            order_id TEXT PRIMARY KEY REFERENCES work_orders(id),
            mileage INTEGER NULL CHECK(mileage IS NULL OR (mileage>=0 AND mileage<=9999999)),
            fuel TEXT NOT NULL DEFAULT '',
            condition_notes TEXT NOT NULL DEFAULT '',
            accessories TEXT NOT NULL DEFAULT '',
            keys_received TEXT NOT NULL DEFAULT '',
            intake_at TEXT NOT NULL,
            authorized_by TEXT NOT NULL DEFAULT '',
            authorization_channel TEXT NOT NULL DEFAULT '',
            authorization_notes TEXT NOT NULL DEFAULT '',
            authorized_at TEXT NULL,
            delivered_to TEXT NOT NULL DEFAULT '',
            delivery_notes TEXT NOT NULL DEFAULT '',
            delivery_at TEXT NULL
        );";
        c.ExecuteNonQuery();
    }
    /// <summary>
    /// Only the presence of a key counts, so {"fuel":null} still returns true.
    /// </summary>
    public static bool HasIntake(JsonElement e)
        => new[]{"mileage","fuel","conditionNotes","accessories","keysReceived"}.Any(k=>e.TryGetProperty(k,out _));
    /// <summary>
    /// Returns without writing when no intake key is present. A second intake for the same order
    /// hits the primary key and the insert fails.
    /// </summary>
    public static void Intake(SqliteConnection db,SqliteTransaction? tx,string orderId,JsonElement e)
    {
        if(!HasIntake(e))return;
        int? mile=null;
        if(e.TryGetProperty("mileage",out var m)&&m.ValueKind!=JsonValueKind.Null){
            // Accepts a JSON integer or a numeric string: "12500" gives 12500, a blank string
            // gives null, and 12.5 fails TryGetInt32 and throws.
            if(m.ValueKind==JsonValueKind.Number&&m.TryGetInt32(out var value))mile=value;
            else if(m.ValueKind==JsonValueKind.String&&int.TryParse(m.GetString(),out value))mile=value;
            else if(m.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(m.GetString()))mile=null;
            else throw new ArgumentException("Kilometraje inválido.");
            // A null mileage compares false on both sides, so it passes this range check.
            if(mile<0||mile>9999999)throw new ArgumentException("Kilometraje fuera de rango.");
        }
        // An empty fuel value is allowed, meaning it was not given. Any other value must be one of
        // the listed codes.
        var fuel=Str(e,"fuel",25); var allowed=new[]{"VACIO","CUARTO","MEDIO","TRES_CUARTOS","LLENO","NO_IDENTIFICADO"};
        if(fuel!=""&&!allowed.Contains(fuel))throw new ArgumentException("Nivel de combustible inválido.");
        var notes=Str(e,"conditionNotes",1400);var acc=Str(e,"accessories",700);var keys=Str(e,"keysReceived",200);
        // Condition notes are mandatory here even though Str is not told to require them.
        if(string.IsNullOrWhiteSpace(notes))throw new ArgumentException("Describe el estado físico de ingreso de la motocicleta.");
        using var c=db.CreateCommand();c.Transaction=tx;
        c.CommandText=@"INSERT INTO order_lifecycle
            (order_id,mileage,fuel,condition_notes,accessories,keys_received,intake_at)
            VALUES($id,$mileage,$fuel,$condition,$acc,$keys,$time)";
        Param(c,"$id",orderId);Param(c,"$mileage",mile);Param(c,"$fuel",fuel);
        Param(c,"$condition",notes);Param(c,"$acc",acc);Param(c,"$keys",keys);
        // The timestamp uses UTC in the round-trip "O" format, so the stored text sorts in time
        // order.
        Param(c,"$time",DateTimeOffset.UtcNow.ToString("O"));
        if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException("No se guardó la recepción.");
    }
    /// <summary>
    /// ExecuteScalar returns null when no row matches, which turns a missing order into an
    /// ArgumentException.
    /// </summary>
    private static string Status(SqliteConnection db,SqliteTransaction? tx,string orderId)
    {using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT status FROM work_orders WHERE id=$id";Param(c,"$id",orderId);return c.ExecuteScalar()?.ToString()??throw new ArgumentException("Orden inexistente.");}
    private static bool HasRecord(SqliteConnection db,SqliteTransaction? tx,string orderId)
    {using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT 1 FROM order_lifecycle WHERE order_id=$id";Param(c,"$id",orderId);return c.ExecuteScalar()!=null;}
    /// <summary>
    /// Refuses any change on ENTREGADA or CANCELADA orders, and sends ENTREGADA through Deliver.
    /// Moving to EN_REPARACION or LISTA needs a recorded authorization only when a lifecycle row
    /// exists, so orders without an intake skip that check.
    /// </summary>
    public static void CheckStatus(SqliteConnection db,SqliteTransaction? tx,string orderId,string newStatus)
    {
        var current=Status(db,tx,orderId);
        if(current=="ENTREGADA"||current=="CANCELADA")throw new ArgumentException("Una orden entregada o cancelada no admite cambios de estado.");
        if(newStatus=="ENTREGADA")throw new ArgumentException("Utiliza Finalizar entrega para registrar quién recibe y verificar el saldo.");
        if((newStatus=="EN_REPARACION"||newStatus=="LISTA")&&HasRecord(db,tx,orderId)){
            using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT authorized_at FROM order_lifecycle WHERE order_id=$id";Param(c,"$id",orderId);
            // A NULL authorized_at comes back as DBNull rather than a string, so an order that was
            // never authorized is rejected.
            if(c.ExecuteScalar()is not string)throw new ArgumentException("Antes de reparar debes registrar la autorización del cliente.");
        }
    }
    /// <summary>
    /// Callers run this before editing parts, labor or payments, so closed orders keep their
    /// amounts.
    /// </summary>
    public static void CheckFinancialMutable(SqliteConnection db,SqliteTransaction? tx,string orderId)
    {
        var current=Status(db,tx,orderId);
        if(current=="ENTREGADA"||current=="CANCELADA")throw new ArgumentException("La orden está cerrada. No se pueden modificar cobros, mano de obra ni refacciones.");
    }
    /// <summary>
    /// Validates the order id as a GUID and the channel against a fixed set, then requires an open
    /// order with an intake row. The "authorized_at IS NULL" condition makes the authorization
    /// write-once: a second call updates 0 rows and throws.
    /// </summary>
    public static void Authorize(SqliteConnection db,SqliteTransaction tx,JsonElement e)
    {
        var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Orden inválida.");
        var name=Str(e,"authorizedBy",150,true);var channel=Str(e,"authorizationChannel",25,true);
        if(!new[]{"PRESENCIAL","TELEFONO","WHATSAPP","OTRO"}.Contains(channel))throw new ArgumentException("Medio de autorización inválido.");
        var notes=Str(e,"authorizationNotes",900);
        var st=Status(db,tx,orderId);if(st=="ENTREGADA"||st=="CANCELADA")throw new ArgumentException("No se puede autorizar una orden cerrada.");
        if(!HasRecord(db,tx,orderId))throw new ArgumentException("Primero registra los datos de ingreso de la motocicleta.");
        using var c=db.CreateCommand();c.Transaction=tx;
        c.CommandText=@"UPDATE order_lifecycle SET authorized_by=$name,
            authorization_channel=$channel,authorization_notes=$notes,authorized_at=$date
            WHERE order_id=$id AND authorized_at IS NULL";
        Param(c,"$name",name);Param(c,"$channel",channel);Param(c,"$notes",notes);
        Param(c,"$date",DateTimeOffset.UtcNow.ToString("O"));Param(c,"$id",orderId);
        if(c.ExecuteNonQuery()!=1)throw new ArgumentException("La autorización ya quedó registrada. No se puede sobrescribir.");
    }
    /// <summary>
    /// Only a LISTA order with no outstanding balance can be delivered. The lifecycle row is
    /// created if it is missing. Delivery is then recorded once, and the status moves to ENTREGADA.
    /// </summary>
    public static void Deliver(SqliteConnection db,SqliteTransaction tx,JsonElement e)
    {
        var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Orden inválida.");
        var receiver=Str(e,"deliveredTo",150,true);var notes=Str(e,"deliveryNotes",900);
        if(Status(db,tx,orderId)!="LISTA")throw new ArgumentException("Marca la orden como LISTA antes de registrar su entrega.");
        // Saldo definitivo = refacciones + mano de obra - pagos
        using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText=@"SELECT
                COALESCE((SELECT SUM(quantity*unit_price_cents) FROM order_parts WHERE work_order_id=$id),0)
                +COALESCE((SELECT SUM(amount_cents) FROM order_labor WHERE work_order_id=$id),0)
                -COALESCE((SELECT SUM(amount_cents) FROM payments WHERE work_order_id=$id),0)";Param(c,"$id",orderId);
            // Example: parts 2 × 15000 plus labor 20000 minus payments 45000 leaves 5000 cents,
            // giving "$50.00". A zero or negative balance, meaning overpaid, lets delivery go
            // ahead.
            var due=Convert.ToInt64(c.ExecuteScalar()!);if(due>0)throw new ArgumentException("Hay saldo pendiente de $"+(due/100m).ToString("N2")+". Registra el pago antes de entregar.");}
        // Orders that skipped intake get a minimal row where every other column takes its default,
        // so the delivery UPDATE below has a row to match.
        if(!HasRecord(db,tx,orderId)){using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO order_lifecycle(order_id,intake_at) VALUES($id,$at)";Param(c,"$id",orderId);Param(c,"$at",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();} }
        using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText=@"UPDATE order_lifecycle SET delivered_to=$receiver,
                delivery_notes=$notes,delivery_at=$date
                WHERE order_id=$id AND delivery_at IS NULL";
            Param(c,"$receiver",receiver);Param(c,"$notes",notes);Param(c,"$date",DateTimeOffset.UtcNow.ToString("O"));Param(c,"$id",orderId);
            if(c.ExecuteNonQuery()!=1)throw new ArgumentException("La entrega ya estaba registrada.");}
        // Re-checking status='LISTA' in the WHERE clause catches a change since the earlier read.
        // Updating 0 rows throws, so the transaction is not committed.
        using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText="UPDATE work_orders SET status='ENTREGADA' WHERE id=$id AND status='LISTA'";Param(c,"$id",orderId);if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException("La orden cambió durante la entrega.");}
    }
    /// <summary>
    /// Ensure runs before the transaction starts. An exception from the action skips Commit, and
    /// disposing the uncommitted transaction rolls it back.
    /// </summary>
    public static string ApplyDirect(string dbPath,string json)
    {
        using var doc=JsonDocument.Parse(json);
        // ForeignKeys=true makes SQLite enforce the order_id reference to work_orders on this
        // connection. DefaultTimeout gives waiting commands 15 seconds.
        using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=dbPath,ForeignKeys=true,DefaultTimeout=15}.ToString());
        db.Open();Ensure(db);using var tx=db.BeginTransaction();
        // Only "authorizeRepair" and "completeDelivery" are dispatched, and the action name is
        // echoed back in the result.
        var action=Str(doc.RootElement,"action",40,true);
        if(action=="authorizeRepair")Authorize(db,tx,doc.RootElement);
        else if(action=="completeDelivery")Deliver(db,tx,doc.RootElement);
        else throw new ArgumentException("Acción no permitida.");
        tx.Commit();return JsonSerializer.Serialize(new{ok=true,direct=true,action});
    }
    /// <summary>
    /// Reads without a transaction. An order with no lifecycle row returns hasIntake=false and no
    /// other fields.
    /// </summary>
    public static string Read(string dbPath,JsonElement e)
    {
        var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Selecciona una orden válida.");
        using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=dbPath,ForeignKeys=true,DefaultTimeout=15}.ToString());
        db.Open();Ensure(db);using var c=db.CreateCommand();
        c.CommandText=@"SELECT mileage,fuel,condition_notes,accessories,keys_received,
           intake_at,authorized_by,authorization_channel,authorization_notes,authorized_at,
           delivered_to,delivery_notes,delivery_at
           FROM order_lifecycle WHERE order_id=$id";Param(c,"$id",orderId);
        using var r=c.ExecuteReader();
        if(!r.Read())return JsonSerializer.Serialize(new{ok=true,action="getOrderLifecycle",orderId,hasIntake=false});
        // Column ordinals follow the SELECT order. The three nullable columns (mileage,
        // authorized_at, delivery_at) map to JSON null.
        return JsonSerializer.Serialize(new{ok=true,action="getOrderLifecycle",orderId,hasIntake=true,
            mileage=r.IsDBNull(0)?(int?)null:r.GetInt32(0),fuel=r.GetString(1),conditionNotes=r.GetString(2),accessories=r.GetString(3),
            keysReceived=r.GetString(4),intakeAt=r.GetString(5),authorizedBy=r.GetString(6),authorizationChannel=r.GetString(7),
            authorizationNotes=r.GetString(8),authorizedAt=r.IsDBNull(9)?null:r.GetString(9),deliveredTo=r.GetString(10),
            deliveryNotes=r.GetString(11),deliveryAt=r.IsDBNull(12)?null:r.GetString(12)});
    }
}
