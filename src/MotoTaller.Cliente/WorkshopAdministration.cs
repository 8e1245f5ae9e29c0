/*
 * Runs administrative actions against the workshop SQLite database from a JSON request and answers
 * with a JSON string. Execute opens a new connection, runs Ensure to create the stock and cash
 * tables, triggers and the link_mode column, then branches on the "action" text. Triggers link
 * each EFECTIVO payment and each EGRESO movement to the cash session that is open at insert time,
 * and they log every order part as a negative CONSUMO stock movement. Invalid input and unknown
 * actions throw ArgumentException with a Spanish message for the user.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace MotoTaller.Cliente;

public static class WorkshopAdministration
{
    private static SqliteConnection Open(string path)
    {
        // Foreign keys are switched on so the REFERENCES clauses are enforced, and commands
        // default to a 15-second timeout.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            DefaultTimeout = 15
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, or checks the schema first, so Ensure can run on each
    /// Execute call.
    /// </summary>
    public static void Ensure(SqliteConnection db)
    {
        using (var cmd = db.CreateCommand())
        {
            // The partial unique index on the constant (1) gives every open session the same key,
            // so a second session with closed_at NULL fails with a constraint error. The link
            // triggers insert nothing when no session is open. Consumption ids are 'consumo:' plus
            // the order part id, which listStockMovements joins back on.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS stock_movements(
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
         END;";
            cmd.ExecuteNonQuery();
            using var cols = db.CreateCommand();
            // Column 1 of table_info is the column name; SQLite has no ADD COLUMN IF NOT EXISTS,
            // so the column is looked up first.
            cols.CommandText = "PRAGMA table_info(cash_sessions)";
            bool hasMode = false;
            using (var coldr = cols.ExecuteReader())
            {
                while (coldr.Read())
                {
                    if (coldr.GetString(1) == "link_mode")
                        hasMode = true;
                }
            }
            if (!hasMode)
            {
                using var mode = db.CreateCommand();
                // Sessions that already exist get link_mode 0, which makes cashSummary total them
                // by timestamp rather than by link rows.
                mode.CommandText = "ALTER TABLE cash_sessions ADD COLUMN link_mode INTEGER NOT NULL DEFAULT 0";
                mode.ExecuteNonQuery();
            }
        }
    }

    private static string Text(JsonElement root, string key, int max = 250)
    {
        // A missing or non-string property becomes an empty string, and the length limit applies
        // after trimming.
        var v = root.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() : "";
        if (v.Length > max) throw new ArgumentException("Campo demasiado largo: " + key);
        return v;
    }

    private static long Amount(JsonElement x, string key)
    {
        // Accepts only whole-number cents from 0 to 1,000,000,000; zero passes here and callers
        // reject it where it is not allowed.
        if (!x.TryGetProperty(key, out var p) || !p.TryGetInt64(out var n) || n < 0 || n > 1000000000L)
            throw new ArgumentException("Importe inválido: " + key);
        return n;
    }

    public static string Execute(string path, JsonElement root)
    {
        string action = Text(root, "action", 60);
        using var conn = Open(path);
        Ensure(conn);
        using var cmd = conn.CreateCommand();
        // Round-trip ISO 8601 UTC strings sort as text in time order, which the created_at >= $at
        // comparisons in cashSummary use.
        string now = DateTimeOffset.UtcNow.ToString("O");
        if (action == "adjustStock")
        {
            string? part = Text(root, "partId", 80);
            int delta = root.GetProperty("delta").GetInt32();
            string reason = Text(root, "reason", 30), notes = Text(root, "notes", 500);
            // The part id must parse as a GUID, delta must be non-zero and at most 100000 either
            // way, and reason must be ENTRADA, AJUSTE or DEVOLUCION; CONSUMO rows come only from
            // the trigger.
            if (!Guid.TryParse(part, out _) || delta == 0 || Math.Abs(delta) > 100000 ||
                !new[] { "ENTRADA", "AJUSTE", "DEVOLUCION" }.Contains(reason))
                throw new ArgumentException("Movimiento de inventario inválido.");
            using var tx = conn.BeginTransaction();
            cmd.Transaction = tx;
            // The guarded UPDATE checks and changes stock in one statement: with stock 3 and delta
            // −5 the sum is −2, no row changes, and the throw leaves the transaction uncommitted
            // when it is disposed.
            cmd.CommandText = "UPDATE parts SET stock=stock+$delta WHERE id=$id AND stock+$delta>=0";
            cmd.Parameters.AddWithValue("$delta", delta);
            cmd.Parameters.AddWithValue("$id", part);
            if (cmd.ExecuteNonQuery() != 1) throw new ArgumentException("Refacción inexistente o existencias insuficientes.");
            // $id and $delta stay bound from the UPDATE. The values follow the column order id,
            // part_id, quantity_delta, reason, notes, created_at.
            cmd.CommandText = "INSERT INTO stock_movements VALUES($event,$id,$delta,$reason,$notes,$date)";
            cmd.Parameters.AddWithValue("$event", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$reason", reason);
            cmd.Parameters.AddWithValue("$notes", notes);
            cmd.Parameters.AddWithValue("$date", now);
            cmd.ExecuteNonQuery(); tx.Commit();
            return JsonSerializer.Serialize(new { ok = true, adjusted = true });
        }
        if (action == "listStockMovements")
        {
            // Rows whose id is 'consumo:' plus an order part id pick up the order, motorcycle and
            // customer; manual movements get NULLs there. Only the newest 500 are returned.
            cmd.CommandText = @"SELECT s.id,p.name,s.quantity_delta,s.reason,s.notes,s.created_at, cst.name, m.brand, m.model, m.plate, o.id FROM stock_movements s JOIN parts p ON p.id=s.part_id
                                LEFT JOIN order_parts op ON s.id = 'consumo:' || op.id
                                LEFT JOIN work_orders o ON o.id=op.work_order_id
                                LEFT JOIN motorcycles m ON m.id=o.motorcycle_id
                                LEFT JOIN customers cst ON cst.id=m.customer_id
                                ORDER BY s.created_at DESC LIMIT 500";
            var rows = new List<object>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add(new
            {
                id = r.GetString(0),
                part = r.GetString(1),
                quantity = r.GetInt32(2),
                reason = r.GetString(3),
                notes = r.GetString(4),
                createdAt = r.GetString(5),
                client = r.IsDBNull(6) ? "" : r.GetString(6),
                moto = r.IsDBNull(7) ? "" : r.GetString(7) + " " + r.GetString(8) +
                       (r.IsDBNull(9) || r.GetString(9) == "" ? "" : " · " + r.GetString(9)),
                orderId = r.IsDBNull(10) ? "" : r.GetString(10)
            });
            return JsonSerializer.Serialize(new { ok = true, movements = rows });
        }
        if (action == "openCash")
        {
            long amount = Amount(root, "openingCents");
            // New sessions get link_mode 1, so their summary counts only the payments and expenses
            // linked by the triggers.
            cmd.CommandText = "INSERT INTO cash_sessions(id,opened_at,opening_cents,notes,link_mode) VALUES($id,$at,$amount,'',1)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$at", now);
            cmd.Parameters.AddWithValue("$amount", amount);
            // Error code 19 is SQLite's constraint failure, raised here by the one_open_cash index
            // when a session is already open.
            try { cmd.ExecuteNonQuery(); }
            catch (SqliteException e) when (e.SqliteErrorCode == 19)
            { throw new ArgumentException("Ya existe una caja abierta."); }
            return JsonSerializer.Serialize(new { ok = true, opened = true });
        }
        if (action == "cashExpense")
        {
            long amount = Amount(root, "amountCents");
            string description = Text(root, "description", 300);
            // The description needs at least 3 characters after trimming, and the amount must be
            // above zero.
            if (amount == 0 || description.Length < 3)
                throw new ArgumentException("Indica un concepto y un importe mayor que cero.");
            using var tx = conn.BeginTransaction();
            cmd.Transaction = tx;
            // The open session is counted inside the same transaction as the insert, so the
            // link_cash_expense trigger finds exactly that session.
            cmd.CommandText = "SELECT COUNT(*) FROM cash_sessions WHERE closed_at IS NULL";
            if (Convert.ToInt64(cmd.ExecuteScalar()) != 1)
                throw new ArgumentException("Abre la caja antes de registrar egresos.");
            cmd.CommandText = "INSERT INTO cash_movements VALUES($id,'EGRESO',$amount,$desc,$at)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$amount", amount);
            cmd.Parameters.AddWithValue("$desc", description);
            cmd.Parameters.AddWithValue("$at", now);
            cmd.ExecuteNonQuery();
            tx.Commit();
            return JsonSerializer.Serialize(new { ok = true, recorded = true });
        }
        if (action == "closeCash")
        {
            long actual = Amount(root, "actualCents");
            string notes = Text(root, "notes", 500);
            // Closes whichever session is open and stores the counted cash; when none is open no
            // row changes and the action fails.
            cmd.CommandText = @"UPDATE cash_sessions SET closed_at=$at,closing_cents=$actual,notes=$notes WHERE closed_at IS NULL";
            cmd.Parameters.AddWithValue("$at", now);
            cmd.Parameters.AddWithValue("$actual", actual);
            cmd.Parameters.AddWithValue("$notes", notes);
            if (cmd.ExecuteNonQuery() != 1) throw new ArgumentException("No hay una caja abierta.");
            return JsonSerializer.Serialize(new { ok = true, closed = true });
        }
        if (action == "cashSummary")
        {
            // When no session is open, session and openedAt come back null and the totals stay 0.
            cmd.CommandText = "SELECT id,opened_at,opening_cents,link_mode FROM cash_sessions WHERE closed_at IS NULL LIMIT 1";
            string? session = null, at = null;
            long opening = 0;
            bool strictLink = false;
            using (var r = cmd.ExecuteReader())
                if (r.Read())
                {
                    session = r.GetString(0); at = r.GetString(1); opening = r.GetInt64(2); strictLink = r.GetInt32(3) == 1;
                }
            long income = 0, expense = 0;
            if (at != null)
            {
                cmd.Parameters.AddWithValue("$at", at);
                cmd.Parameters.AddWithValue("$session", session!);
                // Strict sessions sum only the payments linked to them; link_mode 0 sessions sum
                // every cash payment since opened_at.
                cmd.CommandText = strictLink
                    ? @"SELECT COALESCE(SUM(p.amount_cents),0) FROM payments p JOIN cash_payment_links l ON l.payment_id=p.id WHERE l.session_id=$session AND p.method='EFECTIVO'"
                    : @"SELECT COALESCE(SUM(amount_cents),0) FROM payments WHERE created_at>=$at AND method='EFECTIVO'";
                income = Convert.ToInt64(cmd.ExecuteScalar());
                cmd.CommandText = strictLink
                    ? @"SELECT COALESCE(SUM(m.amount_cents),0) FROM cash_movements m JOIN cash_expense_links l ON l.movement_id=m.id WHERE l.session_id=$session AND m.kind='EGRESO'"
                    : @"SELECT COALESCE(SUM(amount_cents),0) FROM cash_movements WHERE created_at>=$at AND kind='EGRESO'";
                expense = Convert.ToInt64(cmd.ExecuteScalar());
            }
            // Expected cash is opening plus income minus expense: 50000 + 120000 − 30000 = 140000.
            return JsonSerializer.Serialize(new { ok = true, session, openedAt = at, opening, income, expense, expected = opening + income - expense });
        }
        if (action == "saveWorkshopProfile")
        {
            string name = Text(root, "name", 160), phone = Text(root, "phone", 100),
                   address = Text(root, "address", 350), owner = Text(root, "owner", 160),
                   email = Text(root, "email", 160);
            if (name.Length < 2) throw new ArgumentException("Escribe el nombre comercial del taller.");
            using var tx = conn.BeginTransaction();
            cmd.Transaction = tx;
            // The five profile keys are upserted in one transaction, so either all of them are
            // saved or none are.
            foreach (var (key, val) in new[]
            {
                ("workshopName", name), ("workshopPhone", phone), ("workshopAddress", address),
                ("workshopOwner", owner), ("workshopEmail", email)
            })
            {
                // Clearing stops each pass from adding a second $key and $val to the reused
                // command.
                cmd.Parameters.Clear();
                cmd.CommandText = "INSERT INTO settings(key,value) VALUES($key,$val) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$val", val);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return JsonSerializer.Serialize(new { ok = true, saved = true });
        }
        if (action == "workshopReport")
        {
            // One row of scalar subqueries: order counts by status, all payments ever received,
            // parts with 2 or fewer in stock, the sum of quantity × unit price over all order
            // parts, and total labour.
            cmd.CommandText = @"SELECT
             (SELECT COUNT(*) FROM work_orders),
             (SELECT COUNT(*) FROM work_orders WHERE status IN ('RECIBIDA','DIAGNOSTICO','EN_REPARACION')),
             (SELECT COUNT(*) FROM work_orders WHERE status='LISTA'),
             (SELECT COUNT(*) FROM work_orders WHERE status='ENTREGADA'),
             (SELECT COALESCE(SUM(amount_cents),0) FROM payments),
             (SELECT COUNT(*) FROM parts WHERE stock<=2),
             (SELECT COALESCE(SUM(quantity*unit_price_cents),0) FROM order_parts),
             (SELECT COALESCE(SUM(amount_cents),0) FROM order_labor)";
            using var r = cmd.ExecuteReader(); r.Read();
            return JsonSerializer.Serialize(new
            {
                ok = true,
                report = new
                {
                    totalOrders = r.GetInt64(0),
                    activeOrders = r.GetInt64(1),
                    readyOrders = r.GetInt64(2),
                    deliveredOrders = r.GetInt64(3),
                    collectedCents = r.GetInt64(4),
                    lowStockParts = r.GetInt64(5),
                    inventoryCents = r.GetInt64(6),
                    laborCents = r.GetInt64(7)
                }
            });
        }
        // Any other action, including an empty one, ends here.
        throw new ArgumentException("Acción administrativa no reconocida.");
    }
}
