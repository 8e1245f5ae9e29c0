/*
 * Builds a read-only, chronological history of one work order and returns it as a JSON string. It
 * first validates the order id from the request. It then confirms the order exists and reads its
 * current status. Finally it merges rows from several order-related tables into one time-sorted
 * list of events, each with an optional amount in cents.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace MotoTaller.Cliente;
// Línea de tiempo de solo lectura de una orden.
public static class RepairTimeline
{
    public static string Read(string dbPath,JsonElement root)
    {
        var id=root.TryGetProperty("orderId",out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():"";
        // A missing property, a non-string value and a non-GUID text all end here with the same
        // error, because a missing value becomes an empty string.
        if(!Guid.TryParse(id,out _))throw new ArgumentException("Selecciona una orden válida.");
        using var db=new SqliteConnection(
            new SqliteConnectionStringBuilder{DataSource=dbPath,ForeignKeys=true}.ToString());
        db.Open();
        using var c=db.CreateCommand();
        c.CommandText="SELECT status FROM work_orders WHERE id=$id";
        c.Parameters.AddWithValue("$id",id);
        // Runs before the timeline query so that an unknown order is rejected rather than returned
        // as an empty list.
        var status=c.ExecuteScalar()?.ToString()??throw new ArgumentException("Orden inexistente.");
        using var t=db.CreateCommand();
        // Each branch maps one table to the shared shape of time, category, text and amount.
        // Amounts are NULL for events without money, and a part's amount is quantity times unit
        // price, for example 3 × 2500 = 7500 cents. Rows without a timestamp are dropped, and rows
        // with the same time are ordered by category and then by text.
        t.CommandText=@"SELECT at,category,description,amount FROM (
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
        t.Parameters.AddWithValue("$id",id);
        var rows=new List<object>();
        using var r=t.ExecuteReader();
        while(r.Read())rows.Add(new{at=r.GetString(0),category=r.GetString(1),
            description=r.GetString(2),amountCents=r.IsDBNull(3)?(long?)null:r.GetInt64(3)});
        return JsonSerializer.Serialize(new{ok=true,orderId=id,status,rows});
    }
}
