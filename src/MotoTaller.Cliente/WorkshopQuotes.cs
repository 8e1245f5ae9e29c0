/*
 * Stores and reads workshop quotations in a SQLite file through one JSON-driven entry point.
 * Execute opens a new connection on each call, makes sure the tables exist, then acts on the
 * action field. listQuotes returns up to 300 headers, newest first. getQuote returns one header
 * with its items. createQuote validates the input, computes the total in cents, and writes the
 * header and its items in one transaction.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace MotoTaller.Cliente;

public static class WorkshopQuotes
{
    /// <summary>
    /// IF NOT EXISTS makes this safe to repeat, so Execute runs it on every call. The index serves
    /// the per-quote item lookup that getQuote does.
    /// </summary>
    public static void Ensure(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS quotations(id TEXT PRIMARY KEY,folio TEXT NOT NULL UNIQUE,customer_name TEXT NOT NULL,phone TEXT NOT NULL, " +
        "motorcycle TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '',total_cents INTEGER NOT NULL,created_at TEXT NOT NULL);\n        CREATE TABLE IF NOT EXISTS quotation_items(id TEXT PRIMARY KEY,quote_id TEXT NOT NULL REFERENCES quotations(id),description TEXT NOT NULL," +
        "quantity INTEGER NOT NULL,unit_price_cents INTEGER NOT NULL);\n        CREATE INDEX IF NOT EXISTS idx_quotation_items_quote ON quotation_items(quote_id);";
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing property or a non-string value yields an empty string instead of an error. The
    /// length limit applies after trimming, so surrounding spaces do not count against it.
    /// </summary>
    private static string Get(JsonElement root, string name, int max)
    {
        var v = root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString()?.Trim() ?? "" : "";
        if (v.Length > max) throw new ArgumentException("Texto demasiado largo: " + name);
        return v;
    }

    public static string Execute(string path, JsonElement root)
    {
        // ForeignKeys = true makes SQLite enforce the quote_id reference, so an item row can only
        // be inserted after its quotation row exists.
        var b = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, DefaultTimeout = 20 };
        using var db = new SqliteConnection(b.ToString()); db.Open(); Ensure(db);
        var action = Get(root, "action", 50);
        if (action == "listQuotes")
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id,folio,customer_name,phone,motorcycle,notes,total_cents,created_at FROM quotations ORDER BY created_at DESC LIMIT 300";
            using var r = cmd.ExecuteReader();
            var list = new List<object>();
            while (r.Read()) list.Add(new { id = r.GetString(0), folio = r.GetString(1), customerName = r.GetString(2), phone = r.GetString(3), motorcycle = r.GetString(4), notes = r.GetString(5), totalCents = r.GetInt64(6), createdAt = r.GetString(7) });
            return JsonSerializer.Serialize(new { ok = true, quotations = list });
        }
        if (action == "getQuote")
        {
            var quoteId = Get(root, "id", 40);
            using var cmd = db.CreateCommand();
            // With the inner join, a quote that has no items is reported as not found. The header
            // columns repeat on every row, so the loop just overwrites them and collects one item
            // per row in insertion order.
            cmd.CommandText = "SELECT q.folio,q.customer_name,q.phone,q.motorcycle,q.notes,q.total_cents,q.created_at,i.description,i.quantity,i.unit_price_cents FROM quotations q JOIN quotation_items i ON i.quote_id=q.id WHERE q.id=$id ORDER BY i.rowid";
            cmd.Parameters.AddWithValue("$id", quoteId);
            using var r = cmd.ExecuteReader();
            string quoteFolio="",customerName="",customerPhone="",motorcycle="",quoteNotes="",date="";long quoteTotal=0;var quoteItems=new List<object>();
            while (r.Read()) { quoteFolio=r.GetString(0);customerName=r.GetString(1);customerPhone=r.GetString(2);motorcycle=r.GetString(3);quoteNotes=r.GetString(4);quoteTotal=r.GetInt64(5);date=r.GetString(6);quoteItems.Add(new{description=r.GetString(7),quantity=r.GetInt32(8),unitPriceCents=r.GetInt64(9)}); }
            if(quoteItems.Count==0) throw new ArgumentException("Cotización no encontrada.");
            return JsonSerializer.Serialize(new{ok=true,quotation=new{id=quoteId,folio=quoteFolio,customerName,phone=customerPhone,motorcycle,notes=quoteNotes,totalCents=quoteTotal,createdAt=date,items=quoteItems}});
        }
        if (action != "createQuote") throw new ArgumentException("Acción de cotizaciones no reconocida.");
        var name = Get(root, "customer", 150); var phone = Get(root, "phone", 30); var moto = Get(root, "motorcycle", 170); var notes = Get(root, "notes", 1000);
        // Only the digits are kept and stored, so "(55) 1234-5678" becomes "5512345678", which is
        // ten digits and passes the 10 to 15 range.
        var phoneDigits = new string(phone.Where(char.IsDigit).ToArray());
        if (name.Length < 2 || phoneDigits.Length < 10 || phoneDigits.Length > 15) throw new ArgumentException("Indica nombre y teléfono válido del cliente.");
        // If the items property is missing, GetProperty throws before this check runs. The array
        // must hold 1 to 100 entries.
        var itemsElement = root.GetProperty("items"); if (itemsElement.ValueKind != JsonValueKind.Array || itemsElement.GetArrayLength() == 0 || itemsElement.GetArrayLength() > 100) throw new ArgumentException("Agrega conceptos a la cotización.");
        var items=new List<(string Description,int Quantity,long UnitCents)>(); long total=0;
        foreach(var item in itemsElement.EnumerateArray())
        {
            // Quantity and price must be JSON numbers that fit an int and a long, or GetInt32 and
            // GetInt64 throw. Two items, 2 × 15000 and 1 × 50000, give a total of 80000 cents.
            var description=Get(item,"description",250);var quantity=item.GetProperty("quantity").GetInt32();var unitCents=item.GetProperty("unitPriceCents").GetInt64();
            if(description.Length<2||quantity<1||quantity>10000||unitCents<0||unitCents>1_000_000_000) throw new ArgumentException("Revisa conceptos, cantidades y precios.");
            // quantity*unitCents is at most 10000 × 1e9 = 1e13 per line, so the product fits in a long; only the
            // running sum is checked, and it throws on overflow.
            total=checked(total+(quantity*unitCents)); items.Add((description,quantity,unitCents));
        }
        // If any insert throws, the transaction is disposed without Commit, so no part of this
        // quote is kept.
        using var tx = db.BeginTransaction(); using var c = db.CreateCommand(); c.Transaction = tx;
        // The folio joins the UTC time to the second with the first four GUID characters in upper
        // case. If two folios collide, the UNIQUE constraint makes the insert fail.
        var id = Guid.NewGuid().ToString(); var folio = "COT-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + id[..4].ToUpperInvariant();
        c.CommandText = "INSERT INTO quotations VALUES($id,$folio,$name,$phone,$moto,$notes,$total,$date)";
        c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$folio", folio); c.Parameters.AddWithValue("$name", name); c.Parameters.AddWithValue("$phone", phoneDigits); c.Parameters.AddWithValue("$moto", moto); c.Parameters.AddWithValue("$notes", notes); c.Parameters.AddWithValue("$total", total); c.Parameters.AddWithValue("$date", DateTimeOffset.UtcNow.ToString("O")); c.ExecuteNonQuery();
        // Parameters are cleared because the same command is reused for every item. Each item gets
        // its own GUID and points to the header id.
        foreach(var item in items){c.Parameters.Clear();c.CommandText="INSERT INTO quotation_items VALUES($id,$quote,$description,$qty,$unit)";c.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());c.Parameters.AddWithValue("$quote",id);c.Parameters.AddWithValue("$description",item.Description);c.Parameters.AddWithValue("$qty",item.Quantity);c.Parameters.AddWithValue("$unit",item.UnitCents);c.ExecuteNonQuery();}
        tx.Commit(); return JsonSerializer.Serialize(new { ok = true, created = true, id, folio, totalCents = total });
    }
}
