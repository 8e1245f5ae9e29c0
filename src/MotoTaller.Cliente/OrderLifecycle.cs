/*
 * Records the life of a workshop order in a side table keyed by order id, and guards the status
 * changes of the `work_orders` row. Intake writes the lifecycle row with the motorcycle's
 * reception data. Authorize then stamps the customer's approval on that row once. Deliver checks
 * the balance, stamps the receiver and moves the order from LISTA to ENTREGADA. Every step runs
 * inside a caller's transaction and reads the order status first, so closed orders (ENTREGADA or
 * CANCELADA) reject changes. ApplyDirect and Read open their own connections on a database path
 * and answer with JSON strings.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace MotoTaller.Cliente;
public static class OrderLifecycle{
  /// <summary>
  /// Null becomes DBNull.Value so the column is stored as SQL NULL rather than making the parameter
  /// invalid.
  /// </summary>
  static void Param(SqliteCommand c,string name,object? value)=>c.Parameters.AddWithValue(name,value??DBNull.Value);
  /// <summary>
  /// A missing or non-string property yields an empty string, and strings are trimmed before the
  /// checks. For example, "  LLENO  " becomes "LLENO" and is then measured against `max`.
  /// </summary>
  static string Str(JsonElement e,string key,int max=500,bool required=false){
    var s=e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?(v.GetString()??"").Trim():"";
    if(s.Length>max || required&&s.Length==0)throw new ArgumentException("Verifica "+key+" (máximo "+max+" caracteres).");
    return s;
  }
  /// <summary>
  /// CREATE TABLE IF NOT EXISTS lets this run on every connection open without error, inside or
  /// outside a transaction.
  /// </summary>
  public static void Ensure(SqliteConnection db,SqliteTransaction? tx=null){
    using var c=db.CreateCommand();c.Transaction=tx;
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
        );";c.ExecuteNonQuery();
  }
  /// <summary>
  /// Only the presence of a key counts, so a property whose value is null still marks the payload
  /// as carrying intake data.
  /// </summary>
  public static bool HasIntake(JsonElement e)=>new[]{"mileage","fuel","conditionNotes","accessories","keysReceived"}.Any(key=>e.TryGetProperty(key,out _));
  public static void Intake(SqliteConnection db,SqliteTransaction tx,string orderId,JsonElement e){
    // Payloads without any intake key leave the order with no lifecycle row.
    if(!HasIntake(e))return;
    int? miles=null;
    // A number must fit Int32 (12.5 is rejected), a numeric string is parsed, and a blank string
    // means no reading.
    if(e.TryGetProperty("mileage",out var m)&&m.ValueKind!=JsonValueKind.Null){
      if(m.ValueKind==JsonValueKind.Number&&m.TryGetInt32(out var v))miles=v;
      else if(m.ValueKind==JsonValueKind.String&&int.TryParse(m.GetString(),out v))miles=v;
      else if(m.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(m.GetString()))miles=null;
      else throw new ArgumentException("Kilometraje inválido.");
      // These bounds match the table's CHECK constraint, so the caller gets a readable message
      // instead of a constraint failure.
      if(miles<0||miles>9999999)throw new ArgumentException("Kilometraje fuera de rango.");
    }
    var fuel=Str(e,"fuel",25);
    // An empty fuel level is allowed; any other value must be one of the fixed codes.
    if(fuel!=""&&!new[]{"VACIO","CUARTO","MEDIO","TRES_CUARTOS","LLENO","NO_IDENTIFICADO"}.Contains(fuel))throw new ArgumentException("Nivel de combustible inválido.");
    var condition=Str(e,"conditionNotes",1400);var acc=Str(e,"accessories",700);var keys=Str(e,"keysReceived",200);
    // Because Str trims, a note made only of spaces counts as missing.
    if(string.IsNullOrWhiteSpace(condition))throw new ArgumentException("Describe el estado físico de ingreso de la motocicleta.");
    using var c=db.CreateCommand();c.Transaction=tx;
    // A plain INSERT means a second intake for the same order fails on the primary key instead of
    // replacing the first reception.
    c.CommandText=@"INSERT INTO order_lifecycle
            (order_id,mileage,fuel,condition_notes,accessories,keys_received,intake_at)
            VALUES($id,$mileage,$fuel,$condition,$acc,$keys,$time)";
    Param(c,"$id",orderId);Param(c,"$mileage",miles);Param(c,"$fuel",fuel);
    Param(c,"$condition",condition);Param(c,"$acc",acc);Param(c,"$keys",keys);
    Param(c,"$time",DateTimeOffset.UtcNow.ToString("O"));
    if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException("No se guardó la recepción.");
  }
  static string Status(SqliteConnection db,SqliteTransaction tx,string orderId){
    using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT status FROM work_orders WHERE id=$id";
    // A missing order row makes ExecuteScalar return null, which turns into the "order does not
    // exist" error.
    Param(c,"$id",orderId);return c.ExecuteScalar()?.ToString()??throw new ArgumentException("Orden inexistente.");
  }
  static bool HasRecord(SqliteConnection db,SqliteTransaction tx,string orderId){
    using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT 1 FROM order_lifecycle WHERE order_id=$id";
    Param(c,"$id",orderId);return c.ExecuteScalar()!=null;
  }
  public static void CheckStatus(SqliteConnection db,SqliteTransaction tx,string orderId,string newStatus){
    var old=Status(db,tx,orderId);
    if(old=="ENTREGADA"||old=="CANCELADA")throw new ArgumentException("Una orden entregada o cancelada no admite cambios de estado.");
    if(newStatus=="ENTREGADA")throw new ArgumentException("Utiliza Finalizar entrega para registrar quién recibe y verificar el saldo.");
    // The authorization requirement applies only to orders that have a lifecycle row; orders
    // without intake data pass this check.
    if((newStatus=="EN_REPARACION"||newStatus=="LISTA")&&HasRecord(db,tx,orderId)){
      using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT authorized_at FROM order_lifecycle WHERE order_id=$id";
      Param(c,"$id",orderId);
      // authorized_at is NULL until Authorize runs, and a NULL comes back as DBNull rather than a
      // string.
      if(c.ExecuteScalar() is not string)throw new ArgumentException("Antes de reparar debes registrar la autorización del cliente.");
    }
  }
  /// <summary>
  /// Called before changing charges, labor or parts, so closed orders keep their totals.
  /// </summary>
  public static void CheckFinancialMutable(SqliteConnection db,SqliteTransaction tx,string orderId){
    var status=Status(db,tx,orderId);if(status=="ENTREGADA"||status=="CANCELADA")throw new ArgumentException("La orden está cerrada. No se pueden modificar cobros, mano de obra ni refacciones.");
  }
  public static void Authorize(SqliteConnection db,SqliteTransaction tx,JsonElement e){
    var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Orden inválida.");
    var authorizedBy=Str(e,"authorizedBy",150,true);
    var channel=Str(e,"authorizationChannel",25,true);if(!new[]{"PRESENCIAL","TELEFONO","WHATSAPP","OTRO"}.Contains(channel))throw new ArgumentException("Medio de autorización inválido.");
    var notes=Str(e,"authorizationNotes",900);var status=Status(db,tx,orderId);
    if(status=="ENTREGADA"||status=="CANCELADA")throw new ArgumentException("No se puede autorizar una orden cerrada.");
    // The UPDATE below needs an existing row; without intake data there is nothing to authorize.
    if(!HasRecord(db,tx,orderId))throw new ArgumentException("Primero registra los datos de ingreso de la motocicleta.");
    using var c=db.CreateCommand();c.Transaction=tx;
    c.CommandText=@"UPDATE order_lifecycle SET authorized_by=$name,
            authorization_channel=$channel,authorization_notes=$notes,authorized_at=$date
            WHERE order_id=$id AND authorized_at IS NULL";
    Param(c,"$name",authorizedBy);Param(c,"$channel",channel);Param(c,"$notes",notes);
    Param(c,"$date",DateTimeOffset.UtcNow.ToString("O"));Param(c,"$id",orderId);
    if(c.ExecuteNonQuery()!=1)throw new ArgumentException("La autorización ya quedó registrada. No se puede sobrescribir.");
  }
  public static void Deliver(SqliteConnection db,SqliteTransaction tx,JsonElement e){
    var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Orden inválida.");
    var receiver=Str(e,"deliveredTo",150,true);var notes=Str(e,"deliveryNotes",900);
    if(Status(db,tx,orderId)!="LISTA")throw new ArgumentException("Marca la orden como LISTA antes de registrar su entrega.");
    // The balance is parts plus labor minus payments, in cents. For example, 2 × 15000 in parts
    // plus 20000 in labor, minus 45000 paid, leaves a balance of 5000.
    using(var pay=db.CreateCommand()){pay.Transaction=tx;pay.CommandText=@"SELECT
                COALESCE((SELECT SUM(quantity*unit_price_cents) FROM order_parts WHERE work_order_id=$id),0)
                +COALESCE((SELECT SUM(amount_cents) FROM order_labor WHERE work_order_id=$id),0)
                -COALESCE((SELECT SUM(amount_cents) FROM payments WHERE work_order_id=$id),0)";
      // Any positive balance blocks delivery; the 5000-cent example is shown as 50.00, formatted
      // for the current culture. Overpayment, a negative balance, is allowed through.
      Param(pay,"$id",orderId);var due=Convert.ToInt64(pay.ExecuteScalar());if(due>0)throw new ArgumentException("Hay saldo pendiente de $"+(due/100m).ToString("N2")+". Registra el pago antes de entregar.");}
    // A minimal row with only intake_at is created so that orders delivered without intake data
    // still get a row for the delivery UPDATE.
    if(HasRecord(db,tx,orderId)==false){using var rec=db.CreateCommand();rec.Transaction=tx;rec.CommandText="INSERT INTO order_lifecycle(order_id,intake_at) VALUES($id,$at)";Param(rec,"$id",orderId);Param(rec,"$at",DateTimeOffset.UtcNow.ToString("O"));rec.ExecuteNonQuery();}
    using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText=@"UPDATE order_lifecycle SET delivered_to=$receiver,
                delivery_notes=$notes,delivery_at=$date
                WHERE order_id=$id AND delivery_at IS NULL";
      Param(c,"$receiver",receiver);Param(c,"$notes",notes);Param(c,"$date",DateTimeOffset.UtcNow.ToString("O"));Param(c,"$id",orderId);
      if(c.ExecuteNonQuery()!=1)throw new ArgumentException("La entrega ya estaba registrada.");}
    using var status=db.CreateCommand();status.Transaction=tx;
    // The `status='LISTA'` guard re-checks the status read at the start, so the order is marked
    // ENTREGADA only from LISTA.
    status.CommandText="UPDATE work_orders SET status='ENTREGADA' WHERE id=$id AND status='LISTA'";
    Param(status,"$id",orderId);
    if(status.ExecuteNonQuery()!=1)throw new InvalidOperationException("La orden cambió durante la entrega.");
  }
  public static string ApplyDirect(string dbPath,string json){
    using var doc=JsonDocument.Parse(json);
    using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=dbPath,ForeignKeys=true,DefaultTimeout=15}.ToString());
    // The table is created before the transaction starts. If an action throws, the transaction is
    // disposed without Commit and its writes are rolled back.
    db.Open();Ensure(db);using var tx=db.BeginTransaction();
    var action=Str(doc.RootElement,"action",40,true);
    if(action=="authorizeRepair")Authorize(db,tx,doc.RootElement);
    else if(action=="completeDelivery")Deliver(db,tx,doc.RootElement);
    else throw new ArgumentException("Acción no permitida.");
    tx.Commit();
    return JsonSerializer.Serialize(new{ok=true,lifecycleChanged=true,action});
  }
  public static string Read(string dbPath,JsonElement e){
    var orderId=Str(e,"orderId",80,true);if(!Guid.TryParse(orderId,out _))throw new ArgumentException("Selecciona una orden válida.");
    using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=dbPath,ForeignKeys=true,DefaultTimeout=15}.ToString());
    db.Open();Ensure(db);
    using var c=db.CreateCommand();c.CommandText=@"SELECT mileage,fuel,condition_notes,accessories,keys_received,
           intake_at,authorized_by,authorization_channel,authorization_notes,authorized_at,
           delivered_to,delivery_notes,delivery_at
           FROM order_lifecycle WHERE order_id=$id";Param(c,"$id",orderId);
    using var r=c.ExecuteReader();
    // An order with no lifecycle row is reported as found=false rather than as an error.
    if(!r.Read())return JsonSerializer.Serialize(new{ok=true,type="getOrderLifecycle",id=orderId,found=false});
    return JsonSerializer.Serialize(new{ok=true,type="getOrderLifecycle",id=orderId,found=true,
      mileage=r.IsDBNull(0)?(int?)null:r.GetInt32(0),fuel=r.GetString(1),conditionNotes=r.GetString(2),
      accessories=r.GetString(3),keysReceived=r.GetString(4),intakeAt=r.GetString(5),authorizedBy=r.GetString(6),
      authorizationChannel=r.GetString(7),authorizationNotes=r.GetString(8),authorizedAt=r.IsDBNull(9)?null:r.GetString(9),
      deliveredTo=r.GetString(10),deliveryNotes=r.GetString(11),deliveryAt=r.IsDBNull(12)?null:r.GetString(12)});
  }
}
