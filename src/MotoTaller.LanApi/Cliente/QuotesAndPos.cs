/*
 * Two static classes each serve one JSON request against a SQLite file and return a JSON string:
 * WorkshopQuotes stores and reads customer quotations, and StorePos records counter sales that
 * draw down part stock. Every Execute call opens its own connection with foreign keys enforced,
 * runs the idempotent Ensure schema setup, reads the "action" string and branches to a list, a
 * single-record read or a create. Creates validate all input before a transaction starts, then
 * insert the header row before its child rows so the foreign keys hold. Failures surface as
 * ArgumentException with a user-facing Spanish message.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace MotoTaller.Cliente;

public static class WorkshopQuotes {
 /// <summary>
 /// Runs all three statements in one command; the IF NOT EXISTS clauses make this a no-op after the
 /// first call, so Execute can call it every time.
 /// </summary>
 public static void Ensure(SqliteConnection db){using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS quotations(id TEXT PRIMARY KEY,folio TEXT NOT NULL UNIQUE,customer_name TEXT NOT NULL,phone TEXT NOT NULL, motorcycle TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '',total_cents INTEGER NOT NULL,created_at TEXT NOT NULL);\n        CREATE TABLE IF NOT EXISTS quotation_items(id TEXT PRIMARY KEY,quote_id TEXT NOT NULL REFERENCES quotations(id),description TEXT NOT NULL,quantity INTEGER NOT NULL,unit_price_cents INTEGER NOT NULL);\n        CREATE INDEX IF NOT EXISTS idx_quotation_items_quote ON quotation_items(quote_id);";c.ExecuteNonQuery();}
 /// <summary>
 /// A missing or non-string property yields an empty string rather than an error, and the length
 /// limit is checked after trimming.
 /// </summary>
 static string Get(JsonElement root,string name,int max){var v=root.TryGetProperty(name,out var e)&&e.ValueKind==JsonValueKind.String?e.GetString()?.Trim()??"":"";if(v.Length>max)throw new ArgumentException("Texto demasiado largo: "+name);return v;}
 public static string Execute(string path,JsonElement root){
  // DefaultTimeout is in seconds; with ForeignKeys on, quotation_items rows are rejected unless
  // their quotations row already exists.
  var builder=new SqliteConnectionStringBuilder{DataSource=path,ForeignKeys=true,DefaultTimeout=20};using var db=new SqliteConnection(builder.ToString());db.Open();Ensure(db);
  // Returns at most the 300 newest quotes by created_at, without their items.
  var action=Get(root,"action",50);if(action=="listQuotes"){using var c=db.CreateCommand();c.CommandText="SELECT id,folio,customer_name,phone,motorcycle,notes,total_cents,created_at FROM quotations ORDER BY created_at DESC LIMIT 300";using var rd=c.ExecuteReader();var list=new List<object>();while(rd.Read())list.Add(new{id=rd.GetString(0),folio=rd.GetString(1),customer=rd.GetString(2),phone=rd.GetString(3),motorcycle=rd.GetString(4),notes=rd.GetString(5),totalCents=rd.GetInt64(6),createdAt=rd.GetString(7)});return JsonSerializer.Serialize(new{ok=true,quotes=list});} 
  // The inner JOIN repeats the header columns on every item row, so the loop simply overwrites
  // them; a quote with no item rows yields zero rows and is reported as not found.
  if(action=="getQuote"){var quoteId=Get(root,"id",40);using var c=db.CreateCommand();c.CommandText="SELECT q.folio,q.customer_name,q.phone,q.motorcycle,q.notes,q.total_cents,q.created_at,i.description,i.quantity,i.unit_price_cents FROM quotations q JOIN quotation_items i ON i.quote_id=q.id WHERE q.id=$id ORDER BY i.rowid";c.Parameters.AddWithValue("$id",quoteId);using var rd=c.ExecuteReader();string quoteFolio="",customerName="",customerPhone="",motorcycle="",quoteNotes="",date="";long quoteTotal=0;var quoteItems=new List<object>();while(rd.Read()){quoteFolio=rd.GetString(0);customerName=rd.GetString(1);customerPhone=rd.GetString(2);motorcycle=rd.GetString(3);quoteNotes=rd.GetString(4);quoteTotal=rd.GetInt64(5);date=rd.GetString(6);quoteItems.Add(new{description=rd.GetString(7),quantity=rd.GetInt32(8),unitPriceCents=rd.GetInt64(9)});}if(quoteItems.Count==0)throw new ArgumentException("Cotización no encontrada.");return JsonSerializer.Serialize(new{ok=true,quote=new{id=quoteId,folio=quoteFolio,customer=customerName,phone=customerPhone,motorcycle,notes=quoteNotes,totalCents=quoteTotal,createdAt=date,items=quoteItems}});} 
  // The phone is reduced to its digits, so "(55) 1234-5678" becomes "5512345678" (10 digits,
  // accepted). Each line allows at most 10000 × 1,000,000,000 cents, and checked arithmetic turns
  // any overflow of the running total into an exception instead of a wrapped value.
  if(action!="createQuote")throw new ArgumentException("Acción de cotizaciones no reconocida.");var name=Get(root,"customer",150);var phone=Get(root,"phone",30);var moto=Get(root,"motorcycle",170);var notes=Get(root,"notes",1000);var digits=new string(phone.Where(char.IsDigit).ToArray());if(name.Length<2||digits.Length<10||digits.Length>15)throw new ArgumentException("Indica nombre y teléfono válido del cliente.");var items=root.GetProperty("items");if(items.ValueKind!=JsonValueKind.Array||items.GetArrayLength()==0||items.GetArrayLength()>100)throw new ArgumentException("Agrega conceptos a la cotización.");var rows=new List<(string Description,int Quantity,long UnitCents)>();long total=0;foreach(var item in items.EnumerateArray()){var description=Get(item,"description",250);int qty=item.GetProperty("quantity").GetInt32();long price=item.GetProperty("unitPriceCents").GetInt64();if(description.Length<2||qty<1||qty>10000||price<0||price>1_000_000_000)throw new ArgumentException("Revisa conceptos, cantidades y precios.");total=checked(total+qty*price);rows.Add((description,qty,price));}
  // The folio joins the UTC time to the second with the first four GUID characters. The header
  // goes in first to satisfy the items' foreign key, and returning before Commit leaves none of
  // the rows written.
  using var tx=db.BeginTransaction();using var cmd=db.CreateCommand();cmd.Transaction=tx;var id=Guid.NewGuid().ToString();var folio="COT-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+id[..4].ToUpperInvariant();cmd.CommandText="INSERT INTO quotations VALUES($id,$folio,$name,$phone,$moto,$notes,$total,$date)";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$folio",folio);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$phone",digits);cmd.Parameters.AddWithValue("$moto",moto);cmd.Parameters.AddWithValue("$notes",notes);cmd.Parameters.AddWithValue("$total",total);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));cmd.ExecuteNonQuery();foreach(var r in rows){cmd.Parameters.Clear();cmd.CommandText="INSERT INTO quotation_items VALUES($id,$quote,$description,$qty,$unit)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$quote",id);cmd.Parameters.AddWithValue("$description",r.Description);cmd.Parameters.AddWithValue("$qty",r.Quantity);cmd.Parameters.AddWithValue("$unit",r.UnitCents);cmd.ExecuteNonQuery();}tx.Commit();return JsonSerializer.Serialize(new{ok=true,created=true,id,folio,totalCents=total});}
}
public static class StorePos {
 /// <summary>
 /// Same connection settings as the quotes class; the caller owns and disposes the returned
 /// connection.
 /// </summary>
 static SqliteConnection Open(string path){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,ForeignKeys=true,DefaultTimeout=20}.ToString());c.Open();return c;}
 /// <summary>
 /// pos_items references parts and pos_cash_links references cash_sessions, so with foreign keys
 /// on, those rows must already exist. The CHECK constraints mirror the non-negative totals and
 /// prices that Execute validates.
 /// </summary>
 public static void Ensure(SqliteConnection db){using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS pos_sales(\n            id TEXT PRIMARY KEY,folio TEXT NOT NULL UNIQUE,customer TEXT NOT NULL DEFAULT '',\n            total_cents INTEGER NOT NULL CHECK(total_cents>=0),payment_method TEXT NOT NULL,\n            cash_received_cents INTEGER NOT NULL DEFAULT 0,change_cents INTEGER NOT NULL DEFAULT 0,\n            created_at TEXT NOT NULL);\n          CREATE TABLE IF NOT EXISTS pos_items(\n            id TEXT PRIMARY KEY,sale_id TEXT NOT NULL REFERENCES pos_sales(id),\n            part_id TEXT NOT NULL REFERENCES parts(id),part_name TEXT NOT NULL,\n            quantity INTEGER NOT NULL CHECK(quantity>0),unit_price_cents INTEGER NOT NULL CHECK(unit_price_cents>=0));\n          CREATE INDEX IF NOT EXISTS idx_pos_items_sale ON pos_items(sale_id);\n          CREATE TABLE IF NOT EXISTS pos_cash_links(sale_id TEXT PRIMARY KEY REFERENCES pos_sales(id),session_id TEXT NOT NULL REFERENCES cash_sessions(id));";c.ExecuteNonQuery();}
 /// <summary>
 /// Behaves like the quotes helper: absent or non-string values become an empty string, and
 /// trimming happens before the limit check.
 /// </summary>
 static string Text(JsonElement root,string name,int limit=160){var v=root.TryGetProperty(name,out var e)&&e.ValueKind==JsonValueKind.String?e.GetString()?.Trim()??"":"";if(v.Length>limit)throw new ArgumentException("Texto demasiado largo: "+name);return v;}
 public static string Execute(string path,JsonElement root)
 {
  using var db=Open(path);Ensure(db);var action=Text(root,"action",60);
  if(action=="listPosSales"){
   // Optional from/to are inclusive local calendar days converted to half-open
   // UTC timestamps, which avoids DATE(created_at) (expensive and timezone-unsafe).
   var from=Text(root,"from",10);var to=Text(root,"to",10);
   // Supplying either bound turns filtering on, and both must then parse, so a lone "from" fails
   // because the empty "to" does not parse.
   var filtered=from.Length>0||to.Length>0;
   string start="",until="";
   if(filtered){
    if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var a)||
       !DateOnly.TryParseExact(to,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var b)||
       b<a||b.DayNumber-a.DayNumber>3660)throw new ArgumentException("Selecciona fechas válidas para consultar ventas.");
    // Using the start of the day after "to" makes the upper bound exclusive; from equal to to
    // selects one full local day, from its midnight up to the next midnight.
    var startLocal=a.ToDateTime(TimeOnly.MinValue);var endLocal=b.AddDays(1).ToDateTime(TimeOnly.MinValue);
    // Both bounds and stored created_at values are UTC round-trip strings with the same offset
    // suffix, so plain string comparison in SQL orders them correctly.
    start=new DateTimeOffset(startLocal,TimeZoneInfo.Local.GetUtcOffset(startLocal)).ToUniversalTime().ToString("O");
    until=new DateTimeOffset(endLocal,TimeZoneInfo.Local.GetUtcOffset(endLocal)).ToUniversalTime().ToString("O");
   }
   using var c=db.CreateCommand();
   // Fixed literal SQL only; the optional range is two parameters.
   c.CommandText="SELECT id,folio,customer,total_cents,payment_method,created_at FROM pos_sales"+
    (filtered?" WHERE created_at >= $from AND created_at < $until ":" ")+
    "ORDER BY created_at DESC LIMIT 1500";
   if(filtered)
   {
    c.Parameters.AddWithValue("$from",start);c.Parameters.AddWithValue("$until",until);
   }
   var list=new List<object>();
   using(var r=c.ExecuteReader())while(r.Read())list.Add(new{id=r.GetString(0),folio=r.GetString(1),customer=r.GetString(2),
    totalCents=r.GetInt64(3),method=r.GetString(4),createdAt=r.GetString(5)});
   // The count and sum cover the whole range, so totalCount can exceed the 1500 rows returned in
   // sales.
   using var cc=db.CreateCommand();
   // Literal aggregate only; `filtered` merely selects a constant WHERE clause.
   cc.CommandText="SELECT COUNT(*),COALESCE(SUM(total_cents),0) FROM pos_sales"+
    (filtered?" WHERE created_at >= $from AND created_at < $until ":" ");
   if(filtered)
   {
    cc.Parameters.AddWithValue("$from",start);cc.Parameters.AddWithValue("$until",until);
   }
   // An aggregate without GROUP BY always returns one row, and COALESCE gives a sum of 0 when the
   // range is empty.
   using var agg=cc.ExecuteReader();agg.Read();
   return JsonSerializer.Serialize(new{ok=true,sales=list,totalCount=agg.GetInt64(0),totalCents=agg.GetInt64(1)});
  }
  if(action=="getPosSale")
  {
   var id=Text(root,"saleId",40);using var c=db.CreateCommand();
   c.CommandText="SELECT s.id,s.folio,s.customer,s.total_cents,s.payment_method,s.cash_received_cents,s.change_cents,s.created_at,i.part_name,i.quantity,i.unit_price_cents FROM pos_sales s JOIN pos_items i ON i.sale_id=s.id WHERE s.id=$id ORDER BY i.rowid";
   c.Parameters.AddWithValue("$id",id);using var r=c.ExecuteReader();var items=new List<object>();string saleFolio="",saleCustomer="",saleMethod="",created="";long saleTotal=0,saleReceived=0,change=0;
   // Header columns repeat on every joined row and are overwritten each time; only the item
   // columns accumulate.
   while(r.Read()){saleFolio=r.GetString(1);saleCustomer=r.GetString(2);saleTotal=r.GetInt64(3);saleMethod=r.GetString(4);saleReceived=r.GetInt64(5);change=r.GetInt64(6);created=r.GetString(7);items.Add(new{name=r.GetString(8),quantity=r.GetInt32(9),unitPriceCents=r.GetInt64(10)});}
   if(items.Count==0)throw new ArgumentException("Venta inexistente.");
   return JsonSerializer.Serialize(new{ok=true,sale=new{id,folio=saleFolio,customer=saleCustomer,totalCents=saleTotal,method=saleMethod,cashReceivedCents=saleReceived,changeCents=change,createdAt=created,items}});
  }
  if(action!="createPosSale")throw new ArgumentException("Acción POS no reconocida.");var method=Text(root,"method",25);
  if(method!="EFECTIVO"&&method!="TARJETA"&&method!="TRANSFERENCIA")throw new ArgumentException("Método de cobro inválido.");
  var customer=Text(root,"customer",150);
  var itemsEl=root.GetProperty("items");if(itemsEl.ValueKind!=JsonValueKind.Array||itemsEl.GetArrayLength()==0||itemsEl.GetArrayLength()>100)throw new ArgumentException("El carrito debe contener de 1 a 100 artículos.");
  // Duplicate part IDs are merged, so two lines for the same part with quantities 2 and 3 become
  // one request for 5.
  var requested=new Dictionary<string,int>();foreach(var it in itemsEl.EnumerateArray()){var partId=Text(it,"partId",40);var qty=it.GetProperty("quantity").GetInt32();if(!Guid.TryParse(partId,out _)||qty<1||qty>1000)throw new ArgumentException("Refacción o cantidad inválida.");requested[partId]=checked(requested.GetValueOrDefault(partId)+qty);}
  using var tx=db.BeginTransaction();using var cmd=db.CreateCommand();cmd.Transaction=tx;var rows=new List<(string PartId,string Name,int Quantity,long Unit)>();long total=0;
  // The reader is declared inside the loop body, so it is disposed before the same command runs
  // again. A price-0 part adds nothing to the total.
  foreach(var (partId,qty) in requested){cmd.Parameters.Clear();cmd.CommandText="SELECT name,stock,price_cents FROM parts WHERE id=$id";cmd.Parameters.AddWithValue("$id",partId);using var rd=cmd.ExecuteReader();if(!rd.Read())throw new ArgumentException("Una refacción ya no existe.");var stock=rd.GetInt32(1);var name=rd.GetString(0);if(stock<qty)throw new ArgumentException("Existencias insuficientes para "+name);var unit=rd.GetInt64(2);if(unit<0)throw new ArgumentException("Precio inválido.");total=checked(total+qty*unit);rows.Add((partId,name,qty,unit));}
  // Non-cash methods set received to total, so their change is 0; with cash, a total of 15000 and
  // 20000 received gives 5000 change.
  if(total<=0)throw new ArgumentException("La venta debe tener importe mayor a cero.");var received=method=="EFECTIVO"?root.GetProperty("cashReceivedCents").GetInt64():total;if(received<total||received>100000000000L)throw new ArgumentException("Efectivo recibido insuficiente o inválido.");
  var saleId=Guid.NewGuid().ToString();var folio="PV-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+saleId[..4].ToUpperInvariant();var now=DateTimeOffset.UtcNow.ToString("O");
  // The sale header is inserted before any pos_items row, because those rows reference it.
  cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_sales VALUES($id,$folio,$customer,$total,$method,$received,$change,$date)";cmd.Parameters.AddWithValue("$id",saleId);cmd.Parameters.AddWithValue("$folio",folio);cmd.Parameters.AddWithValue("$customer",customer);cmd.Parameters.AddWithValue("$total",total);cmd.Parameters.AddWithValue("$method",method);cmd.Parameters.AddWithValue("$received",received);cmd.Parameters.AddWithValue("$change",received-total);cmd.Parameters.AddWithValue("$date",now);cmd.ExecuteNonQuery();
  // The conditional UPDATE re-checks stock inside the transaction, and anything other than one
  // affected row aborts the sale uncommitted. Each part also gets a negative stock_movements entry
  // tagged with the folio.
  foreach(var row in rows){cmd.Parameters.Clear();cmd.CommandText="UPDATE parts SET stock=stock-$q WHERE id=$id AND stock >= $q";cmd.Parameters.AddWithValue("$id",row.PartId);cmd.Parameters.AddWithValue("$q",row.Quantity);if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Existencias modificadas durante la venta.");cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_items VALUES($id,$sale,$part,$name,$qty,$price)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$sale",saleId);cmd.Parameters.AddWithValue("$part",row.PartId);cmd.Parameters.AddWithValue("$name",row.Name);cmd.Parameters.AddWithValue("$qty",row.Quantity);cmd.Parameters.AddWithValue("$price",row.Unit);cmd.ExecuteNonQuery();cmd.Parameters.Clear();cmd.CommandText="INSERT INTO stock_movements(id,part_id,quantity_delta,reason,notes,created_at) VALUES($id,$part,$qty,'VENTA_POS',$notes,$date)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$part",row.PartId);cmd.Parameters.AddWithValue("$qty",-row.Quantity);cmd.Parameters.AddWithValue("$notes","Venta "+folio);cmd.Parameters.AddWithValue("$date",now);cmd.ExecuteNonQuery();}
  // Associates this sale with the one open drawer, if discipline was followed.
  cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_cash_links(sale_id,session_id) SELECT $id,id FROM cash_sessions WHERE closed_at IS NULL";cmd.Parameters.AddWithValue("$id",saleId);cmd.ExecuteNonQuery();tx.Commit();return JsonSerializer.Serialize(new{ok=true,created=true,saleId,folio,totalCents=total,changeCents=received-total});
 }
}

/// <summary>
/// Adds nothing beyond passing its message to the Exception base constructor.
/// </summary>
public sealed class MobileConflictException:Exception {public MobileConflictException(string message):base(message){}}
