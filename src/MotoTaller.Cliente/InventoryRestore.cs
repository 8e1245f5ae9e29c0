/*
 * Replaces the parts inventory of the local SQLite database with products read from a JSON export,
 * after an admin check and a file choice. Every product is validated in memory before the database
 * is opened, so a bad file changes nothing. The replacement is refused if parts already appear in
 * order or sale history. A timestamped copy of the whole database is saved, then the deletes,
 * inserts and a row-count check run in one transaction. Any exception ends in one error dialog.
 */
using System; using System.IO; using System.Text.Json;
using System.Collections.Generic; using System.Linq;
using System.Windows.Forms; using Microsoft.Data.Sqlite;
namespace MotoTaller.Cliente;
public static class InventoryRestore
{
 public static void Interactive(IWin32Window owner)
 {
  if(!AdminGate.Authorize(owner)) return;
  using var d=new OpenFileDialog{Title="Restaurar solo inventario GALSALIX",Filter="Inventario GALSALIX (*.bmlinventory)|*.bmlinventory",CheckFileExists=true};
  if(d.ShowDialog(owner)!=DialogResult.OK) return;
  // The file is read whole and capped at 5,000,000 bytes before JSON parsing. A larger file is
  // rejected before it is parsed.
  try{var raw=File.ReadAllBytes(d.FileName); if(raw.Length>5_000_000) throw new InvalidDataException("Archivo demasiado grande.");
   using var doc=JsonDocument.Parse(raw); var root=doc.RootElement; if(root.GetProperty("format").GetString()!="GALSALIX-INVENTORY-1") throw new InvalidDataException("Formato de inventario desconocido.");
   var items=root.GetProperty("products").EnumerateArray().ToList(); if(items.Count==0||items.Count>30000) throw new InvalidDataException("Cantidad de productos incorrecta.");
   var products=new List<(string id,string sku,string name,long stock,long cost,long price)>(); var skus=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // A missing property or a non-integer number throws here and reaches the outer catch. A null
   // name or sku becomes empty and so fails the two-character minimum. SKUs are compared
   // case-insensitively, so "ab-1" and "AB-1" count as duplicates. Each product gets a fresh GUID
   // as its id.
   foreach(var x in items){var sku=x.GetProperty("sku").GetString()?.Trim()??""; var name=x.GetProperty("name").GetString()?.Trim()??""; var stock=x.GetProperty("stock").GetInt64(); var cost=x.GetProperty("costCents").GetInt64(); var price=x.GetProperty("priceCents").GetInt64(); if(sku.Length<2||sku.Length>80||name.Length<2||name.Length>150||stock<0||stock>1_000_000||cost<0||price<0||cost>1_000_000_000||price>1_000_000_000||!skus.Add(sku)) throw new InvalidDataException("Producto incorrecto o codigo duplicado: "+sku);products.Add((Guid.NewGuid().ToString(),sku,name,stock,cost,price));}
   if(MessageBox.Show(owner,$"Se reemplazaran las refacciones actuales por {products.Count} productos del archivo. Se creara una copia de seguridad y no se modificaran clientes, motos ni usuarios. ¿Continuar?","Restaurar inventario",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
   var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente"); var live=Path.Combine(folder,"taller.sqlite");
   using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=live,ForeignKeys=true,DefaultTimeout=30}.ToString()); db.Open();
   // If the combined query fails with SQLite error code 1, for example because pos_items does not
   // exist, only order_parts is counted instead.
   using(var ch=db.CreateCommand()){ch.CommandText="SELECT (SELECT COUNT(*) FROM order_parts)+(SELECT COUNT(*) FROM pos_items)";try{if(Convert.ToInt64(ch.ExecuteScalar())>0)throw new InvalidOperationException("Existen movimientos historicos de refacciones. Para protegerlos no se permite la sustitucion completa.");}catch(SqliteException ex)when(ex.SqliteErrorCode==1){ch.CommandText="SELECT COUNT(*) FROM order_parts";if(Convert.ToInt64(ch.ExecuteScalar())>0)throw new InvalidOperationException("Existen refacciones usadas en ordenes. No se pueden eliminar.");}}
   string dir=Path.Combine(folder,"InventarioBackups");Directory.CreateDirectory(dir);string bak=Path.Combine(dir,"antes-inventario-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".sqlite");
   // The backup copies the live database before any change. The file name carries the time to the
   // second.
   using(var dstDb=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=bak}.ToString())){dstDb.Open();db.BackupDatabase(dstDb);}
   var tx=db.BeginTransaction();
   try{
    // part_purchasing rows are removed before parts. With foreign keys on, no purchasing row is
    // left pointing at a deleted part.
    Exec("DELETE FROM part_purchasing");Exec("DELETE FROM parts");
    // One command is reused for both inserts, so its parameters are cleared between them. The
    // purchasing row shares the part's id, stores the cost, and sets minimum_stock to 0.
    foreach(var product in products){using var i=db.CreateCommand();i.Transaction=tx;i.CommandText="INSERT INTO parts(id,name,sku,stock,price_cents) VALUES($id,$name,$sku,$stock,$price)";i.Parameters.AddWithValue("$id",product.id);i.Parameters.AddWithValue("$name",product.name);i.Parameters.AddWithValue("$sku",product.sku);i.Parameters.AddWithValue("$stock",product.stock);i.Parameters.AddWithValue("$price",product.price);i.ExecuteNonQuery();i.Parameters.Clear();i.CommandText="INSERT INTO part_purchasing(part_id,cost_cents,minimum_stock) VALUES($id,$cost,0)";i.Parameters.AddWithValue("$id",product.id);i.Parameters.AddWithValue("$cost",product.cost);i.ExecuteNonQuery();}
    // A count mismatch throws before Commit, and disposing the uncommitted transaction rolls it
    // back.
    using(var vc=db.CreateCommand()){vc.Transaction=tx;vc.CommandText="SELECT COUNT(*) FROM parts";if(Convert.ToInt64(vc.ExecuteScalar())!=products.Count)throw new InvalidDataException("No coincide el numero de productos restaurados.");}
    tx.Commit();MessageBox.Show(owner,$"Inventario restaurado: {products.Count} productos. Respaldo anterior: {bak}. Cierra y vuelve a abrir GALSALIX para actualizar todas las listas.","Restauracion terminada");
    // Sends each statement through the same connection and transaction.
    void Exec(string sql){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;c.ExecuteNonQuery();}
   }finally{tx.Dispose();}
  }catch(Exception ex){MessageBox.Show(owner,"No se modifico el inventario si la transaccion fallo. "+ex.Message,"Restaurar inventario",MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
}
