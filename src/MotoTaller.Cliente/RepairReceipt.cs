/*
 * Prints a reception or delivery ticket for one work order on a thermal printer. It reads the
 * order, its cost row and its lifecycle detail through `WorkshopDb.Execute` JSON actions. It then
 * lets the user choose printer and paper width, sizes a `PrintDocument` to that width, and builds
 * the ticket as plain text lines for `ThermalReceiptLayout.Preview`. Any exception along the way,
 * including the validation ones thrown here, ends in a warning message box instead of propagating.
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace MotoTaller.Cliente;

public static class RepairReceipt
{
    public static void Preview(IWin32Window owner, WorkshopDb db, string orderId, bool delivery)
    {
        try
        {
            using var orders = JsonDocument.Parse(db.Execute("{\"action\":\"listOrders\"}"));
            // When no order matches, `FirstOrDefault` returns a default `JsonElement` whose
            // `ValueKind` is `Undefined`, which the next line turns into an error.
            var order = orders.RootElement.GetProperty("data").EnumerateArray().FirstOrDefault(x => x.GetProperty("Id").GetString() == orderId);
            if (order.ValueKind == JsonValueKind.Undefined) throw new ArgumentException("Selecciona una orden válida.");
            using var costs = JsonDocument.Parse(db.Execute("{\"action\":\"listOrderCosts\"}"));
            // A missing cost row is allowed here; it only causes the money block to be left off a
            // delivery ticket.
            var cost = costs.RootElement.GetProperty("data").EnumerateArray().FirstOrDefault(x => x.GetProperty("OrderId").GetString() == orderId);
            using var detailDocument = JsonDocument.Parse(db.Execute(JsonSerializer.Serialize(new { action = "getOrderLifecycle", orderId })));
            var detail = detailDocument.RootElement;
            // Absent or non-string properties read as "", so later checks treat null and missing
            // values alike.
            string Value(string key) => detail.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            // Amounts are stored as integer cents. For example, 123456 / 100m formats with N2 as
            // "$1,234.56", with separators taken from the current culture.
            string Money(string key) => "$" + (cost.GetProperty(key).GetInt64() / 100m).ToString("N2");
            // A delivery ticket needs a recorded `deliveryAt` before any printer dialog is shown.
            if (delivery && string.IsNullOrWhiteSpace(Value("deliveryAt"))) throw new ArgumentException("Confirma primero la entrega en el expediente de la orden. El comprobante de salida requiere nombre del receptor y saldo liquidado.");
            using var options = new ThermalSetupForm();
            // Cancelling the setup dialog returns silently, with no message.
            if (options.ShowDialog(owner) != DialogResult.OK) return;
            using var document = new PrintDocument { DocumentName = delivery ? "Comprobante de entrega" : "Comprobante de recepción" };
            document.PrinterSettings.PrinterName = options.SelectedPrinter;
            if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("Impresora no disponible.");
            int width = options.PaperWidth;
            // `PaperSize` takes hundredths of an inch: an 80 mm roll gives 80/25.4*100 ≈ 314.96,
            // rounded to 315, with a fixed height of 900 (9 inches).
            document.DefaultPageSettings.PaperSize = new PaperSize("Ticket " + width + " mm", (int)Math.Round(width / 25.4 * 100), 900);
            document.DefaultPageSettings.Margins = new Margins(2,2,2,2);
            var lines = new List<string> {
                WorkshopLogo.BusinessName(db),
                delivery ? "COMPROBANTE ENTREGA" : "ORDEN DE RECEPCION",
                "------------------------", "Orden: " + orderId[..8].ToUpperInvariant(), "Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                "Cliente: " + order.GetProperty("Owner").GetString(), "Moto: " + order.GetProperty("Motorcycle").GetString(), "Estado: " + order.GetProperty("Status").GetString(),
                "------------------------", "Trabajo solicitado:", order.GetProperty("Description").GetString() ?? "", "------------------------"
            };
            // Intake details are printed only when the lifecycle lookup reports `found` as true.
            if (detail.TryGetProperty("found", out var hasIntake) && hasIntake.GetBoolean())
            {
                // Underscores in the stored fuel level become spaces on paper.
                var mileage = detail.GetProperty("mileage"); if (mileage.ValueKind == JsonValueKind.Number) lines.Add("Kilometraje: " + mileage.GetInt32() + " km"); var fuel = Value("fuel"); if (fuel != "") lines.Add("Combustible: " + fuel.Replace('_',' '));
                // Each non-empty field adds two lines, the label and then its value, so long text
                // wraps on its own line.
                foreach (var (label, key) in new[]{("Estado al recibir:","conditionNotes"),("Accesorios:","accessories"),("Llaves:","keysReceived"),("Autorizo:","authorizedBy")}) { var value = Value(key); if (value != "") { lines.Add(label); lines.Add(value); } }
                if (delivery) { lines.Add("Recibio: " + Value("deliveredTo")); var notes = Value("deliveryNotes"); if (notes != "") { lines.Add("Observaciones salida:"); lines.Add(notes); } }
                lines.Add("------------------------");
            }
            // The delivery ticket with a cost row lists parts, labor, total, paid and balance, and
            // ends with a customer signature. Every other case gets the workshop's reception
            // signature block.
            if (delivery && cost.ValueKind != JsonValueKind.Undefined) lines.AddRange(new[]{"Refacciones: " + Money("PartsCost"),"Mano de obra: " + Money("Labor"),"TOTAL: " + Money("OrderCost"),"Pagado: " + Money("Paid"),"SALDO: " + Money("Balance"), "------------------------", "Recibi conforme:", "________________________", "Firma del cliente"});
            else lines.AddRange(new[]{"Recibe el taller:","________________________","Firma de recepción"});
            lines.Add("Conserve este comprobante"); lines.Add("");
            ThermalReceiptLayout.Preview(owner, document, lines, width);
        }
        catch (Exception exception) { MessageBox.Show(owner, exception.Message, "No se pudo preparar el comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
