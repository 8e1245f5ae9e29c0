/*
 * Runs point-of-sale commands against a SQLite file, chosen by the "action" string in a JSON
 * request, and returns a JSON string. It lists sales over an optional local-date range, reads one
 * sale with its lines, or records a new sale. Recording a sale checks stock, writes the sale,
 * decrements stock, logs movements and links the sale to an open cash session, all inside one
 * transaction. Each call opens its own connection and makes sure the POS tables exist first.
 * Invalid input surfaces as ArgumentException.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MotoTaller.Cliente;

public static class StorePos
{
 /// <summary>
 /// Turns foreign-key enforcement on for this connection and waits up to 20 s on a locked database.
 /// </summary>
 static SqliteConnection Open(string path){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,ForeignKeys=true,DefaultTimeout=20}.ToString());c.Open();return c;}
 /// <summary>
 /// Idempotent schema setup. With foreign keys on, item and cash-link rows must point at existing
 /// parts, sales and cash_sessions rows.
 /// </summary>
 public static void Ensure(SqliteConnection db)
 {
  using var cmd=db.CreateCommand();
  cmd.CommandText="""
  CREATE TABLE IF NOT EXISTS pos_sales(
            id TEXT PRIMARY KEY,folio TEXT NOT NULL UNIQUE,customer TEXT NOT NULL DEFAULT '',
            total_cents INTEGER NOT NULL CHECK(total_cents>=0),payment_method TEXT NOT NULL,
            cash_received_cents INTEGER NOT NULL DEFAULT 0,change_cents INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL);
          CREATE TABLE IF NOT EXISTS pos_items(
            id TEXT PRIMARY KEY,sale_id TEXT NOT NULL REFERENCES pos_sales(id),
            part_id TEXT NOT NULL REFERENCES parts(id),part_name TEXT NOT NULL,
            quantity INTEGER NOT NULL CHECK(quantity>0),unit_price_cents INTEGER NOT NULL CHECK(unit_price_cents>=0));
          CREATE INDEX IF NOT EXISTS idx_pos_items_sale ON pos_items(sale_id);
          CREATE TABLE IF NOT EXISTS pos_cash_links(sale_id TEXT PRIMARY KEY REFERENCES pos_sales(id),session_id TEXT NOT NULL REFERENCES cash_sessions(id));
  """;cmd.ExecuteNonQuery();
 }
 /// <summary>
 /// A missing or non-string property yields "". The length limit applies after trimming, and
 /// exceeding it throws.
 /// </summary>
 static string Text(JsonElement root,string name,int limit=160){var ok=root.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String;var value=ok?(p.GetString()?.Trim()??""):"";if(value.Length>limit)throw new ArgumentException("Texto demasiado largo: "+name);return value;}
 public static string Execute(string path,JsonElement root)
 {
  using var db=Open(path);Ensure(db);var action=Text(root,"action",60);
  if(action=="listPosSales"){
   // Filtering starts as soon as either date is given, but then both must parse.
   var from=Text(root,"from",10);var to=Text(root,"to",10);var range=from.Length>0||to.Length>0;
   string? dateFrom=null,dateUntil=null;
   if(range){
    // Rejects a reversed range or one spanning more than 3660 days.
    if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var fromDate)||!DateOnly.TryParseExact(to,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var toDate)||toDate<fromDate||toDate.DayNumber-fromDate.DayNumber>3660)throw new ArgumentException("Selecciona fechas válidas para consultar ventas.");
    // Local midnight is converted to UTC so it compares against stored UTC timestamps. With a −6 h
    // offset, local midnight becomes 06:00 UTC the same day.
    var localStart=new DateTimeOffset(fromDate.ToDateTime(TimeOnly.MinValue),TimeZoneInfo.Local.GetUtcOffset(fromDate.ToDateTime(TimeOnly.MinValue))).ToUniversalTime();
   // Fin exclusivo: cada consulta del día la incluye completa
    var localUntil=new DateTimeOffset(toDate.AddDays(1).ToDateTime(TimeOnly.MinValue),TimeZoneInfo.Local.GetUtcOffset(toDate.AddDays(1).ToDateTime(TimeOnly.MinValue))).ToUniversalTime();
    // Round-trip strings in UTC compare lexically in time order, matching how createPosSale writes
    // created_at.
    dateFrom=localStart.ToString("O");dateUntil=localUntil.ToString("O");
   }
   using var cmd=db.CreateCommand();
   // The same filter feeds both queries, so count and total cover the whole range even though the
   // list stops at 1500 rows.
   var filter=range?" WHERE created_at >= $from AND created_at < $until ":" ";
   cmd.CommandText="SELECT id,folio,customer,total_cents,payment_method,created_at FROM pos_sales"+filter+"ORDER BY created_at DESC LIMIT 1500";
   if(range){cmd.Parameters.AddWithValue("$from",dateFrom!);cmd.Parameters.AddWithValue("$until",dateUntil!);}
   var rows=new List<object>();using(var r=cmd.ExecuteReader())while(r.Read())rows.Add(new{id=r.GetString(0),folio=r.GetString(1),customer=r.GetString(2),total=r.GetInt64(3),method=r.GetString(4),created=r.GetString(5)});
   using var stats=db.CreateCommand();stats.CommandText="SELECT COUNT(*),COALESCE(SUM(total_cents),0) FROM pos_sales"+filter;
   if(range){stats.Parameters.AddWithValue("$from",dateFrom!);stats.Parameters.AddWithValue("$until",dateUntil!);}
   using var sr=stats.ExecuteReader();sr.Read();
   return System.Text.Json.JsonSerializer.Serialize(new{ok=true,items=rows,count=sr.GetInt64(0),total=sr.GetInt64(1)});
  }
  if(action=="getPosSale"){
   var sid=Text(root,"saleId",40);using var cmd=db.CreateCommand();
   // The inner join returns nothing for a sale without items, which the next check reports as
   // nonexistent. Header fields repeat on every row and the last read wins.
   cmd.CommandText="SELECT s.id,s.folio,s.customer,s.total_cents,s.payment_method,s.cash_received_cents,s.change_cents,s.created_at,i.part_name,i.quantity,i.unit_price_cents FROM pos_sales s JOIN pos_items i ON i.sale_id=s.id WHERE s.id=$id ORDER BY i.rowid";cmd.Parameters.AddWithValue("$id",sid);using var r=cmd.ExecuteReader();var items=new List<object>();string folio="",customer="",method="",created="";long total=0,cash=0,change=0;while(r.Read()){folio=r.GetString(1);customer=r.GetString(2);total=r.GetInt64(3);method=r.GetString(4);cash=r.GetInt64(5);change=r.GetInt64(6);created=r.GetString(7);items.Add(new{name=r.GetString(8),quantity=r.GetInt32(9),price=r.GetInt64(10)});}
   if(items.Count==0)throw new ArgumentException("Venta inexistente.");
   return System.Text.Json.JsonSerializer.Serialize(new{ok=true,sale=new{id=sid,folio,customer,total,method,cash,change,created,items}});
  }
  if(action!="createPosSale")throw new ArgumentException("Acción POS no reconocida.");
  {
  var method=Text(root,"method",25);if(method is not("EFECTIVO"or"TARJETA"or"TRANSFERENCIA"))throw new ArgumentException("Método de cobro inválido.");
  var customer=Text(root,"customer",150);var items=root.GetProperty("items");
  if(items.ValueKind!=JsonValueKind.Array||items.GetArrayLength()==0||items.GetArrayLength()>100)throw new ArgumentException("El carrito debe contener de 1 a 100 artículos.");
  var quantities=new Dictionary<string,int>();
  // Repeated part IDs are merged before the stock check. Lines of 2 and 3 for one part are checked
  // and sold as 5, so the merged amount may exceed the 1000 per-line cap.
  foreach(var item in items.EnumerateArray()){var partId=Text(item,"partId",40);var q=item.GetProperty("quantity").GetInt32();if(!Guid.TryParse(partId,out _)||q<1||q>1000)throw new ArgumentException("Refacción o cantidad inválida.");quantities[partId]=quantities.GetValueOrDefault(partId)+q;}
  // Every read and write below shares this transaction. Any throw before Commit rolls the whole
  // sale back when tx is disposed.
  using var tx=db.BeginTransaction();using var cmd=db.CreateCommand();cmd.Transaction=tx;
  var rows=new List<(string id,string name,int qty,long price)>();long total=0;
  foreach(var pair in quantities){
   // The reader is scoped to the loop body, so it is closed before cmd is reused.
   cmd.Parameters.Clear();cmd.CommandText="SELECT name,stock,price_cents FROM parts WHERE id=$id";cmd.Parameters.AddWithValue("$id",pair.Key);using var r=cmd.ExecuteReader();if(!r.Read())throw new ArgumentException("Una refacción ya no existe.");
   // Amounts are in cents. checked makes an overflowing total throw instead of wrapping.
   if(r.GetInt32(1)<pair.Value)throw new ArgumentException("Existencias insuficientes para "+r.GetString(0));long price=r.GetInt64(2);if(price<0)throw new ArgumentException("Precio inválido.");total=checked(total+pair.Value*price);rows.Add((pair.Key,r.GetString(0),pair.Value,price));
  }
  if(total<=0)throw new ArgumentException("La venta debe tener importe mayor a cero.");
  // Only cash sales take a received amount; other methods use the total, so their change is 0.
  // Example: total 15000, received 20000 gives change 5000.
  var cash=method=="EFECTIVO"?root.GetProperty("cashReceivedCents").GetInt64():total;if(cash<total||cash>100_000_000_000L)throw new ArgumentException("Efectivo recibido insuficiente o inválido.");
  // The folio combines the UTC time to the second with the first four characters of the sale GUID.
  // The column is UNIQUE, so a repeated folio fails the insert.
  var sale=Guid.NewGuid().ToString();var now=DateTimeOffset.UtcNow.ToString("O");var folio="PV-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+sale[..4].ToUpperInvariant();
  // Positional values follow the pos_sales column order.
  cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_sales VALUES($id,$folio,$customer,$total,$method,$received,$change,$date)";cmd.Parameters.AddWithValue("$id",sale);cmd.Parameters.AddWithValue("$folio",folio);cmd.Parameters.AddWithValue("$customer",customer);cmd.Parameters.AddWithValue("$total",total);cmd.Parameters.AddWithValue("$method",method);cmd.Parameters.AddWithValue("$received",cash);cmd.Parameters.AddWithValue("$change",cash-total);cmd.Parameters.AddWithValue("$date",now);cmd.ExecuteNonQuery();
  foreach(var row in rows){
   // The stock condition makes the decrement fail if stock dropped after the earlier check. Then
   // nothing is updated and the sale aborts.
   cmd.Parameters.Clear();cmd.CommandText="UPDATE parts SET stock=stock-$q WHERE id=$id AND stock >= $q";cmd.Parameters.AddWithValue("$id",row.id);cmd.Parameters.AddWithValue("$q",row.qty);if(cmd.ExecuteNonQuery()!=1)throw new ArgumentException("Existencias modificadas durante la venta.");
   cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_items VALUES($id,$sale,$part,$name,$qty,$price)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$sale",sale);cmd.Parameters.AddWithValue("$part",row.id);cmd.Parameters.AddWithValue("$name",row.name);cmd.Parameters.AddWithValue("$qty",row.qty);cmd.Parameters.AddWithValue("$price",row.price);cmd.ExecuteNonQuery();
   cmd.Parameters.Clear();cmd.CommandText="INSERT INTO stock_movements(id,part_id,quantity_delta,reason,notes,created_at) VALUES($id,$part,$qty,'VENTA_POS',$notes,$date)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$part",row.id);cmd.Parameters.AddWithValue("$qty",-row.qty);cmd.Parameters.AddWithValue("$notes","Venta "+folio);cmd.Parameters.AddWithValue("$date",now);cmd.ExecuteNonQuery();
  }
  // Links the sale to the open cash session, if any. sale_id is the primary key, so more than one
  // open session makes this insert fail and the sale roll back.
  cmd.Parameters.Clear();cmd.CommandText="INSERT INTO pos_cash_links(sale_id,session_id) SELECT $id,id FROM cash_sessions WHERE closed_at IS NULL";cmd.Parameters.AddWithValue("$id",sale);cmd.ExecuteNonQuery();
  tx.Commit();return System.Text.Json.JsonSerializer.Serialize(new{ok=true,sold=true,saleId=sale,folio,total,change=cash-total});
  }
 }
}
