/*
 * Keeps a workshop's customers, motorcycles, work orders, parts, payments and settings in a local
 * SQLite file and answers JSON requests against it. The constructor builds or extends the schema,
 * including folio numbering and status-history triggers, then calls the other modules' Ensure
 * steps on the same connection. Execute parses each request's "action" and either hands it to
 * another module or runs the SQL inline on a fresh connection from Open. Every handler returns a
 * JSON string with ok=true; input that fails validation throws ArgumentException, and database
 * constraint failures surface as SQLite exceptions.
 */
namespace MotoTaller.Cliente; using System.Text.Json; using Microsoft.Data.Sqlite;
public sealed class WorkshopDb
{
    /// <summary>
    /// Database file location, fixed at construction; Open uses it for each connection and the
    /// delegated modules receive it instead of a connection.
    /// </summary>
    readonly string path;
    /// <summary>
    /// Passing testingDatabasePath uses that file instead of the per-user default, but the default
    /// folder is still created.
    /// </summary>
    public WorkshopDb(string? testingDatabasePath = null)
    {
        var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente"); Directory.CreateDirectory(dir);
        path=testingDatabasePath??Path.Combine(dir,"taller.sqlite");
        // Every statement uses IF NOT EXISTS or INSERT OR IGNORE, so constructing this class again
        // on an existing file adds only what is missing. The folio backfill numbers existing rows
        // per type in created_at order, with id breaking ties, and skips rows that already have a
        // folio; afterwards each trigger assigns MAX+1 for its type, or 1 for the first row, so
        // customers with folios 1 to 3 give the next customer folio 4. The status-history trigger
        // writes a row only when the status actually differs, and the default settings never
        // overwrite saved values.
        using var c=Open(); using var cmd=c.CreateCommand(); cmd.CommandText=@"PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS customers(id TEXT PRIMARY KEY,name TEXT NOT NULL,phone TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS motorcycles(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL,brand TEXT NOT NULL,model TEXT NOT NULL,plate TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL,FOREIGN KEY(customer_id) REFERENCES customers(id));
CREATE TABLE IF NOT EXISTS work_orders(id TEXT PRIMARY KEY,motorcycle_id TEXT NOT NULL,description TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'RECIBIDA',created_at TEXT NOT NULL,FOREIGN KEY(motorcycle_id) REFERENCES motorcycles(id));
CREATE TABLE IF NOT EXISTS parts(id TEXT PRIMARY KEY,name TEXT NOT NULL,sku TEXT NOT NULL DEFAULT '',stock INTEGER NOT NULL DEFAULT 0,price_cents INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS payments(id TEXT PRIMARY KEY,work_order_id TEXT NOT NULL,amount_cents INTEGER NOT NULL,method TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS order_labor(id TEXT PRIMARY KEY,work_order_id TEXT NOT NULL,description TEXT NOT NULL,amount_cents INTEGER NOT NULL,created_at TEXT NOT NULL,FOREIGN KEY(work_order_id) REFERENCES work_orders(id));
CREATE TABLE IF NOT EXISTS order_parts(id TEXT PRIMARY KEY,work_order_id TEXT NOT NULL,part_id TEXT NOT NULL,quantity INTEGER NOT NULL CHECK(quantity>0),unit_price_cents INTEGER NOT NULL,created_at TEXT NOT NULL,FOREIGN KEY(work_order_id) REFERENCES work_orders(id),FOREIGN KEY(part_id) REFERENCES parts(id));
CREATE TABLE IF NOT EXISTS order_notes(id TEXT PRIMARY KEY,work_order_id TEXT NOT NULL,kind TEXT NOT NULL,note TEXT NOT NULL,created_at TEXT NOT NULL,FOREIGN KEY(work_order_id) REFERENCES work_orders(id));"; cmd.ExecuteNonQuery(); using var folio=c.CreateCommand(); folio.CommandText=@"CREATE TABLE IF NOT EXISTS record_folios(entity_type TEXT NOT NULL,entity_id TEXT NOT NULL,folio_number INTEGER NOT NULL,PRIMARY KEY(entity_type,entity_id),UNIQUE(entity_type,folio_number));
INSERT OR IGNORE INTO record_folios SELECT 'CL',id,ROW_NUMBER() OVER (ORDER BY created_at,id) FROM customers;
INSERT OR IGNORE INTO record_folios SELECT 'MT',id,ROW_NUMBER() OVER (ORDER BY created_at,id) FROM motorcycles;
INSERT OR IGNORE INTO record_folios SELECT 'OT',id,ROW_NUMBER() OVER (ORDER BY created_at,id) FROM work_orders;
CREATE TRIGGER IF NOT EXISTS folio_customer AFTER INSERT ON customers BEGIN INSERT INTO record_folios VALUES('CL',NEW.id,COALESCE((SELECT MAX(folio_number)+1 FROM record_folios WHERE entity_type='CL'),1)); END;
CREATE TRIGGER IF NOT EXISTS folio_motorcycle AFTER INSERT ON motorcycles BEGIN INSERT INTO record_folios VALUES('MT',NEW.id,COALESCE((SELECT MAX(folio_number)+1 FROM record_folios WHERE entity_type='MT'),1)); END;
CREATE TRIGGER IF NOT EXISTS folio_order AFTER INSERT ON work_orders BEGIN INSERT INTO record_folios VALUES('OT',NEW.id,COALESCE((SELECT MAX(folio_number)+1 FROM record_folios WHERE entity_type='OT'),1)); END;"; folio.ExecuteNonQuery(); using var replay=c.CreateCommand(); replay.CommandText=@"CREATE TABLE IF NOT EXISTS mobile_requests(
            request_id TEXT PRIMARY KEY,
            action TEXT NOT NULL,
            request_hash TEXT NOT NULL,
            response_json TEXT NOT NULL,
            created_at TEXT NOT NULL
        );"; replay.ExecuteNonQuery(); using var audit=c.CreateCommand(); audit.CommandText=@"CREATE TABLE IF NOT EXISTS order_status_history(
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                order_id TEXT NOT NULL REFERENCES work_orders(id),
                old_status TEXT NOT NULL,
                new_status TEXT NOT NULL,
                changed_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_order_status_history_order ON order_status_history(order_id,changed_at);
            CREATE TRIGGER IF NOT EXISTS audit_order_status_update AFTER UPDATE OF status ON work_orders
            WHEN OLD.status<>NEW.status BEGIN
                INSERT INTO order_status_history(order_id,old_status,new_status,changed_at)
                VALUES(NEW.id,OLD.status,NEW.status,strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            END;"; audit.ExecuteNonQuery(); OrderLifecycle.Ensure(c,null); WorkshopAdministration.Ensure(c); WorkshopAdvanced.Ensure(c); StorePos.Ensure(c); WorkshopQuotes.Ensure(c); using var def=c.CreateCommand(); def.CommandText="INSERT OR IGNORE INTO settings(key,value) VALUES\n('workshopName','TALLER EJEMPLO'),\n('workshopOwner','NOMBRE DEL PROPIETARIO'),\n('workshopPhone','LLAMADAS 5550000000 | WHATSAPP 5550000001 / 5550000002'),\n('workshopAddress','CALLE EJEMPLO 1, COL. EJEMPLO, C.P. 00000, CIUDAD EJEMPLO.'),\n('workshopEmail','contacto@taller.example');"; def.ExecuteNonQuery();
    }
    SqliteConnection Open()
    {
        // Each call returns a new open connection that the caller must dispose; ForeignKeys=true
        // turns on SQLite's foreign-key checks, so inserts that reference a missing customer,
        // motorcycle, order or part fail with a SqliteException.
        var b=new SqliteConnectionStringBuilder{DataSource=path,ForeignKeys=true}; var c=new SqliteConnection(b.ToString()); c.Open(); return c;
    }
    /// <summary>
    /// Creation requests from the mobile side go straight to MobileActions with the file path and
    /// bypass the dispatch below.
    /// </summary>
    public string ExecuteMobileCreate(string request)=>MobileActions.Execute(path,request);
    /// <summary>
    /// The first matching action wins, so a name listed in a delegation check never reaches the
    /// inline handlers further down.
    /// </summary>
    public string Execute(string request)
    {
        // A request without an "action" property makes GetProperty throw KeyNotFoundException
        // before any connection is opened.
        using var doc=JsonDocument.Parse(request); var root=doc.RootElement; var action=root.GetProperty("action").GetString();
        // This connection and command serve only the inline handlers; the delegated actions open
        // their own access from the path.
        using var c=Open(); using var cmd=c.CreateCommand();
        if(action is "createQuote" or "listQuotes" or "getQuote") return WorkshopQuotes.Execute(path,root);
        if(action is "createPosSale" or "listPosSales" or "getPosSale") return StorePos.Execute(path,root);
        // MobileActions.Read receives the raw request text rather than the parsed root element.
        if(action is "listPhotos" or "getPhoto" or "listOrderParts" or "listOrderLabor") return MobileActions.Read(path,request);
        if(action is "getOrderLifecycle") return OrderLifecycle.Read(path,root);
        if(action is "getRepairTimeline") return RepairTimeline.Read(path,root);
        if(action is "registerPartComplete" or "partPurchasingReport" or "addSupplier" or "cashHistory" or "listSuppliers" or "savePartPurchasing" or "filteredReport" or "adminAudit") return WorkshopAdvanced.Execute(path,root);
        if(action is "adjustStock" or "cashExpense" or "cashSummary" or "listStockMovements" or "openCash" or "closeCash" or "saveWorkshopProfile" or "workshopReport") return WorkshopAdministration.Execute(path,root);
        if(action is "authorizeRepair" or "completeDelivery") return OrderLifecycle.ApplyDirect(path,request);
        // Returns at most the 200 most recently created customers, newest first.
        if(action=="listCustomers"){cmd.CommandText="SELECT id,name,phone,created_at FROM customers ORDER BY created_at DESC LIMIT 200";using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),Name=r.GetString(1),Phone=r.GetString(2),Created=r.GetString(3)});return JsonSerializer.Serialize(new{ok=true,data=a});}
        if(action=="addCustomer")
        {
            // The length check runs on the trimmed name, so " A " becomes "A" (length 1) and is
            // rejected; a JSON null name becomes an empty string and is rejected too.
            var name=root.GetProperty("name").GetString()?.Trim() ?? "";
            if(name.Length<2||name.Length>150)throw new ArgumentException("El nombre debe tener de 2 a 150 caracteres.");
            // Phone is optional; when absent it is stored as an empty string, the same as the
            // column default.
            var phone=root.TryGetProperty("phone",out var ph)?(ph.GetString()??"").Trim():"";
            if(phone.Length>40)throw new ArgumentException("Teléfono demasiado largo.");
            // The fixed-width round-trip "O" timestamp keeps text ordering on created_at in time
            // order; the insert also fires the customer folio trigger.
            var id=Guid.NewGuid().ToString();cmd.CommandText="INSERT INTO customers(id,name,phone,created_at) VALUES($id,$name,$phone,$now)";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$phone",phone);cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();return JsonSerializer.Serialize(new{ok=true,id});
        }
        if(action=="updateCustomer")
        {
            var id=root.GetProperty("id").GetString()??"";
            var name=(root.GetProperty("name").GetString()??"").Trim();
            // An update without "phone" sets the stored phone to an empty string instead of
            // leaving it unchanged.
            var phone=root.TryGetProperty("phone",out var ph)?(ph.GetString()??"").Trim():"";
            if(!Guid.TryParse(id,out _)||name.Length<2||name.Length>150||phone.Length>40)throw new ArgumentException("Verifica el cliente, nombre y teléfono.");
            cmd.CommandText="UPDATE customers SET name=$name,phone=$phone WHERE id=$id";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$phone",phone);
            // ExecuteNonQuery returns the count of matched rows, so 0 means no customer has that
            // id; an update that sets the same values still counts as 1.
            if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("No se encontró el cliente.");return JsonSerializer.Serialize(new{ok=true,changed=true,entity="customer"});
        }
        if(action=="updateMotorcycle")
        {
            var id=root.GetProperty("id").GetString()??"";
            var customerId=root.GetProperty("customerId").GetString()??"";
            var brand=(root.GetProperty("brand").GetString()??"").Trim();
            var model=(root.GetProperty("model").GetString()??"").Trim();
            var plate=root.TryGetProperty("plate",out var pl)?(pl.GetString()??"").Trim():"";
            // Both ids must parse as GUIDs; whether the new owner exists is checked only by the
            // foreign key, which throws a SqliteException rather than this ArgumentException.
            if(!Guid.TryParse(id,out _)||!Guid.TryParse(customerId,out _)||brand.Length<2||brand.Length>100||model.Length<1||model.Length>100||plate.Length>25)throw new ArgumentException("Verifica propietario, marca, modelo y placa.");
            cmd.CommandText="UPDATE motorcycles SET customer_id=$customer,brand=$brand,model=$model,plate=$plate WHERE id=$id";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$customer",customerId);
            cmd.Parameters.AddWithValue("$brand",brand);cmd.Parameters.AddWithValue("$model",model);cmd.Parameters.AddWithValue("$plate",plate);
            if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("No se encontró la motocicleta.");return JsonSerializer.Serialize(new{ok=true,changed=true,entity="motorcycle"});
        }
        if(action=="listMotorcycles"){
            // The inner join drops motorcycles whose customer row is missing; results are capped
            // at 200, newest first.
            cmd.CommandText="SELECT m.id,m.brand,m.model,m.plate,c.name,m.customer_id FROM motorcycles m JOIN customers c ON c.id=m.customer_id ORDER BY m.created_at DESC LIMIT 200";
            using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),Brand=r.GetString(1),Model=r.GetString(2),Plate=r.GetString(3),Owner=r.GetString(4),CustomerId=r.GetString(5)});return JsonSerializer.Serialize(new{ok=true,data=a});
        }
        if(action=="addMotorcycle"){
            var customer=root.GetProperty("customerId").GetString()??"";
            var brand=(root.GetProperty("brand").GetString()??"").Trim();
            var model=(root.GetProperty("model").GetString()??"").Trim();
            var plate=root.TryGetProperty("plate",out var pl)?(pl.GetString()??"").Trim():"";
            // Unlike updateMotorcycle, the customer id is not parsed as a GUID here, so an unknown
            // owner is rejected only by the foreign key on insert.
            if(brand.Length<2||model.Length<1||brand.Length>100||model.Length>100||plate.Length>25)throw new ArgumentException("Verifica marca, modelo y placa.");
            var id=Guid.NewGuid().ToString();
            cmd.CommandText="INSERT INTO motorcycles(id,customer_id,brand,model,plate,created_at) VALUES($id,$customer,$brand,$model,$plate,$date)";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$customer",customer);
            cmd.Parameters.AddWithValue("$brand",brand);cmd.Parameters.AddWithValue("$model",model);cmd.Parameters.AddWithValue("$plate",plate);
            cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();return JsonSerializer.Serialize(new{ok=true,changed=true,id});
        }
        if(action=="listAppliedParts"){
            // Each applied part is joined through its order, motorcycle and customer; rowid breaks
            // ties between lines written with the same timestamp, and at most 5000 lines are
            // returned.
            cmd.CommandText=@"SELECT op.created_at,op.work_order_id,o.motorcycle_id,c.name,m.brand,m.model,m.plate,p.name,op.quantity,op.unit_price_cents FROM order_parts op JOIN work_orders o ON o.id=op.work_order_id JOIN motorcycles m ON m.id=o.motorcycle_id JOIN customers c ON c.id=m.customer_id JOIN parts p ON p.id=op.part_id ORDER BY op.created_at DESC,op.rowid DESC LIMIT 5000";
            // Unit joins brand, model and plate, and Total is computed in C#: a quantity of 3 at
            // 12500 cents gives 37500 cents.
            using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Date=r.GetString(0),Order=r.GetString(1),Motorcycle=r.GetString(2),Customer=r.GetString(3),Unit=r.GetString(4)+" "+r.GetString(5)+" · "+r.GetString(6),Part=r.GetString(7),Quantity=r.GetInt32(8),Unit_Price=r.GetInt64(9),Total=r.GetInt32(8)*r.GetInt64(9)});return JsonSerializer.Serialize(new{ok=true,data=a});
        }
        if(action=="listOrders"){
            // Lists up to 200 orders, newest first, with the motorcycle and owner names joined in.
            cmd.CommandText="SELECT o.id,o.description,o.status,m.brand,m.model,c.name,o.created_at,o.motorcycle_id FROM work_orders o JOIN motorcycles m ON m.id=o.motorcycle_id JOIN customers c ON c.id=m.customer_id ORDER BY o.created_at DESC LIMIT 200";
            using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),Description=r.GetString(1),Status=r.GetString(2),Motorcycle=r.GetString(3)+" "+r.GetString(4),Owner=r.GetString(5),Created=r.GetString(6),MotorcycleId=r.GetString(7)});return JsonSerializer.Serialize(new{ok=true,data=a});
        }
        if(action=="addOrder"){
            var moto=root.GetProperty("motorcycleId").GetString()??"";var desc=(root.GetProperty("description").GetString()??"").Trim();
            if(desc.Length<5||desc.Length>2000)throw new ArgumentException("Describe la falla (5 a 2000 caracteres).");
            // The order insert and OrderLifecycle.Intake share one transaction; if Intake or the
            // insert throws, disposing the uncommitted transaction rolls the new order back. Every
            // new order starts as RECIBIDA, and an unknown motorcycle id is rejected by the
            // foreign key.
            var id=Guid.NewGuid().ToString();using var tx=c.BeginTransaction();cmd.Transaction=tx;cmd.CommandText="INSERT INTO work_orders(id,motorcycle_id,description,status,created_at) VALUES($id,$moto,$description,'RECIBIDA',$date)";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$moto",moto);cmd.Parameters.AddWithValue("$description",desc);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();OrderLifecycle.Intake(c,tx,id,root);tx.Commit();return JsonSerializer.Serialize(new{ok=true,changed=true,id});
        }
        if(action=="setOrderStatus"){
            var id=root.GetProperty("orderId").GetString()??"";var s=root.GetProperty("status").GetString()??"";
            // Only these six status names are accepted; any other value is rejected before a
            // transaction is opened.
            if(!(new[]{"RECIBIDA","DIAGNOSTICO","EN_REPARACION","LISTA","ENTREGADA","CANCELADA"}.Contains(s)))throw new ArgumentException("Estado inválido.");
            // CheckStatus runs inside the transaction before the update, so its check and the
            // change commit together; an unknown order id matches 0 rows and throws, rolling
            // everything back.
            using var tx=c.BeginTransaction();cmd.Transaction=tx;OrderLifecycle.CheckStatus(c,tx,id,s);cmd.CommandText="UPDATE work_orders SET status=$status WHERE id=$id";cmd.Parameters.AddWithValue("$status",s);cmd.Parameters.AddWithValue("$id",id);if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Orden inexistente.");tx.Commit();return JsonSerializer.Serialize(new{ok=true,changed=true});
        }
        // INSERT ... SELECT from work_orders inserts nothing when the order does not exist, so a
        // missing order becomes this ArgumentException instead of a foreign-key error. Kind must
        // be DIAGNOSTICO, TRABAJO or OBSERVACION, and the trimmed note must be 3 to 3000
        // characters.
        if(action=="addOrderNote"){var id=root.GetProperty("orderId").GetString()??"";var kind=root.GetProperty("kind").GetString()??"";var note=(root.GetProperty("note").GetString()??"").Trim();if(!(new[]{"DIAGNOSTICO","TRABAJO","OBSERVACION"}.Contains(kind))||note.Length<3||note.Length>3000)throw new ArgumentException("Nota inválida.");var noteId=Guid.NewGuid().ToString();cmd.CommandText="INSERT INTO order_notes(id,work_order_id,kind,note,created_at) SELECT $id,id,$kind,$note,$date FROM work_orders WHERE id=$order";cmd.Parameters.AddWithValue("$id",noteId);cmd.Parameters.AddWithValue("$order",id);cmd.Parameters.AddWithValue("$kind",kind);cmd.Parameters.AddWithValue("$note",note);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Orden inexistente.");return JsonSerializer.Serialize(new{ok=true,id=noteId});}
        // Notes from all orders are returned together, at most 500 and newest first, each carrying
        // its OrderId.
        if(action=="listOrderNotes"){cmd.CommandText="SELECT id,work_order_id,kind,note,created_at FROM order_notes ORDER BY created_at DESC LIMIT 500";using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),OrderId=r.GetString(1),Kind=r.GetString(2),Note=r.GetString(3),CreatedAt=r.GetString(4)});return JsonSerializer.Serialize(new{ok=true,data=a});}
        // stock and priceCents are required; GetInt32 and GetInt64 throw if the JSON number is not
        // an integer in range. Price must lie between 0 and 1,000,000,000 cents.
        if(action=="addPart"){var name=(root.GetProperty("name").GetString()??"").Trim();var sku=(root.TryGetProperty("sku",out var k)?(k.GetString()??"").Trim():"");var stock=root.GetProperty("stock").GetInt32();var price=root.GetProperty("priceCents").GetInt64();if(name.Length<2||name.Length>150||sku.Length>80||stock<0||price<0||price>1000000000)throw new ArgumentException("Datos de refacción inválidos.");var id=Guid.NewGuid().ToString();cmd.CommandText="INSERT INTO parts(id,name,sku,stock,price_cents) VALUES($id,$name,$sku,$stock,$price)";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$sku",sku);cmd.Parameters.AddWithValue("$stock",stock);cmd.Parameters.AddWithValue("$price",price);cmd.ExecuteNonQuery();return JsonSerializer.Serialize(new{ok=true,id});}
        // Only the catalog price changes; lines already applied to orders keep the
        // unit_price_cents copied by usePart when they were recorded.
        if(action=="updatePartSalePrice"){var partId=root.GetProperty("partId").GetString()??"";var price=root.GetProperty("priceCents").GetInt64();if(!Guid.TryParse(partId,out _)||price<0||price>1000000000)throw new ArgumentException("Precio invalido.");cmd.CommandText="UPDATE parts SET price_cents=$price WHERE id=$id";cmd.Parameters.AddWithValue("$price",price);cmd.Parameters.AddWithValue("$id",partId);if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Refaccion inexistente.");return JsonSerializer.Serialize(new{ok=true,changed=true});}
        if(action=="listParts"){cmd.CommandText="SELECT id,name,sku,stock,price_cents FROM parts ORDER BY name LIMIT 200";using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),Name=r.GetString(1),Sku=r.GetString(2),Stock=r.GetInt32(3),Price=r.GetInt64(4)});return JsonSerializer.Serialize(new{ok=true,data=a});}
        if(action=="addPayment"){
            // amountCents is the amount the customer hands over, which can exceed what is owed.
            var order=root.GetProperty("orderId").GetString()??"";var amount=root.GetProperty("amountCents").GetInt64();var method=(root.GetProperty("method").GetString()??"").Trim();
            if(amount<=0||amount>1000000000||!(new[]{"EFECTIVO","TARJETA","TRANSFERENCIA"}.Contains(method)))throw new ArgumentException("Pago inválido.");
            var id=Guid.NewGuid().ToString();
            using var tx=c.BeginTransaction(); cmd.Transaction=tx;
            // The financial check and the balance read share this transaction, so the payment is
            // based on the same state it is written against.
            OrderLifecycle.CheckFinancialMutable(c,tx,order);
            // Balance is parts plus labor minus earlier payments; for example 30000 + 20000 -
            // 10000 = 40000. Tendering 50000 in cash applies 40000 and returns 10000 in change,
            // while the same amount by card or transfer is rejected. Parameters are cleared before
            // the insert because $order would otherwise be added twice, and only the applied
            // amount is stored.
            cmd.CommandText="SELECT COALESCE((SELECT SUM(op.quantity*op.unit_price_cents) FROM order_parts op WHERE op.work_order_id=o.id),0)+COALESCE((SELECT SUM(l.amount_cents) FROM order_labor l WHERE l.work_order_id=o.id),0)-COALESCE((SELECT SUM(p.amount_cents) FROM payments p WHERE p.work_order_id=o.id),0) FROM work_orders o WHERE o.id=$order";cmd.Parameters.AddWithValue("$order",order);var balanceValue=cmd.ExecuteScalar();if(balanceValue==null||balanceValue is DBNull)throw new ArgumentException("La orden no existe.");var balance=Convert.ToInt64(balanceValue);if(balance<=0)throw new ArgumentException("La orden no tiene saldo pendiente por cobrar.");var payment=Math.Min(amount,balance);var change=amount-payment;if(change>0&&method!="EFECTIVO")throw new ArgumentException("El monto excede el saldo pendiente. El cambio solo aplica a efectivo.");cmd.Parameters.Clear();cmd.CommandText="INSERT INTO payments(id,work_order_id,amount_cents,method,created_at) SELECT $id,id,$amount,$method,$date FROM work_orders WHERE id=$order";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$order",order);cmd.Parameters.AddWithValue("$amount",payment);cmd.Parameters.AddWithValue("$method",method);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("La orden no existe.");
            // total is the tendered amount, applied is what was recorded, and balance is what
            // remains after this payment.
            tx.Commit();return JsonSerializer.Serialize(new{ok=true,id,changed=true,total=amount,applied=payment,change,balance=balance-payment});
        }
        if(action=="listPayments"){
            cmd.CommandText="SELECT p.id,p.work_order_id,p.amount_cents,p.method,p.created_at FROM payments p ORDER BY p.created_at DESC LIMIT 200";
            using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Id=r.GetString(0),OrderId=r.GetString(1),Amount=r.GetInt64(2),Method=r.GetString(3),Date=r.GetString(4)});return JsonSerializer.Serialize(new{ok=true,data=a});
        }
        if(action=="listSettings"){cmd.CommandText="SELECT key,value FROM settings ORDER BY key";using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{Key=r.GetString(0),Value=r.GetString(1)});return JsonSerializer.Serialize(new{ok=true,data=a});}
        // Only defaultProductMarkupPercent can be saved; the value must parse as an
        // invariant-culture decimal from 0 to 100,000,000, and the trimmed text is stored as sent,
        // replacing any earlier value.
        if(action=="saveSetting"){var key=root.GetProperty("key").GetString()??"";var val=(root.GetProperty("value").GetString()??"").Trim();if(!(new[]{"defaultProductMarkupPercent"}.Contains(key)))throw new ArgumentException("Configuración no permitida.");if(!decimal.TryParse(val,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var markup)||markup<0||markup>100000000)throw new ArgumentException("Valor inválido.");cmd.CommandText="INSERT INTO settings(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";cmd.Parameters.AddWithValue("$key",key);cmd.Parameters.AddWithValue("$value",val);cmd.ExecuteNonQuery();return JsonSerializer.Serialize(new{ok=true,changed=true});}
        // A labor amount of zero is allowed; the description must be 3 to 300 characters, and
        // INSERT ... SELECT adds nothing when the order is missing, which throws and rolls back.
        if(action=="addLabor")
        {var order=root.GetProperty("orderId").GetString()??"";var desc=(root.GetProperty("description").GetString()??"").Trim();var amount=root.GetProperty("amountCents").GetInt64();if(desc.Length<3||desc.Length>300||amount<0||amount>1000000000)throw new ArgumentException("Importe manual de mano de obra inválido.");using var tx=c.BeginTransaction();cmd.Transaction=tx;OrderLifecycle.CheckFinancialMutable(c,tx,order);cmd.CommandText="INSERT INTO order_labor(id,work_order_id,description,amount_cents,created_at) SELECT $id,id,$description,$amount,$date FROM work_orders WHERE id=$order";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$order",order);cmd.Parameters.AddWithValue("$description",desc);cmd.Parameters.AddWithValue("$amount",amount);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Orden inexistente.");tx.Commit();return JsonSerializer.Serialize(new{ok=true,changed=true});}
        // The conditional UPDATE checks stock, checks that the order exists and decrements in one
        // statement: with stock 5, a quantity of 3 leaves 2 and a quantity of 6 changes nothing
        // and throws. The line insert reuses the $qty, $part and $order parameters and copies the
        // part's current price into unit_price_cents.
        if(action=="usePart")
        {var order=root.GetProperty("orderId").GetString()??"";var part=root.GetProperty("partId").GetString()??"";var qty=root.GetProperty("quantity").GetInt32();if(qty<1||qty>100000)throw new ArgumentException("Cantidad inválida.");using var tx=c.BeginTransaction();cmd.Transaction=tx;OrderLifecycle.CheckFinancialMutable(c,tx,order);cmd.CommandText="UPDATE parts SET stock=stock-$qty WHERE id=$part AND stock >= $qty AND EXISTS(SELECT 1 FROM work_orders WHERE id=$order)";cmd.Parameters.AddWithValue("$qty",qty);cmd.Parameters.AddWithValue("$part",part);cmd.Parameters.AddWithValue("$order",order);if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Orden o refacción inexistente, o existencias insuficientes.");cmd.CommandText="INSERT INTO order_parts(id,work_order_id,part_id,quantity,unit_price_cents,created_at) SELECT $id,$order,id,$qty,price_cents,$date FROM parts WHERE id=$part";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();tx.Commit();return JsonSerializer.Serialize(new{ok=true,changed=true});}
        // Covers every order with no limit; OrderCost is parts plus labor and Balance subtracts
        // payments, so 30000 + 20000 - 45000 gives 5000.
        if(action=="listOrderCosts"){cmd.CommandText="SELECT o.id,COALESCE((SELECT SUM(op.quantity*op.unit_price_cents) FROM order_parts op WHERE op.work_order_id=o.id),0),COALESCE((SELECT SUM(p.amount_cents) FROM payments p WHERE p.work_order_id=o.id),0),COALESCE((SELECT SUM(l.amount_cents) FROM order_labor l WHERE l.work_order_id=o.id),0) FROM work_orders o";using var r=cmd.ExecuteReader();var a=new List<object>();while(r.Read())a.Add(new{OrderId=r.GetString(0),PartsCost=r.GetInt64(1),Paid=r.GetInt64(2),Labor=r.GetInt64(3),OrderCost=r.GetInt64(1)+r.GetInt64(3),Balance=r.GetInt64(1)+r.GetInt64(3)-r.GetInt64(2)});return JsonSerializer.Serialize(new{ok=true,data=a});}
        if(action=="resetTestData")
        {
            // This action always throws, so no data is ever cleared through it.
            throw new InvalidOperationException("Limpieza de pruebas deshabilitada en producción.");
        }
        // One query returns the four table counts as a single row.
        if(action=="stats"){cmd.CommandText="SELECT (SELECT COUNT(*) FROM customers),(SELECT COUNT(*) FROM motorcycles),(SELECT COUNT(*) FROM work_orders),(SELECT COUNT(*) FROM parts)";using var r=cmd.ExecuteReader();r.Read();return JsonSerializer.Serialize(new{ok=true,customers=r.GetInt64(0),motorcycles=r.GetInt64(1),orders=r.GetInt64(2),parts=r.GetInt64(3)});}
        // Any action not matched above is rejected.
        throw new ArgumentException("Acción no autorizada");
    }
}
