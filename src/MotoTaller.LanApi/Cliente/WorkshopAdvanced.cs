/*
 * Runs one administrative workshop action, chosen by the request's action field, and returns its
 * result as JSON. Each call opens its own connection with foreign keys enforced and creates the
 * supplier, purchasing and audit tables if they are absent. It then dispatches on the action name,
 * throwing ArgumentException for bad input or an unknown action. Write actions run inside a
 * transaction that also holds their audit row, so the change and its audit entry commit or roll
 * back together. Read actions are plain queries on the same reused command.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
namespace MotoTaller.Cliente;
public static class WorkshopAdvanced
{
    /// <summary>
    /// IF NOT EXISTS lets this run on every request. part_purchasing holds at most one row per part
    /// and rejects a negative cost or minimum stock.
    /// </summary>
    public static void Ensure(SqliteConnection db)
    {
        using var c=db.CreateCommand();
        c.CommandText=@"CREATE TABLE IF NOT EXISTS suppliers(
          id TEXT PRIMARY KEY,name TEXT NOT NULL,phone TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS part_purchasing(
          part_id TEXT PRIMARY KEY REFERENCES parts(id),supplier_id TEXT NULL REFERENCES suppliers(id),
          cost_cents INTEGER NOT NULL DEFAULT 0 CHECK(cost_cents>=0),
          minimum_stock INTEGER NOT NULL DEFAULT 0 CHECK(minimum_stock>=0));
        CREATE TABLE IF NOT EXISTS workshop_admin_audit(
          id TEXT PRIMARY KEY,action TEXT NOT NULL,target TEXT NOT NULL,
          details TEXT NOT NULL,created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS idx_admin_audit_date ON workshop_admin_audit(created_at);";
        c.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the trimmed string property, or an empty string when it is missing or not a string.
    /// The length limit is checked after trimming.
    /// </summary>
    private static string Get(JsonElement e,string name,int max=200)
    {
        var v=e.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String?p.GetString()?.Trim()??"":"";
        if(v.Length>max)throw new ArgumentException("Longitud inválida: "+name);
        return v;
    }
    /// <summary>
    /// Accepts only an integer from zero up to upper, inclusive. A missing, negative or larger
    /// value raises ArgumentException, and the default ceiling is one billion.
    /// </summary>
    private static long Number(JsonElement e,string name,long upper=1_000_000_000)
    {
        if(!e.TryGetProperty(name,out var p)||!p.TryGetInt64(out var value)||value<0||value>upper)
            throw new ArgumentException("Número inválido: "+name);
        return value;
    }
    public static string Execute(string path,JsonElement e)
    {
        // A DefaultTimeout of 20 seconds lets commands wait on a locked database file before they
        // fail.
        using var db=new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource=path,ForeignKeys=true,DefaultTimeout=20
        }.ToString());

        db.Open();Ensure(db);
        var action=Get(e,"action",60);
        using var c=db.CreateCommand();
        // One round-trip ISO 8601 timestamp is shared by every row this request writes, audit rows
        // included.
        var now=DateTimeOffset.UtcNow.ToString("O");

        // Writes an audit row tagged with the current action. It borrows c's transaction, so the
        // entry is committed or discarded together with the change it records; this means it must
        // be called after c.Transaction has been set.
        void Audit(string target,string details)
        {
            using var q=db.CreateCommand();
            q.Transaction=c.Transaction;
            q.CommandText="INSERT INTO workshop_admin_audit VALUES($id,$action,$target,$details,$date)";
            q.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());
            q.Parameters.AddWithValue("$action",action);q.Parameters.AddWithValue("$target",target);
            q.Parameters.AddWithValue("$details",details);q.Parameters.AddWithValue("$date",now);
            q.ExecuteNonQuery();
        }

        // Registers a part and its purchasing data in one transaction, optionally resolving or
        // creating its supplier. Stock and minimum are capped at one million, and amounts at one
        // billion cents.
        if(action=="registerPartComplete")
        {
            var name=Get(e,"name",150);
            var sku=Get(e,"sku",80);
            var stock=Number(e,"stock",1_000_000);
            var cost=Number(e,"costCents");
            var minimum=Number(e,"minimumStock",1_000_000);
            var price=Number(e,"priceCents");
            var supplierId=Get(e,"supplierId",80);
            var supplierName=Get(e,"supplierName",160);
            var supplierPhone=Get(e,"supplierPhone",50);
            if(name.Length<2)throw new ArgumentException("Indica el nombre de la refaccion.");
            if(supplierId!=""&&!Guid.TryParse(supplierId,out _))
                throw new ArgumentException("Proveedor invalido.");
            // Disposing an uncommitted transaction rolls it back, so any exception below leaves no
            // partial part, supplier or audit row.
            using var tx=db.BeginTransaction();
            c.Transaction=tx;
            // An empty SKU skips the duplicate check. Otherwise a case-insensitive match rejects
            // the request, so an existing 'ab-1' blocks 'AB-1'.
            if(sku!=""){
                c.CommandText="SELECT COUNT(1) FROM parts WHERE sku=$sku COLLATE NOCASE";
                c.Parameters.AddWithValue("$sku",sku);
                if(Convert.ToInt64(c.ExecuteScalar())>0)
                    throw new ArgumentException("El codigo SKU ya esta registrado.");
                // c is reused for every statement, so its parameters are cleared between
                // statements and each statement carries only its own names.
                c.Parameters.Clear();
            }
            if(supplierId==" ")supplierId="";
            // A supplier id supplied by the caller takes precedence and the name is ignored. With
            // only a name, an existing supplier with that name is reused (compared
            // case-insensitively); if none exists, a new supplier is created and audited.
            if(supplierId==""&&supplierName!=""){
                c.CommandText="SELECT id FROM suppliers WHERE name=$name COLLATE NOCASE LIMIT 1";
                c.Parameters.AddWithValue("$name",supplierName);
                supplierId=c.ExecuteScalar()?.ToString()??"";
                c.Parameters.Clear();
                if(supplierId==""){
                    supplierId=Guid.NewGuid().ToString();
                    c.CommandText="INSERT INTO suppliers VALUES($id,$name,$phone,$at)";
                    c.Parameters.AddWithValue("$id",supplierId);
                    c.Parameters.AddWithValue("$name",supplierName);
                    c.Parameters.AddWithValue("$phone",supplierPhone);
                    c.Parameters.AddWithValue("$at",now);
                    c.ExecuteNonQuery();c.Parameters.Clear();
                    Audit(supplierId,"Proveedor registrado");
                }
            }
            var id=Guid.NewGuid().ToString();
            c.CommandText="INSERT INTO parts(id,name,sku,stock,price_cents) VALUES($id,$name,$sku,$stock,$price)";
            c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$name",name);
            c.Parameters.AddWithValue("$sku",sku);c.Parameters.AddWithValue("$stock",stock);
            c.Parameters.AddWithValue("$price",price);c.ExecuteNonQuery();c.Parameters.Clear();
            c.CommandText="INSERT INTO part_purchasing(part_id,supplier_id,cost_cents,minimum_stock) VALUES($part,$supplier,$cost,$minimum)";
            c.Parameters.AddWithValue("$part",id);
            // A missing supplier is stored as NULL. A supplier id that does not exist fails this
            // insert because foreign keys are enforced, which rolls back the whole registration.
            c.Parameters.AddWithValue("$supplier",supplierId==""?DBNull.Value:supplierId);
            c.Parameters.AddWithValue("$cost",cost);c.Parameters.AddWithValue("$minimum",minimum);
            c.ExecuteNonQuery();c.Parameters.Clear();
            Audit(id,"Refaccion registrada con costo, precio y stock");
            tx.Commit();
            return JsonSerializer.Serialize(new{ok=true,created=true,partId=id});
        }
        // Creates a supplier without looking for an existing one with the same name.
        if(action=="addSupplier")
        {
            var name=Get(e,"name",160);
            var phone=Get(e,"phone",50);
            if(name.Length<2)throw new ArgumentException("Indica proveedor.");
            var id=Guid.NewGuid().ToString();
            using var tx=db.BeginTransaction();
            c.Transaction=tx;
            c.CommandText="INSERT INTO suppliers VALUES($id,$name,$phone,$at)";
            c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$name",name);
            c.Parameters.AddWithValue("$phone",phone);c.Parameters.AddWithValue("$at",now);
            c.ExecuteNonQuery();
            Audit(id,"Proveedor registrado");tx.Commit();
            return JsonSerializer.Serialize(new{ok=true,id});
        }
        if(action=="listSuppliers")
        {
            c.CommandText="SELECT id,name,phone FROM suppliers ORDER BY name";
            var rows=new List<object>();
            using var r=c.ExecuteReader();
            while(r.Read())rows.Add(new{id=r.GetString(0),name=r.GetString(1),phone=r.GetString(2)});
            return JsonSerializer.Serialize(new{ok=true,rows});
        }
        // Upserts the supplier, cost and minimum stock of an existing part, and optionally updates
        // its sale price, all under one audit entry.
        if(action=="savePartPurchasing")
        {
            var part=Get(e,"partId",80);var supplier=Get(e,"supplierId",80);
            var cost=Number(e,"costCents");var min=Number(e,"minimumStock",1_000_000);
            // -1 means "keep the current price". It is used when priceCents is absent, an explicit
            // -1 behaves the same way, and 0 sets the price to zero.
            var price=e.TryGetProperty("priceCents",out var np)?np.GetInt64():-1;
            if(price>1000000000||price<-1)throw new ArgumentException("Precio de venta invalido.");
            if(!Guid.TryParse(part,out _)||(supplier!=""&&!Guid.TryParse(supplier,out _)))
                throw new ArgumentException("Identificador inválido.");
            using var tx=db.BeginTransaction();c.Transaction=tx;
            // The INSERT selects from parts, so an unknown part id inserts nothing and reports
            // zero changes. An existing purchasing row is updated in place, which still counts as
            // one change.
            c.CommandText=@"INSERT INTO part_purchasing(part_id,supplier_id,cost_cents,minimum_stock)
                SELECT id,$supplier,$cost,$minimum FROM parts WHERE id=$part
                ON CONFLICT(part_id) DO UPDATE SET supplier_id=excluded.supplier_id,
                cost_cents=excluded.cost_cents,minimum_stock=excluded.minimum_stock";
            c.Parameters.AddWithValue("$part",part);c.Parameters.AddWithValue("$supplier",supplier==""?DBNull.Value:supplier);
            c.Parameters.AddWithValue("$cost",cost);c.Parameters.AddWithValue("$minimum",min);
            // Throwing here leaves the transaction uncommitted, so nothing is saved.
            if(c.ExecuteNonQuery()!=1)throw new ArgumentException("Refacción inexistente.");
            if(price>=0){
                c.Parameters.Clear();
                c.CommandText="UPDATE parts SET price_cents=$price WHERE id=$part";
                c.Parameters.AddWithValue("$price",price);c.Parameters.AddWithValue("$part",part);
                if(c.ExecuteNonQuery()!=1)throw new ArgumentException("Refaccion inexistente.");
            }
            Audit(part,"Costo y mínimo actualizados");
            tx.Commit();return JsonSerializer.Serialize(new{ok=true,changed=true});
        }
        if(action=="partPurchasingReport")
        {
            // The LEFT JOINs keep parts that have no purchasing row or no supplier, reporting
            // their cost and minimum as 0 and their supplier as empty.
            c.CommandText=@"SELECT p.id,p.name,p.stock,COALESCE(a.cost_cents,0),
             COALESCE(a.minimum_stock,0),COALESCE(s.name,'') FROM parts p
             LEFT JOIN part_purchasing a ON a.part_id=p.id
             LEFT JOIN suppliers s ON s.id=a.supplier_id ORDER BY p.name";
            var rows=new List<object>();
            using var r=c.ExecuteReader();
            // belowMinimum is true when stock is at or under the minimum. A part with no
            // purchasing row has a minimum of 0, so it is flagged only when its stock is 0 or
            // less.
            while(r.Read())rows.Add(new{partId=r.GetString(0),part=r.GetString(1),stock=r.GetInt32(2),
                costCents=r.GetInt64(3),minimumStock=r.GetInt64(4),supplier=r.GetString(5),
                belowMinimum=r.GetInt64(2)<=r.GetInt64(4)});
            return JsonSerializer.Serialize(new{ok=true,rows});
        }
        if(action=="cashHistory")
        {
            // For each of the 100 most recent sessions, sums cash payments and expense movements.
            // With link_mode 1, only rows explicitly linked to the session count. With link_mode
            // 0, rows count from opening up to but not including closing, or with no upper limit
            // while the session is still open.
            c.CommandText=@"SELECT s.id,s.opened_at,s.closed_at,s.opening_cents,s.closing_cents,
             COALESCE((SELECT SUM(p.amount_cents) FROM payments p
                WHERE p.method='EFECTIVO' AND
                ((s.link_mode=1 AND EXISTS(SELECT 1 FROM cash_payment_links l WHERE l.payment_id=p.id AND l.session_id=s.id))
                 OR (s.link_mode=0 AND p.created_at>=s.opened_at AND (s.closed_at IS NULL OR p.created_at<s.closed_at)))),0),
             COALESCE((SELECT SUM(m.amount_cents) FROM cash_movements m
                WHERE m.kind='EGRESO' AND
                ((s.link_mode=1 AND EXISTS(SELECT 1 FROM cash_expense_links l WHERE l.movement_id=m.id AND l.session_id=s.id))
                 OR (s.link_mode=0 AND m.created_at>=s.opened_at AND (s.closed_at IS NULL OR m.created_at<s.closed_at)))),0)
             FROM cash_sessions s ORDER BY s.opened_at DESC LIMIT 100";
            var rows=new List<object>();
            using var r=c.ExecuteReader();
            while(r.Read()){
                long opening=r.GetInt64(3),cash=r.GetInt64(5),expenses=r.GetInt64(6);
                // For example, opening 50000, cash sales 120000 and expenses 30000 give an
                // expected 140000. A closing count of 139000 then gives a difference of -1000, and
                // a session with no closing has a null difference.
                long expected=opening+cash-expenses;
                long? closing=r.IsDBNull(4)?null:r.GetInt64(4);
                rows.Add(new{id=r.GetString(0),opened=r.GetString(1),closed=r.IsDBNull(2)?null:r.GetString(2),
                    openingCents=opening,cashSalesCents=cash,expensesCents=expenses,expectedCents=expected,
                    closingCents=closing,differenceCents=closing is null?(long?)null:closing.Value-expected});
            }
            return JsonSerializer.Serialize(new{ok=true,rows});
        }
        if(action=="filteredReport")
        {
            var from=Get(e,"from",10);var to=Get(e,"to",10);
            // Both bounds must be exact yyyy-MM-dd dates, and from must not come after to. Equal
            // bounds select a single day.
            if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",out var a)||
               !DateOnly.TryParseExact(to,"yyyy-MM-dd",out var b)||b<a)
                throw new ArgumentException("Periodo inválido.");
            // Compares the first ten characters of created_at as text, which follows calendar
            // order for yyyy-MM-dd prefixes. BETWEEN includes both bounds.
            c.CommandText=@"SELECT status,COUNT(*) FROM work_orders
               WHERE substr(created_at,1,10) BETWEEN $from AND $to GROUP BY status";
            c.Parameters.AddWithValue("$from",from);c.Parameters.AddWithValue("$to",to);
            var rows=new List<object>();
            using var r=c.ExecuteReader();
            while(r.Read())rows.Add(new{status=r.GetString(0),count=r.GetInt64(1)});
            // The reader must be closed before the same command can run the income query, which
            // reuses the $from and $to parameters unchanged.
            r.Close();
            // Sums payments of every method within the same period, giving 0 when there are none.
            c.CommandText="SELECT COALESCE(SUM(amount_cents),0) FROM payments\n               WHERE substr(created_at,1,10) BETWEEN $from AND $to";
            var income=Convert.ToInt64(c.ExecuteScalar());
            return JsonSerializer.Serialize(new{ok=true,report=new{from,to,rows,incomeCents=income}});
        }
        if(action=="adminAudit")
        {
            // Returns at most the 300 newest audit entries, newest first.
            c.CommandText="SELECT action,target,details,created_at FROM workshop_admin_audit ORDER BY created_at DESC LIMIT 300";
            var rows=new List<object>();using var r=c.ExecuteReader();
            while(r.Read())rows.Add(new{action=r.GetString(0),target=r.GetString(1),details=r.GetString(2),at=r.GetString(3)});
            return JsonSerializer.Serialize(new{ok=true,rows});
        }
        // Reached for an empty or unrecognised action. No data changes are made, although the
        // tables have already been ensured.
        throw new ArgumentException("Acción desconocida.");
    }
}
