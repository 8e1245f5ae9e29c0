/*
 * Applies write requests that mobile clients send as JSON to a SQLite workshop database, and
 * answers a few read queries. Execute validates the action and a GUID requestId and hashes the raw
 * request text. Inside one transaction it then either replays the stored response for a known
 * requestId, or performs the action and records its response in mobile_requests, so a retried
 * request has no second effect. Rows inserted here use the requestId as their primary key, and
 * order-lifecycle rules are delegated to OrderLifecycle. Photos are saved as JPEG files in an
 * order-evidence folder beside the database, and Read serves them back.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace MotoTaller.Cliente;

public static class MobileActions
{
    /// <summary>
    /// Only these action names pass Execute; any other name is rejected before the database is
    /// opened.
    /// </summary>
    private static readonly string[] WriteActions = ["addCustomer", "addMotorcycle", "addOrder", "addOrderNote", "setOrderStatus", "addPart", "usePart", "addLabor", "addPayment", "addPhoto", "authorizeRepair", "completeDelivery"];
    /// <summary>
    /// Foreign key enforcement is switched on per connection, so SQLite itself also refuses rows
    /// that point at missing parents. DefaultTimeout gives commands a 15-second timeout.
    /// </summary>
    private static SqliteConnection Open(string dbPath) { var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, ForeignKeys = true, DefaultTimeout = 15 }.ToString()); c.Open(); return c; }
    /// <summary>
    /// Creates the idempotency and photo tables if they are absent, then lets OrderLifecycle
    /// prepare its own schema. Execute and Read both call this on every request, outside any
    /// transaction, so even a fresh database can be read.
    /// </summary>
    private static void Tables(SqliteConnection c, SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS mobile_requests(
           request_id TEXT PRIMARY KEY,action TEXT NOT NULL,request_hash TEXT NOT NULL,
           response_json TEXT NOT NULL,created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS order_photos(
           id TEXT PRIMARY KEY,work_order_id TEXT NOT NULL,category TEXT NOT NULL,
           note TEXT NOT NULL DEFAULT '',mime TEXT NOT NULL,filename TEXT NOT NULL,
           size_bytes INTEGER NOT NULL,sha256 TEXT NOT NULL,created_at TEXT NOT NULL,
           FOREIGN KEY(work_order_id) REFERENCES work_orders(id));
        """; cmd.ExecuteNonQuery();
        OrderLifecycle.Ensure(c, tx);
    }
    /// <summary>
    /// A missing key or a JSON null returns "" for optional fields and throws for required ones.
    /// Present values are trimmed. A non-string value makes GetString throw
    /// InvalidOperationException instead of ArgumentException.
    /// </summary>
    private static string Field(JsonElement e, string key, bool required = true) { if (!e.TryGetProperty(key, out var p) || p.ValueKind == JsonValueKind.Null) { if (required) throw new ArgumentException($"Falta el campo: {key}"); return ""; } return (p.GetString() ?? "").Trim(); }
    /// <summary>
    /// A missing key makes GetProperty throw, and a non-numeric or out-of-range value makes
    /// GetInt32 or GetInt64 throw, so these helpers never return a default.
    /// </summary>
    private static int Int(JsonElement e, string key) => e.GetProperty(key).GetInt32();
    private static long Long(JsonElement e, string key) => e.GetProperty(key).GetInt64();
    /// <summary>
    /// Both bounds are inclusive and apply to the already-trimmed text. With min 2 and max 150, "A"
    /// fails and a 150-character name passes.
    /// </summary>
    private static string Check(string str, int min, int max, string label) { if (str.Length < min || str.Length > max) throw new ArgumentException($"Verifica {label} ({min}-{max} caracteres)."); return str; }
    /// <summary>
    /// Accepts any format that Guid.TryParse understands but rejects Guid.Empty. It only validates:
    /// callers keep their original string.
    /// </summary>
    private static void GuidField(string id, string label) { if (!Guid.TryParse(id, out var g) || g == Guid.Empty) throw new ArgumentException($"{label} inválido."); }
    private static string In(string value, string[] allowed, string label) => allowed.Contains(value) ? value : throw new ArgumentException($"{label} no permitido.");
    private static void Param(SqliteCommand c, string key, object? value) => c.Parameters.AddWithValue(key, value ?? DBNull.Value);
    /// <summary>
    /// Requires exactly one affected row. The INSERT … SELECT statements below insert zero rows
    /// when the parent row is missing, and the guarded stock UPDATE affects zero rows when stock is
    /// short. Both cases therefore surface here as ArgumentException, and the open transaction is
    /// abandoned.
    /// </summary>
    private static void Run(SqliteConnection c, SqliteTransaction tx, string sql, params (string key, object? value)[] values) { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; foreach (var p in values) Param(cmd, p.key, p.value); if (cmd.ExecuteNonQuery() != 1) throw new ArgumentException("Registro relacionado inexistente o cantidad insuficiente."); }
    /// <summary>
    /// The table name is interpolated into the SQL; only the id is passed as a parameter.
    /// </summary>
    private static bool Exists(SqliteConnection c, SqliteTransaction tx, string table, string id) { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = $"SELECT 1 FROM {table} WHERE id=$id LIMIT 1"; Param(cmd, "$id", id); return cmd.ExecuteScalar() is not null; }

    public static string Execute(string dbPath, string request)
    {
        // Caps the raw request at 4,800,000 characters before parsing. This leaves room for the
        // 3,800,000-character photo limit plus the other fields.
        if (request.Length > 4_800_000) throw new ArgumentException("La solicitud supera el tamaño permitido.");
        using var doc = JsonDocument.Parse(request); var root = doc.RootElement;
        var action = Field(root, "action");
        if (!WriteActions.Contains(action)) throw new ArgumentException("Acción móvil no autorizada.");
        // Normalizing to the hyphenated "D" form means a GUID sent with braces or different letter
        // case still finds the same mobile_requests row.
        var requestId = Field(root, "requestId"); GuidField(requestId, "Solicitud"); requestId = Guid.Parse(requestId).ToString("D");
        // The hash covers the exact request text, including whitespace and property order. A
        // replay must resend identical text: a reformatted copy with the same requestId is treated
        // as different data.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request)));
        using var c = Open(dbPath); Tables(c);
        // Disposing this transaction without Commit rolls it back, so an exception anywhere below
        // undoes every database change the action made.
        using var tx = c.BeginTransaction();
        // Same requestId with the same hash returns the stored response (replayed=true) without
        // running the action again. The same requestId with a different hash throws instead.
        using (var existing = c.CreateCommand()) { existing.Transaction = tx; existing.CommandText = "SELECT request_hash,response_json FROM mobile_requests WHERE request_id=$id"; Param(existing, "$id", requestId); using var r = existing.ExecuteReader(); if (r.Read()) { if (r.GetString(0) != hash) throw new ArgumentException("Esta solicitud ya existe con otros datos."); var previous = r.GetString(1); r.Close(); tx.Commit(); return previous; } }
        // Using the requestId as the new row's id keeps the key the same across retries.
        // createdFile remembers a written photo so the catch can remove it.
        var now = DateTimeOffset.UtcNow.ToString("O"); string id = requestId; string? createdFile = null;
        // If anything fails, the catch deletes any photo file already written and rethrows; the
        // transaction's disposal discards the database changes.
        try
        {
        switch (action)
        {
            case "addCustomer":
                var name = Check(Field(root, "name"), 2, 150, "nombre"); var phone = Check(Field(root, "phone", false), 0, 40, "teléfono");
                Run(c, tx, "INSERT INTO customers(id,name,phone,created_at) VALUES($id,$n,$p,$date)", ("$id", id), ("$n", name), ("$p", phone), ("$date", now)); break;
            case "addMotorcycle":
                var owner = Field(root, "customerId"); GuidField(owner, "Propietario"); var brand = Check(Field(root, "brand"), 2, 100, "marca"); var model = Check(Field(root, "model"), 1, 100, "modelo"); var plate = Check(Field(root, "plate", false), 0, 25, "placa");
                // Selecting from customers copies the owner's id into the new row. If no customer
                // matches, zero rows are inserted and Run throws.
                Run(c, tx, "INSERT INTO motorcycles(id,customer_id,brand,model,plate,created_at) SELECT $id,id,$b,$m,$p,$date FROM customers WHERE id=$owner", ("$id", id), ("$owner", owner), ("$b", brand), ("$m", model), ("$p", plate), ("$date", now)); break;
            case "addOrder":
                var moto = Field(root, "motorcycleId"); GuidField(moto, "Motocicleta"); var desc = Check(Field(root, "description"), 5, 2000, "falla");
                // New orders start as RECIBIDA. OrderLifecycle.Intake then runs in the same
                // transaction with the whole request, so a failure there also undoes this insert.
                Run(c, tx, "INSERT INTO work_orders(id,motorcycle_id,description,status,created_at) SELECT $id,id,$d,'RECIBIDA',$date FROM motorcycles WHERE id=$moto", ("$id", id), ("$moto", moto), ("$d", desc), ("$date", now));
                OrderLifecycle.Intake(c, tx, id, root);
                break;
            case "addOrderNote":
                var noteOrder = Field(root, "orderId"); GuidField(noteOrder, "Orden"); var kind = In(Field(root, "kind"), ["DIAGNOSTICO", "TRABAJO", "OBSERVACION"], "Tipo de nota"); var note = Check(Field(root, "note"), 3, 3000, "nota");
                Run(c, tx, "INSERT INTO order_notes(id,work_order_id,kind,note,created_at) SELECT $id,id,$k,$n,$date FROM work_orders WHERE id=$order", ("$id", id), ("$order", noteOrder), ("$k", kind), ("$n", note), ("$date", now)); break;
            case "setOrderStatus":
                var order = Field(root, "orderId"); GuidField(order, "Orden");
                var status = In(Field(root, "status"), ["RECIBIDA", "DIAGNOSTICO", "EN_REPARACION", "LISTA", "ENTREGADA", "CANCELADA"], "Estado");
                // CheckStatus runs before either update path. What it enforces is defined in
                // OrderLifecycle.
                OrderLifecycle.CheckStatus(c, tx, order, status);
                // expectedStatus enables an optimistic check. It is used only when it is a JSON
                // string; a number, a null or an absent key all fall through to the unconditional
                // update.
                var expected = root.TryGetProperty("expectedStatus", out var expectedElement) && expectedElement.ValueKind == JsonValueKind.String ? expectedElement.GetString() : null;
                if (expected is not null)
                {
                    In(expected, ["RECIBIDA", "DIAGNOSTICO", "EN_REPARACION", "LISTA", "ENTREGADA", "CANCELADA"], "Estado anterior");
                    using var update = c.CreateCommand(); update.Transaction = tx; update.CommandText = "UPDATE work_orders SET status=$status WHERE id=$order AND status=$expected"; Param(update, "$status", status); Param(update, "$order", order); Param(update, "$expected", expected);
                    // Zero rows means either the order is missing or its status is no longer the
                    // expected one. Exists tells the two apart, so only a real status mismatch
                    // raises MobileConflictException.
                    if (update.ExecuteNonQuery() != 1) { if (!Exists(c, tx, "work_orders", order)) throw new ArgumentException("Orden inexistente."); throw new MobileConflictException("El estado de esta orden cambió en Windows u otro celular. Revisa la orden antes de volver a enviar este cambio."); }
                    break;
                }
                // Without expectedStatus the update overwrites whatever status is current, and Run
                // fails only when the order does not exist.
                Run(c, tx, "UPDATE work_orders SET status=$status WHERE id=$order", ("$status", status), ("$order", order)); break;
            case "addPart":
                var partName = Check(Field(root, "name"), 2, 150, "refacción"); var sku = Check(Field(root, "sku", false), 0, 80, "código"); var stock = Int(root, "stock"); var price = Long(root, "priceCents");
                // Money is held in integer cents. For example, a price of 1,000,000,000 cents is
                // accepted and one more cent is rejected.
                if (stock is < 0 or > 1_000_000 || price is < 0 or > 1_000_000_000) throw new ArgumentException("Existencia o precio inválidos.");
                Run(c, tx, "INSERT INTO parts(id,name,sku,stock,price_cents) VALUES($id,$n,$s,$stock,$price)", ("$id", id), ("$n", partName), ("$s", sku), ("$stock", stock), ("$price", price)); break;
            case "usePart":
                var useOrder = Field(root, "orderId"); var part = Field(root, "partId"); GuidField(useOrder, "Orden"); GuidField(part, "Refacción");
                OrderLifecycle.CheckFinancialMutable(c, tx, useOrder);
                var qty = Int(root, "quantity"); if (qty is < 1 or > 100000) throw new ArgumentException("Cantidad inválida.");
                // Stock is decremented only when enough is on hand and the order exists. With
                // stock 5, a quantity of 3 leaves 2; a quantity of 6 matches zero rows, so Run
                // throws and nothing is recorded.
                Run(c, tx, "UPDATE parts SET stock=stock-$qty WHERE id=$part AND stock >= $qty AND EXISTS(SELECT 1 FROM work_orders WHERE id=$order)", ("$qty", qty), ("$part", part), ("$order", useOrder));
                // This runs after the decrement, which already proved that the part and order
                // exist. It copies the part's current price_cents, so later price changes do not
                // alter this line.
                Run(c, tx, "INSERT INTO order_parts(id,work_order_id,part_id,quantity,unit_price_cents,created_at) SELECT $id,$order,id,$qty,price_cents,$date FROM parts WHERE id=$part", ("$id", id), ("$order", useOrder), ("$part", part), ("$qty", qty), ("$date", now)); break;
            case "addLabor":
                var laborOrder = Field(root, "orderId"); GuidField(laborOrder, "Orden"); OrderLifecycle.CheckFinancialMutable(c, tx, laborOrder);
                var description = Check(Field(root, "description"), 3, 300, "trabajo"); var amount = Long(root, "amountCents"); if (amount is < 0 or > 1_000_000_000) throw new ArgumentException("Importe de mano de obra inválido.");
                Run(c, tx, "INSERT INTO order_labor(id,work_order_id,description,amount_cents,created_at) SELECT $id,id,$d,$amount,$date FROM work_orders WHERE id=$order", ("$id", id), ("$order", laborOrder), ("$d", description), ("$amount", amount), ("$date", now)); break;
            case "addPayment":
                var payOrder = Field(root, "orderId"); GuidField(payOrder, "Orden"); OrderLifecycle.CheckFinancialMutable(c, tx, payOrder);
                // Payments must be strictly positive, while labor above accepts zero.
                var method = In(Field(root, "method"), ["EFECTIVO", "TARJETA", "TRANSFERENCIA"], "Forma de pago"); var amountPaid = Long(root, "amountCents"); if (amountPaid is <= 0 or > 1_000_000_000) throw new ArgumentException("Monto de pago inválido.");
                Run(c, tx, "INSERT INTO payments(id,work_order_id,amount_cents,method,created_at) SELECT $id,id,$amount,$m,$date FROM work_orders WHERE id=$order", ("$id", id), ("$order", payOrder), ("$amount", amountPaid), ("$m", method), ("$date", now)); break;
            case "authorizeRepair":
                OrderLifecycle.Authorize(c, tx, root); break;
            case "completeDelivery":
                OrderLifecycle.Deliver(c, tx, root); break;
            case "addPhoto":
                // The existence check is explicit because the photo insert uses VALUES rather than
                // INSERT … SELECT, and the file is written before that insert.
                var photoOrder = Field(root, "orderId"); GuidField(photoOrder, "Orden"); if (!Exists(c, tx, "work_orders", photoOrder)) throw new ArgumentException("Orden inexistente.");
                var category = In(Field(root, "category"), ["RECEPCION", "DIAGNOSTICO", "REPARACION", "ENTREGA", "LLAVES", "REFACCIONES"], "Tipo de fotografía"); var photoNote = Check(Field(root, "note", false), 0, 250, "descripción");
                // 3,800,000 base64 characters decode to at most about 2,850,000 bytes, so the
                // 2,500,000-byte check below is the binding limit.
                var imageText = Field(root, "imageBase64"); if (imageText.Length > 3_800_000) throw new ArgumentException("Fotografía demasiado grande.");
                byte[] bytes; try { bytes = Convert.FromBase64String(imageText); } catch { throw new ArgumentException("Imagen inválida."); }
                // FF D8 is the JPEG start-of-image marker, and only these two bytes are inspected.
                // The 100-byte minimum also guarantees that bytes[1] exists.
                if (bytes.Length is < 100 or > 2_500_000 || bytes[0] != 0xFF || bytes[1] != 0xD8) throw new ArgumentException("Se requieren fotografías JPEG de hasta 2.5 MB.");
                var evidenceDirectory = Path.Combine(Path.GetDirectoryName(dbPath) ?? throw new InvalidOperationException(), "order-evidence"); Directory.CreateDirectory(evidenceDirectory);
                // createdFile is assigned before writing so that a partial write is also cleaned
                // up. The stored filename is relative, and the SHA-256 is taken over the decoded
                // bytes.
                var fileName = $"{id}.jpg"; createdFile = Path.Combine(evidenceDirectory, fileName); File.WriteAllBytes(createdFile, bytes); var sha = Convert.ToHexString(SHA256.HashData(bytes));
                Run(c, tx, "INSERT INTO order_photos(id,work_order_id,category,note,mime,filename,size_bytes,sha256,created_at) VALUES($id,$order,$cat,$note,'image/jpeg',$file,$len,$hash,$date)", ("$id", id), ("$order", photoOrder), ("$cat", category), ("$note", photoNote), ("$file", fileName), ("$len", bytes.Length), ("$hash", sha), ("$date", now)); break;
        }
        // This text is stored and sent back unchanged on every replay; the first reply differs
        // from it only in replayed=false.
        var response = JsonSerializer.Serialize(new { ok = true, replayed = true, id, requestId, action });
        // Recording the response in the same transaction as the action means the effect and its
        // replay record are committed together or not at all.
        Run(c, tx, "INSERT INTO mobile_requests(request_id,action,request_hash,response_json,created_at) VALUES($id,$a,$hash,$resp,$date)", ("$id", requestId), ("$a", action), ("$hash", hash), ("$resp", response), ("$date", now));
        tx.Commit(); return JsonSerializer.Serialize(new { ok = true, replayed = false, id, requestId, action });
        } catch { if (createdFile is not null) try { File.Delete(createdFile); } catch { } throw; }
    }

    /// <summary>
    /// Serves read-only queries on a connection without a transaction. Unlike Execute, it needs no
    /// requestId and applies no request size cap.
    /// </summary>
    public static string Read(string dbPath, string request)
    {
        using var doc = JsonDocument.Parse(request); var root = doc.RootElement;
        var action = Field(root, "action");
        // Read accepts only these four queries; writes go through Execute.
        if (!new[] { "listOrderLabor", "listOrderParts", "listPhotos", "getPhoto" }.Contains(action)) throw new ArgumentException("Consulta no permitida.");
        using var c = Open(dbPath); Tables(c);
        using var cmd = c.CreateCommand();
        if (action == "getPhoto")
        {
            var photoId = Field(root, "photoId"); GuidField(photoId, "Fotografía");
            cmd.CommandText = "SELECT filename,size_bytes FROM order_photos WHERE id=$id"; Param(cmd, "$id", photoId);
            using var r = cmd.ExecuteReader(); if (!r.Read()) throw new ArgumentException("Fotografía no disponible.");
            var fileName = r.GetString(0); var size = r.GetInt64(1); r.Close();
            var directory = Path.Combine(Path.GetDirectoryName(dbPath)!, "order-evidence");
            // GetFileName keeps only the last segment of the stored name, so the lookup stays
            // inside order-evidence.
            var file = Path.Combine(directory, Path.GetFileName(fileName));
            // The file must exist and its length must match the recorded size_bytes; otherwise
            // IOException is thrown.
            if (!File.Exists(file) || new FileInfo(file).Length != size) throw new IOException("Falta el archivo de evidencia.");
            return JsonSerializer.Serialize(new { ok = true, jpegBase64 = Convert.ToBase64String(File.ReadAllBytes(file)), mime = "image/jpeg" });
        }
        // Each list spans all orders, newest first, and is capped at 1000 rows. Ordering compares
        // created_at text, which Execute writes in the "O" format at UTC. The parts list joins
        // parts to report each part's name.
        cmd.CommandText = action == "listPhotos" ? "SELECT id,work_order_id,category,note,size_bytes,created_at FROM order_photos ORDER BY created_at DESC LIMIT 1000" : action == "listOrderLabor" ? "SELECT id,work_order_id,description,amount_cents,created_at FROM order_labor ORDER BY created_at DESC LIMIT 1000" : "SELECT op.id,op.work_order_id,p.name,op.quantity,op.unit_price_cents,op.created_at FROM order_parts op JOIN parts p ON p.id=op.part_id ORDER BY op.created_at DESC LIMIT 1000";
        using var rd = cmd.ExecuteReader(); var rows = new List<object>();
        while (rd.Read()) rows.Add(action == "listPhotos" ? new { id = rd.GetString(0), orderId = rd.GetString(1), category = rd.GetString(2), note = rd.GetString(3), size = rd.GetInt64(4), date = rd.GetString(5) } : action == "listOrderLabor" ? new { id = rd.GetString(0), orderId = rd.GetString(1), description = rd.GetString(2), amount = rd.GetInt64(3), date = rd.GetString(4) } : new { id = rd.GetString(0), orderId = rd.GetString(1), name = rd.GetString(2), quantity = rd.GetInt32(3), unitPrice = rd.GetInt64(4), date = rd.GetString(5) });
        // Rows are wrapped in an object with ok = true, and each row's shape depends on the
        // action.
        return JsonSerializer.Serialize(new { ok = true, rows });
    }
}
