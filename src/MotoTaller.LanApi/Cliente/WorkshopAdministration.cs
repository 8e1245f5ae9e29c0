/*
 * Runs administrative actions for a motorcycle workshop against a SQLite file, chosen by the
 * "action" string of a JSON request. The actions cover stock adjustments and their history,
 * cash-register sessions with expenses and a running summary, a workshop profile stored in
 * settings, and a one-row report. Execute opens a new connection on each call and runs Ensure,
 * which creates the stock and cash tables, indexes, triggers and the link_mode column if they are
 * missing. Each branch checks its input through Text and Amount, which throw ArgumentException,
 * and returns serialized JSON with ok set to true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace MotoTaller.Cliente;

public static class WorkshopAdministration
{
    static SqliteConnection Open(string path)
    {
        // Turning ForeignKeys on makes the REFERENCES clauses in Ensure enforced, and
        // DefaultTimeout sets the default command timeout to 15 seconds.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, DefaultTimeout = 15 }.ToString());
        c.Open(); return c;
    }

    public static void Ensure(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        // one_open_cash indexes the constant 1 over open rows only, so every open session has the
        // same key and at most one can exist. The link triggers copy the id of that open session,
        // and when none is open their SELECT returns no rows and nothing is linked. The
        // consumption trigger negates the quantity (3 becomes -3), and its id 'consumo:' plus the
        // order_parts id means INSERT OR IGNORE skips a repeat.
        cmd.CommandText = """
         CREATE TABLE IF NOT EXISTS stock_movements(
         id TEXT PRIMARY KEY,part_id TEXT NOT NULL REFERENCES parts(id),quantity_delta INTEGER NOT NULL,
         reason TEXT NOT NULL,notes TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL);
         CREATE TABLE IF NOT EXISTS cash_movements(
         id TEXT PRIMARY KEY,kind TEXT NOT NULL,amount_cents INTEGER NOT NULL,
         description TEXT NOT NULL,created_at TEXT NOT NULL);
         CREATE TABLE IF NOT EXISTS cash_sessions(
         id TEXT PRIMARY KEY,opened_at TEXT NOT NULL,opening_cents INTEGER NOT NULL,
         closed_at TEXT NULL,closing_cents INTEGER NULL,notes TEXT NOT NULL DEFAULT '');
         CREATE UNIQUE INDEX IF NOT EXISTS one_open_cash ON cash_sessions((1)) WHERE closed_at IS NULL;
         CREATE TABLE IF NOT EXISTS cash_payment_links(payment_id TEXT PRIMARY KEY REFERENCES payments(id),session_id TEXT NOT NULL REFERENCES cash_sessions(id));
         CREATE TABLE IF NOT EXISTS cash_expense_links(movement_id TEXT PRIMARY KEY REFERENCES cash_movements(id),session_id TEXT NOT NULL REFERENCES cash_sessions(id));
         CREATE TRIGGER IF NOT EXISTS link_cash_payment AFTER INSERT ON payments
         WHEN NEW.method='EFECTIVO'
         BEGIN INSERT INTO cash_payment_links(payment_id,session_id)
           SELECT NEW.id,id FROM cash_sessions WHERE closed_at IS NULL; END;
         CREATE TRIGGER IF NOT EXISTS link_cash_expense AFTER INSERT ON cash_movements
         WHEN NEW.kind='EGRESO'
         BEGIN INSERT INTO cash_expense_links(movement_id,session_id)
           SELECT NEW.id,id FROM cash_sessions WHERE closed_at IS NULL; END;
         CREATE UNIQUE INDEX IF NOT EXISTS ux_stock_consumption ON stock_movements(id);
         CREATE TRIGGER IF NOT EXISTS log_part_consumption AFTER INSERT ON order_parts
         BEGIN
             INSERT OR IGNORE INTO stock_movements(id,part_id,quantity_delta,reason,notes,created_at)
             VALUES('consumo:'||NEW.id,NEW.part_id,-NEW.quantity,'CONSUMO',
                    'Orden '||NEW.work_order_id,NEW.created_at);
         END;
""";
        cmd.ExecuteNonQuery();
        using var cols = db.CreateCommand();
        cols.CommandText = "PRAGMA table_info(cash_sessions)";
        bool has = false;
        using (var rd = cols.ExecuteReader()) while (rd.Read()) if (rd.GetString(1) == "link_mode") has = true;
        // Sessions that existed before this column was added get link_mode 0, so cashSummary
        // totals them by date. Sessions created by openCash store 1.
        if (!has)
        {
            using var alter = db.CreateCommand();
            alter.CommandText = "ALTER TABLE cash_sessions ADD COLUMN link_mode INTEGER NOT NULL DEFAULT 0";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A missing or non-string value becomes an empty string. The value is trimmed before its
    /// length is checked, so padding does not count toward max.
    /// </summary>
    static string Text(JsonElement root, string key, int max = 250)
    { var s = root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : ""; if (s.Length > max) throw new ArgumentException("Campo demasiado largo: " + key); return s; }
    /// <summary>
    /// The value must be a JSON integer from 0 to 1,000,000,000 inclusive; 12.5 fails TryGetInt64.
    /// Zero passes here, and cashExpense rejects it separately.
    /// </summary>
    static long Amount(JsonElement x, string key)
    { if (!x.TryGetProperty(key, out var v) || !v.TryGetInt64(out var a) || a < 0 || a > 1_000_000_000) throw new ArgumentException("Importe inválido: " + key); return a; }

    public static string Execute(string path, JsonElement root)
    {
        var action = Text(root, "action", 60);
        // Running Ensure on every call is harmless: the IF NOT EXISTS clauses and the column check
        // make it a no-op once the schema is in place.
        using var db = Open(path); Ensure(db); using var cmd = db.CreateCommand();
        // The timestamp is round-trip ISO 8601 text in UTC. Newest-first ordering and the
        // date-based cash sums compare these strings directly.
        var date = DateTimeOffset.UtcNow.ToString("O");

        if (action == "adjustStock")
        {
            // GetProperty and GetInt32 throw their own exceptions, not ArgumentException, when
            // delta is missing or not an int.
            var partId = Text(root, "partId", 80); var delta = root.GetProperty("delta").GetInt32();
            var reason = Text(root, "reason", 30); var notes = Text(root, "notes", 500);
            // CONSUMO is not an accepted reason, so consumption rows come only from the
            // order_parts trigger.
            if (!Guid.TryParse(partId, out _) || delta == 0 || Math.Abs(delta) > 100000 || !new[] { "ENTRADA", "AJUSTE", "DEVOLUCION" }.Contains(reason)) throw new ArgumentException("Movimiento de inventario inválido.");
            using var tx = db.BeginTransaction(); cmd.Transaction = tx;
            // The guard refuses to take stock below zero. With stock 2 and delta -5 no row
            // changes, and the throw then leaves the transaction uncommitted, so disposing it
            // rolls back. An unknown id also yields 0 rows.
            cmd.CommandText = "UPDATE parts SET stock=stock+$delta WHERE id=$id AND stock+$delta>=0";
            cmd.Parameters.AddWithValue("$delta", delta); cmd.Parameters.AddWithValue("$id", partId);
            if (cmd.ExecuteNonQuery() != 1) throw new ArgumentException("Refacción inexistente o existencias insuficientes.");
            // This positional insert depends on the column order id, part_id, quantity_delta,
            // reason, notes, created_at. It reuses the $id and $delta parameters bound for the
            // update.
            cmd.CommandText = "INSERT INTO stock_movements VALUES($event,$id,$delta,$reason,$notes,$date)";
            cmd.Parameters.AddWithValue("$event", Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$reason", reason); cmd.Parameters.AddWithValue("$notes", notes); cmd.Parameters.AddWithValue("$date", date);
            cmd.ExecuteNonQuery(); tx.Commit();
            return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "listStockMovements")
        {
            // Only consumption rows match the join on 'consumo:' plus the order_parts id, which
            // brings in the order, motorcycle and customer. Manual movements get NULLs there. The
            // result is capped at the 500 newest rows.
            cmd.CommandText = "SELECT s.id,p.name,s.quantity_delta,s.reason,s.notes,s.created_at, cst.name, m.brand, m.model, m.plate, o.id FROM stock_movements s JOIN parts p ON p.id=s.part_id LEFT JOIN order_parts op ON s.id = 'consumo:' || op.id LEFT JOIN work_orders o ON o.id=op.work_order_id LEFT JOIN motorcycles m ON m.id=o.motorcycle_id LEFT JOIN customers cst ON cst.id=m.customer_id ORDER BY s.created_at DESC LIMIT 500";
            var rows = new List<object>();
            // The moto value is brand and model, with " · " and the plate added only when the
            // plate is non-empty. NULL customer, motorcycle or order becomes an empty string.
            using var rd = cmd.ExecuteReader(); while (rd.Read()) rows.Add(new { id = rd.GetString(0), part = rd.GetString(1), delta = rd.GetInt32(2), reason = rd.GetString(3), notes = rd.GetString(4), date = rd.GetString(5), customer = rd.IsDBNull(6)?"":rd.GetString(6), moto = rd.IsDBNull(7)?"":rd.GetString(7)+" "+rd.GetString(8)+(rd.IsDBNull(9) || rd.GetString(9)==""?"":" · "+rd.GetString(9)), order = rd.IsDBNull(10)?"":rd.GetString(10) });
            return JsonSerializer.Serialize(new { ok = true, rows });
        }
        if (action == "openCash")
        {
            var opening = Amount(root, "openingCents");
            // link_mode 1 makes cashSummary total this session through the link tables the
            // triggers fill.
            cmd.CommandText = "INSERT INTO cash_sessions(id,opened_at,opening_cents,notes,link_mode) VALUES($id,$at,$amount,'',1)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$at", date); cmd.Parameters.AddWithValue("$amount", opening);
            // Error code 19 is a SQLite constraint failure. Since the id is a new GUID, the
            // expected cause is the one_open_cash index.
            try { cmd.ExecuteNonQuery(); } catch (SqliteException e) when (e.SqliteErrorCode == 19) { throw new ArgumentException("Ya existe una caja abierta."); }
            return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "cashExpense")
        {
            var amount = Amount(root, "amountCents"); var desc = Text(root, "description", 300);
            // Zero is rejected, and the description must be at least 3 characters after trimming.
            if (amount == 0 || desc.Length < 3) throw new ArgumentException("Indica un concepto y un importe mayor que cero.");
            using var tx = db.BeginTransaction(); cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(*) FROM cash_sessions WHERE closed_at IS NULL";
            // The open-session check runs inside the transaction, before the insert whose trigger
            // links the expense to that session.
            if (Convert.ToInt64(cmd.ExecuteScalar()) != 1) throw new ArgumentException("Abre la caja antes de registrar egresos.");
            cmd.CommandText = "INSERT INTO cash_movements VALUES($id,'EGRESO',$amount,$desc,$at)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$amount", amount); cmd.Parameters.AddWithValue("$desc", desc); cmd.Parameters.AddWithValue("$at", date);
            cmd.ExecuteNonQuery(); tx.Commit();
            return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "closeCash")
        {
            var actual = Amount(root, "actualCents"); var notes = Text(root, "notes", 500);
            // At most one row can match because of the unique index. The counted amount is stored
            // as given and not compared with the expected total.
            cmd.CommandText = "UPDATE cash_sessions SET closed_at=$at,closing_cents=$actual,notes=$notes WHERE closed_at IS NULL";
            cmd.Parameters.AddWithValue("$at", date); cmd.Parameters.AddWithValue("$actual", actual); cmd.Parameters.AddWithValue("$notes", notes);
            if (cmd.ExecuteNonQuery() != 1) throw new ArgumentException("No hay una caja abierta.");
            return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "cashSummary")
        {
            cmd.CommandText = "SELECT id,opened_at,opening_cents,link_mode FROM cash_sessions WHERE closed_at IS NULL LIMIT 1";
            string? sessionId = null; string? openedAt = null; long opening = 0; bool linkMode = false;
            // With no open session every value stays null or zero, and the reply shows all zero
            // totals.
            using (var rd = cmd.ExecuteReader()) if (rd.Read()) { sessionId = rd.GetString(0); openedAt = rd.GetString(1); opening = rd.GetInt64(2); linkMode = rd.GetInt32(3) == 1; }
            long cash = 0, expense = 0;
            if (openedAt is not null)
            {
                cmd.Parameters.AddWithValue("$at", openedAt);
                cmd.Parameters.AddWithValue("$session", sessionId);
                // Sessions with link_mode 0 count every cash payment whose created_at string sorts
                // at or after opened_at.
                cmd.CommandText = linkMode
                    ? "SELECT COALESCE(SUM(p.amount_cents),0) FROM payments p JOIN cash_payment_links l ON l.payment_id=p.id WHERE l.session_id=$session AND p.method='EFECTIVO'"
                    : "SELECT COALESCE(SUM(amount_cents),0) FROM payments WHERE created_at>=$at AND method='EFECTIVO'";
                cash = Convert.ToInt64(cmd.ExecuteScalar());
                cmd.CommandText = linkMode
                    ? "SELECT COALESCE(SUM(m.amount_cents),0) FROM cash_movements m JOIN cash_expense_links l ON l.movement_id=m.id WHERE l.session_id=$session AND m.kind='EGRESO'"
                    : "SELECT COALESCE(SUM(amount_cents),0) FROM cash_movements WHERE created_at>=$at AND kind='EGRESO'";
                expense = Convert.ToInt64(cmd.ExecuteScalar());
            }
            // Example: opening 10000, cash 25000 and expense 4000 give an expected 31000 cents.
            return JsonSerializer.Serialize(new { ok = true, sessionId, openedAt, opening, cash, expense, expected = opening + cash - expense });
        }
        if (action == "saveWorkshopProfile")
        {
            var name = Text(root, "name", 160); var phone = Text(root, "phone", 100); var address = Text(root, "address", 350); var owner = Text(root, "owner", 160); var email = Text(root, "email", 160);
            if (name.Length < 2) throw new ArgumentException("Escribe el nombre comercial del taller.");
            using var tx = db.BeginTransaction(); cmd.Transaction = tx;
            foreach (var item in new[] { ("workshopName", name), ("workshopPhone", phone), ("workshopAddress", address), ("workshopOwner", owner), ("workshopEmail", email) })
            {
                // The parameters are cleared on each pass because the same names are added again.
                // The upsert replaces a key's value if the key already exists.
                cmd.Parameters.Clear(); cmd.CommandText = "INSERT INTO settings(key,value) VALUES($key,$val) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                cmd.Parameters.AddWithValue("$key", item.Item1); cmd.Parameters.AddWithValue("$val", item.Item2); cmd.ExecuteNonQuery();
            }
            tx.Commit(); return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "workshopReport")
        {
            // Every subquery returns one value, so the result is a single row. Low stock means 2
            // units or fewer, and parts revenue is quantity times unit price summed over order
            // lines.
            cmd.CommandText = """
            SELECT
             (SELECT COUNT(*) FROM work_orders),
             (SELECT COUNT(*) FROM work_orders WHERE status IN ('RECIBIDA','DIAGNOSTICO','EN_REPARACION')),
             (SELECT COUNT(*) FROM work_orders WHERE status='LISTA'),
             (SELECT COUNT(*) FROM work_orders WHERE status='ENTREGADA'),
             (SELECT COALESCE(SUM(amount_cents),0) FROM payments),
             (SELECT COUNT(*) FROM parts WHERE stock<=2),
             (SELECT COALESCE(SUM(quantity*unit_price_cents),0) FROM order_parts),
             (SELECT COALESCE(SUM(amount_cents),0) FROM order_labor)
            """;
            // An aggregate-only SELECT always returns a row, so Read is not checked.
            using var rd = cmd.ExecuteReader(); rd.Read();
            return JsonSerializer.Serialize(new { ok = true, report = new { orders = rd.GetInt64(0), open = rd.GetInt64(1), ready = rd.GetInt64(2), delivered = rd.GetInt64(3), collected = rd.GetInt64(4), lowStock = rd.GetInt64(5), partsRevenue = rd.GetInt64(6), laborRevenue = rd.GetInt64(7) } });
        }
        throw new ArgumentException("Acción administrativa no reconocida.");
    }
}
