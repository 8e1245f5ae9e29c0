/*
 * Builds the chronological event history of one work order as a JSON string. The order id taken
 * from the request must parse as a GUID. The order's current status is read first, and an unknown
 * order is rejected. A single UNION ALL query then gathers reception, notes, parts, labor,
 * payments, inspection, authorization, status changes and delivery into uniform rows. Those rows
 * are serialized together with the status.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MotoTaller.Cliente;

public static class RepairTimeline
{
    public static string Read(string dbPath, JsonElement root)
    {
        // A missing or non-string `orderId` becomes "", which then fails the GUID check.
        string orderId = root.TryGetProperty("orderId", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        if (!Guid.TryParse(orderId, out _)) throw new ArgumentException("Selecciona una orden válida.");
        // Each call opens its own connection with foreign-key enforcement switched on.
        var builder = new SqliteConnectionStringBuilder { DataSource = dbPath, ForeignKeys = true };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var statusCommand = connection.CreateCommand();
        statusCommand.CommandText = "SELECT status FROM work_orders WHERE id=$id"; statusCommand.Parameters.AddWithValue("$id", orderId);
        // No matching row makes `ExecuteScalar` return null, which is reported as a nonexistent
        // order.
        string status = statusCommand.ExecuteScalar()?.ToString() ?? throw new ArgumentException("Orden inexistente.");
        using var command = connection.CreateCommand();
        // Every branch yields the same four columns, named by the first SELECT's aliases. `amount`
        // is in cents or NULL; parts use quantity times unit price, e.g. 3 × 2500 = 7500. Notes
        // become `NOTA_` plus their kind. Lifecycle events appear only once their timestamp is
        // set, and inspection also needs non-empty condition notes. Rows without a date are
        // dropped, and ties on `at` are broken by category and then description.
        command.CommandText = @"SELECT at,category,description,amount FROM (
            SELECT created_at at,'RECEPCION' category,'Motocicleta recibida; falla: '||description description,NULL amount FROM work_orders WHERE id=$id
            UNION ALL SELECT created_at,'NOTA_'||kind,note,NULL FROM order_notes WHERE work_order_id=$id
            UNION ALL SELECT op.created_at,'REFACCION',p.name||' · cantidad '||op.quantity,op.quantity*op.unit_price_cents FROM order_parts op JOIN parts p ON p.id=op.part_id WHERE op.work_order_id=$id
            UNION ALL SELECT created_at,'MANO_OBRA',description,amount_cents FROM order_labor WHERE work_order_id=$id
            UNION ALL SELECT created_at,'PAGO',method,amount_cents FROM payments WHERE work_order_id=$id
            UNION ALL SELECT intake_at,'INSPECCION','Inspección inicial registrada',NULL FROM order_lifecycle WHERE order_id=$id AND condition_notes<>''
            UNION ALL SELECT authorized_at,'AUTORIZACION','Autorizó: '||authorized_by||' ('||authorization_channel||')',NULL FROM order_lifecycle WHERE order_id=$id AND authorized_at IS NOT NULL
            UNION ALL SELECT changed_at,'ESTADO','Cambio de '||old_status||' a '||new_status,NULL FROM order_status_history WHERE order_id=$id
            UNION ALL SELECT delivery_at,'ENTREGA','Recibió: '||delivered_to,NULL FROM order_lifecycle WHERE order_id=$id AND delivery_at IS NOT NULL
        ) WHERE at IS NOT NULL ORDER BY at,category,description";
        command.Parameters.AddWithValue("$id", orderId);
        var events = new List<object>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) events.Add(new { at = reader.GetString(0), category = reader.GetString(1), description = reader.GetString(2), amountCents = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3) });
        // The result holds `ok`, the requested id, the current status and the event list in query
        // order.
        return JsonSerializer.Serialize(new { ok = true, orderId, orderStatus = status, events });
    }
}
