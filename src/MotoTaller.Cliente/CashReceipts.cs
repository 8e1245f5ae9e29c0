/*
 * Builds plain-text thermal receipts for a registered payment and for a closed cash session, then
 * hands them to ThermalReceiptLayout.Preview. Each public method reads JSON from
 * WorkshopDb.Execute and finds its record by id. It then calls Prepare to pick a printer and roll
 * width and builds the receipt lines. Cancelling the printer dialog ends quietly. Any exception,
 * including a missing JSON property, is shown to the user as a warning box.
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace MotoTaller.Cliente;

public static class CashReceipts
{
    /// <summary>
    /// Returns null when the setup dialog is cancelled and throws when the chosen printer is not
    /// valid. The caller must dispose the returned document.
    /// </summary>
    private static PrintDocument? Prepare(IWin32Window owner, string title, out int rollMm)
    {
        // The out value must be set before the early return, so 80 is the default until a
        // confirmed setup replaces it.
        rollMm = 80;
        using var setup = new ThermalSetupForm();
        if (setup.ShowDialog(owner) != DialogResult.OK) return null;
        var document = new PrintDocument { DocumentName = title };
        document.PrinterSettings.PrinterName = setup.SelectedPrinter;
        if (!document.PrinterSettings.IsValid)
        {
            // The document is disposed here because it never reaches the caller's using.
            document.Dispose();
            throw new ArgumentException("La impresora configurada no está disponible.");
        }
        rollMm = setup.PaperWidth;
        return document;
    }

    /// <summary>
    /// Converts whole cents to a decimal before formatting, so 12345 prints as "$123.45". The
    /// separators follow the current culture.
    /// </summary>
    private static string Money(long cents) => "$" + (cents / 100m).ToString("N2");

    public static void Payment(IWin32Window owner, WorkshopDb db, string paymentId)
    {
        try
        {
            using var payments = JsonDocument.Parse(db.Execute("{\"action\":\"listPayments\"}"));
            var payment = payments.RootElement.GetProperty("data")
                .EnumerateArray().FirstOrDefault(x => x.GetProperty("Id").GetString() == paymentId);
            if (payment.ValueKind == JsonValueKind.Undefined) throw new ArgumentException("Selecciona un pago registrado.");
            var orderId = payment.GetProperty("OrderId").GetString() ?? "";
            using var orders = JsonDocument.Parse(db.Execute("{\"action\":\"listOrders\"}"));
            var order = orders.RootElement.GetProperty("data")
                .EnumerateArray().FirstOrDefault(x => x.GetProperty("Id").GetString() == orderId);
            // A payment whose order is not found still prints, with an empty customer and
            // motorcycle.
            var customer = order.ValueKind == JsonValueKind.Undefined
                ? "" : order.GetProperty("Owner").GetString() ?? "";
            var motorcycle = order.ValueKind == JsonValueKind.Undefined
                ? "" : order.GetProperty("Motorcycle").GetString() ?? "";
            // A null document from a cancelled dialog is allowed by using and needs no disposal.
            using var document = Prepare(owner, "Comprobante de abono", out var rollMm);
            if (document is null) return;
            var lines = new List<string>
            {
                WorkshopLogo.BusinessName(db),
                "COMPROBANTE DE PAGO",
                "-----------------------------",
                "Pago: " + paymentId[..8].ToUpperInvariant(),
                "Orden: " + orderId[..8].ToUpperInvariant(),
                "Fecha: " + payment.GetProperty("Date").GetString()?.Replace('T', ' ')[..16],
                "Cliente: " + customer,
                "Motocicleta: " + motorcycle,
                "Forma de pago: " + payment.GetProperty("Method").GetString(),
                "-----------------------------",
                "TOTAL: " + Money(payment.GetProperty("Amount").GetInt64()),
                "-----------------------------",
                "Este comprobante acredita el pago",
                "registrado, no es factura fiscal."
            };
            ThermalReceiptLayout.Preview(owner, document, lines, rollMm);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "No se pudo preparar el comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public static void CashCut(IWin32Window owner, WorkshopDb db, string sessionId)
    {
        try
        {
            // Authorization runs before any data is read or shown.
            if (!AdminGate.Authorize(owner))
            {
                return;
            }
            using var history = JsonDocument.Parse(db.Execute("{\"action\":\"cashHistory\"}"));
            // This response uses a "rows" array with lower-case keys, unlike the "data" arrays
            // read in Payment.
            var session = history.RootElement.GetProperty("rows")
                .EnumerateArray().FirstOrDefault(x => x.GetProperty("id").GetString() == sessionId);
            if (session.ValueKind == JsonValueKind.Undefined)
                throw new ArgumentException("Selecciona un corte existente.");
            // A session whose "closed" value is JSON null is still open. Rejecting it here also
            // ensures that the "Cierre" line has a string to slice.
            if (session.GetProperty("closed").ValueKind == JsonValueKind.Null)
                throw new ArgumentException("La caja todavía está abierta; ciérrala para imprimir el corte.");
            using var document = Prepare(owner, "Corte de caja", out var rollMm);
            if (document is null) return;
            var lines = new List<string>
            {
                WorkshopLogo.BusinessName(db),
                "CORTE DE CAJA",
                "-----------------------------",
                "Sesión: " + sessionId[..8].ToUpperInvariant(),
                "Apertura: " + session.GetProperty("opened").GetString()?.Replace('T', ' ')[..16],
                "Cierre: " + session.GetProperty("closed").GetString()?.Replace('T', ' ')[..16],
                "-----------------------------",
                "Fondo inicial: " + Money(session.GetProperty("openingCents").GetInt64()),
                "Cobros efectivo: " + Money(session.GetProperty("cashSalesCents").GetInt64()),
                "Egresos: " + Money(session.GetProperty("expensesCents").GetInt64()),
                "Esperado: " + Money(session.GetProperty("expectedCents").GetInt64()),
                "Contado: " + Money(session.GetProperty("closingCents").GetInt64()),
                "Diferencia: " + Money(session.GetProperty("differenceCents").GetInt64()),
                "-----------------------------",
                "Responsable:",
                "_________________________",
                "Comprobante de control interno"
            };
            // The document stays alive until Preview returns and is disposed when the try block
            // exits.
            ThermalReceiptLayout.Preview(owner, document, lines, rollMm);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
