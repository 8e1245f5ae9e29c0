/*
 * Drives the page's jobs that open dialogs and file pickers, answers each dialog by its title as a
 * person would, and then checks what was stored, printed or written. Each test sends a JSON action
 * through the shared Desktop fixture with Send or Created and then handles the windows it expects
 * in the order they appear. Admin is called wherever an administrator check follows, and PickFile
 * where a save or open dialog follows. Every test in the "desktop" collection uses one Desktop
 * instance, so xUnit runs them one after another.
 */
using System.Diagnostics;
using System.Text.Json;
using MiniExcelLibs;
using MotoTaller.LanApi;

namespace MotoTaller.Cliente.Tests;

/// <summary>The page's jobs that open dialogs, answered from here as a person answers them.</summary>
[Collection("desktop")]
public sealed class DialogJobsTests
{
    readonly Desktop desktop;
    /// <summary>
    /// Closing leftover dialogs first means any lookup by title in this test can only find windows
    /// that this test opened.
    /// </summary>
    public DialogJobsTests(Desktop desktop) { this.desktop = desktop; desktop.CloseDialogs(); }

    /// <summary>
    /// Read once when the class is first used, as four-digit year, month and day joined by hyphens,
    /// so every test in a run sends the same day as both ends of its range.
    /// </summary>
    static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>
    /// Eight hex characters of a new GUID go before the name, so each call gets a fresh path under
    /// Root, for example Root/3f2a9c1b-reporte.xlsx.
    /// </summary>
    string Temp(string name) => Path.Combine(desktop.Root, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);

    /// <summary>
    /// Chains the three creations that an order needs, passing each returned id to the next action,
    /// and returns the order id; the plate is left empty.
    /// </summary>
    string NewOrder(string owner)
    {
        var customer = desktop.Created(new { action = "addCustomer", name = owner, phone = "5512345678" });
        var moto = desktop.Created(new { action = "addMotorcycle", customerId = customer, brand = "Vento", model = "Rocketman", plate = "" });
        return desktop.Created(new { action = "addOrder", motorcycleId = moto, description = "Revisión de frenos", conditionNotes = "Sin golpes", fuel = "LLENO" });
    }

    [Fact]
    public void AdministratorGateSetsThePasswordThenVerifiesItWithThreeTries()
    {
        // Without the stored credentials file, opening the users window asks for a new
        // administrator password instead of verifying an existing one.
        File.Delete(Path.Combine(desktop.Data, "admin-credentials.json"));
        desktop.Send(new { action = "openUsersDevices" });
        // The too-short password is refused with a Configuración notice, and the create dialog
        // comes back so a second, valid entry can be typed.
        desktop.On("Crear contraseña del administrador", f => { Desktop.Type(f, "corta", "corta"); Desktop.Accept(f); });
        desktop.Dismiss("Configuración");
        desktop.On("Crear contraseña del administrador", f => { Desktop.Type(f, Desktop.AdminPassword, Desktop.AdminPassword); Desktop.Accept(f); });
        desktop.Dismiss("MotoTaller Cliente | Usuarios, dispositivos y auditoría");

        desktop.Send(new { action = "openUsersDevices" });
        // Three wrong entries in a row, each answered by an Acceso denegado notice that has to be
        // dismissed before the next prompt appears.
        for (var i = 0; i < 3; i++)
        {
            desktop.On("Acceso de administrador", f => { Desktop.Type(f, "no-es-la-clave"); Desktop.Accept(f); });
            desktop.Dismiss("Acceso denegado");
        }
        // After the third failure, the users window must not appear within the short wait passed
        // to Dialog.
        Assert.Null(desktop.Dialog("MotoTaller Cliente | Usuarios, dispositivos y auditoría", 2));
        // Only the first two ADMIN_PANEL_ACCESS records that the audit store lists are compared.
        var access = new AuditStore().ListAudit().Where(a => a.Action == "ADMIN_PANEL_ACCESS").Select(a => a.Result).Take(2).ToArray();
        Assert.Equal(["DENIED", "SUCCESS"], access);
    }

    [Fact]
    public void WorkshopReportIsExportedToXlsxAndPdf()
    {
        // This first range is refused, so the export fails with an error dialog before any
        // administrator prompt, as the next check confirms.
        desktop.Send(new { action = "exportWorkshopXlsx", from = "14/12/2026", to = Today });
        desktop.Dismiss("No se pudo exportar");
        Assert.Null(desktop.Dialog("Acceso de administrador", 1));

        // An order created today gives the report a row inside today's range.
        NewOrder("Cliente Reporte");
        var xlsx = Temp("reporte.xlsx");
        desktop.Send(new { action = "exportWorkshopXlsx", from = Today, to = Today });
        desktop.Admin();
        desktop.PickFile("Exportar reporte a Excel", xlsx);
        desktop.Dismiss("Exportación completada");
        // With useHeaderRow, MiniExcel turns each data row into a dictionary keyed by the header
        // text, so the Cliente column is read by name.
        Assert.Contains(MiniExcel.Query(xlsx, useHeaderRow: true).Cast<IDictionary<string, object>>(), r => (string)r["Cliente"] == "Cliente Reporte");

        var pdf = Temp("reporte.pdf");
        desktop.Send(new { action = "exportWorkshopPdf", from = Today, to = Today });
        desktop.Admin();
        desktop.PickFile("Exportar reporte a PDF", pdf);
        desktop.Dismiss("Exportación completada");
        Assert.Contains("Cliente Reporte", Desktop.PdfText(pdf));
    }

    [Fact]
    public void CounterSalesReportGoesToXlsxAndPrintPreview()
    {
        // Stock of 5 lets the sale of one unit go through; the returned part id becomes the sale
        // item.
        var part = desktop.Created(new { action = "addPart", name = "Aceite 20W50", sku = "", stock = 5, priceCents = 15000 });
        Assert.True(desktop.Send(new { action = "createPosSale", method = "TARJETA", customer = "Venta Reporte", items = new[] { new { partId = part, quantity = 1 } } }).GetProperty("ok").GetBoolean());
        var xlsx = Temp("ventas.xlsx");
        desktop.Send(new { action = "exportPosXlsx", from = Today, to = Today });
        desktop.Admin();
        desktop.PickFile("Exportar ventas de mostrador a Excel", xlsx);
        // The point-of-sale Excel export closes with a dialog titled Reporte de punto de venta
        // rather than Exportación completada.
        desktop.Dismiss("Reporte de punto de venta");
        Assert.Contains(MiniExcel.Query(xlsx, useHeaderRow: true).Cast<IDictionary<string, object>>(), r => (string)r["Cliente"] == "Venta Reporte");
        desktop.Send(new { action = "printPosReport", from = Today, to = Today });
        desktop.Admin();
        desktop.Dismiss("Reporte de ventas de mostrador");
    }

    [Fact]
    public void ReceiptsPrintWithTheWorkshopNameAndThePrinterIsRemembered()
    {
        // The workshop name is saved first so that every receipt printed below carries it.
        desktop.Send(new { action = "saveWorkshopProfile", name = "Taller Impreso", phone = "", address = "", owner = "", email = "" });
        var order = NewOrder("Cliente Ticket");
        // The order has not been delivered yet, so the delivery receipt cannot be prepared and an
        // error dialog is dismissed instead.
        desktop.Send(new { action = "previewDelivery", orderId = order });
        desktop.Dismiss("No se pudo preparar el comprobante");
        // Print runs the action and hands back the printed text that the assertions below search.
        var intake = desktop.Print(() => desktop.Send(new { action = "previewReceipt", orderId = order }));
        Assert.Contains("Taller Impreso", intake);
        Assert.Contains("ORDEN DE RECEPCION", intake);
        Assert.Contains("Cliente Ticket", intake);
        Assert.Contains("Conserve este comprobante", intake);

        desktop.Send(new { action = "addLabor", orderId = order, description = "Frenos", amountCents = 30000 });
        desktop.Send(new { action = "addPayment", orderId = order, amountCents = 30000, method = "TRANSFERENCIA" });
        // The payment id is found by matching OrderId in the full payments list, taking the first
        // match for this order.
        var payment = desktop.Send(new { action = "listPayments" }).GetProperty("data").EnumerateArray().First(p => p.GetProperty("OrderId").GetString() == order).GetProperty("Id").GetString();
        Assert.Contains("COMPROBANTE DE PAGO", desktop.Print(() => desktop.Send(new { action = "printPaymentReceipt", paymentId = payment })));
        // The order is authorized and marked LISTA before completeDelivery, and the delivery
        // receipt then names the person who collected the motorcycle.
        desktop.Send(new { action = "authorizeRepair", orderId = order, authorizedBy = "Cliente Ticket", authorizationChannel = "PRESENCIAL" });
        desktop.Send(new { action = "setOrderStatus", orderId = order, status = "LISTA" });
        desktop.Send(new { action = "completeDelivery", orderId = order, deliveredTo = "Hermano del cliente" });
        Assert.Contains("Hermano del cliente", desktop.Print(() => desktop.Send(new { action = "previewDelivery", orderId = order })));

        // A cash session is opened with 10000 cents, and its id is read back from the summary for
        // the cut prints.
        desktop.Send(new { action = "openCash", openingCents = 10000 });
        var session = desktop.Send(new { action = "cashSummary" }).GetProperty("session").GetString();
        // While the session is still open, printing the cut shows a Corte de caja dialog; once the
        // session is closed with the same 10000 counted, the cut prints.
        desktop.Send(new { action = "printCashCut", sessionId = session });
        desktop.Admin();
        desktop.Dismiss("Corte de caja");
        desktop.Send(new { action = "closeCash", actualCents = 10000 });
        Assert.Contains("CORTE DE CAJA", desktop.Print(() => { desktop.Send(new { action = "printCashCut", sessionId = session }); desktop.Admin(); }));

        // The first configureThermalPrinter run prints a test page.
        var test = desktop.Print(() => desktop.Send(new { action = "configureThermalPrinter" }), 1);
        Assert.Contains("PRUEBA DE IMPRESION", test);
        Assert.Contains("Fin de prueba", test);
        desktop.Send(new { action = "configureThermalPrinter" });
        // The second run opens the settings dialog, whose two combo boxes must still show the
        // printer and the 60 mm width chosen in the first run.
        desktop.On("Configurar impresión térmica", f => { Assert.Equal(["Termica", "60 mm"], f.Controls.OfType<ComboBox>().Select(c => c.SelectedItem?.ToString()).ToArray()); f.Close(); });
    }

    [Fact]
    public void EncryptedBackupIsRestoredAtTheNextStartAndAWrongPasswordChangesNothing()
    {
        const string password = "respaldo-seguro-2026";
        // This customer exists when the backup is taken; the one added after the backup must
        // disappear once the backup is restored.
        desktop.Created(new { action = "addCustomer", name = "Antes del respaldo" });
        var backup = Temp("taller.mtbackup");
        desktop.Send(new { action = "createWorkshopBackup" });
        desktop.Admin();
        // The backup password is typed twice, as password and confirmation.
        desktop.On("Crear contraseña de respaldo", f => { Desktop.Type(f, password, password); Desktop.Accept(f); });
        desktop.PickFile("Guardar respaldo cifrado del taller", backup);
        desktop.Dismiss("Respaldo completado");
        desktop.Created(new { action = "addCustomer", name = "Después del respaldo" });

        // Restoring only queues the backup; the data is replaced at the next start, when
        // TryApplyPending runs.
        desktop.Send(new { action = "queueWorkshopRestore" });
        desktop.Admin();
        desktop.PickFile("Seleccionar respaldo para restaurar", backup);
        desktop.On("Preparar restauración", f => Desktop.Press(f, "Yes"));
        desktop.Dismiss("Restauración pendiente");

        string[] Names() => desktop.Send(new { action = "listCustomers" }).GetProperty("data").EnumerateArray().Select(c => c.GetProperty("Name").GetString()!).ToArray();
        // Posts the start-up restore to the main window's UI thread with BeginInvoke, so this
        // thread stays free to answer, in order, the recovery question, the administrator prompt
        // and the backup password.
        void NextStart(string typed)
        {
            desktop.Main.BeginInvoke(new Action(WorkshopBackups.TryApplyPending));
            desktop.On("Recuperación del taller", f => Desktop.Press(f, "Yes"));
            desktop.Admin();
            desktop.On("Contraseña del respaldo", f => { Desktop.Type(f, typed); Desktop.Accept(f); });
        }
        // A password that is too short fails and leaves the pending file in place, so the restore
        // can still be retried.
        NextStart("corta");
        desktop.Dismiss("Restauración no completada");
        Assert.True(File.Exists(WorkshopBackups.Pending));
        // A long but wrong password also fails, and the customer added after the backup is still
        // listed.
        NextStart("otra-contraseña-larga");
        desktop.Dismiss("Restauración no completada");
        Assert.Contains("Después del respaldo", Names());
        // With the right password the data goes back to the moment of the backup, and the pending
        // file is removed.
        NextStart(password);
        desktop.Dismiss("Datos recuperados");
        Assert.Contains("Antes del respaldo", Names());
        Assert.DoesNotContain("Después del respaldo", Names());
        Assert.False(File.Exists(WorkshopBackups.Pending));
    }

    [Fact]
    public void InventoryOnlyRestoreReplacesThePartsAndRefusesWhenPartsWereUsed()
    {
        // A workshop whose parts were never used nor moved: the state this restore is meant for.
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(desktop.Data, "taller.sqlite")))
        { db.Open(); using var clear = db.CreateCommand(); clear.CommandText = "DELETE FROM order_parts;DELETE FROM pos_items;DELETE FROM stock_movements"; clear.ExecuteNonQuery(); }
        var file = Temp("catalogo.bmlinventory");
        // Two products with distinct SKUs under the format name the restore expects.
        File.WriteAllText(file, JsonSerializer.Serialize(new { format = "GALSALIX-INVENTORY-1", products = new[] { new { sku = "FIL-01", name = "Filtro de aire", stock = 4L, costCents = 5000L, priceCents = 9000L }, new { sku = "BAL-02", name = "Balatas traseras", stock = 6L, costCents = 8000L, priceCents = 14000L } } }));
        // Both restore attempts share the action, the administrator prompt and the file pick; each
        // caller handles the dialog that comes after.
        void Restore()
        {
            desktop.Send(new { action = "restoreInventoryOnly" });
            desktop.Admin();
            desktop.PickFile("Restaurar solo inventario GALSALIX", file);
        }
        Restore();
        desktop.On("Restaurar inventario", f => Desktop.Press(f, "Yes"));
        desktop.Dismiss("Restauracion terminada");
        var parts = desktop.Send(new { action = "listParts" }).GetProperty("data").EnumerateArray().ToList();
        // The SKUs are sorted before comparing, so the order in which listParts returns parts does
        // not matter.
        Assert.Equal(["BAL-02", "FIL-01"], parts.Select(p => p.GetProperty("Sku").GetString()).OrderBy(x => x).ToArray());

        var order = NewOrder("Cliente Inventario");
        // Using a part on an order is what makes the second restore refuse.
        desktop.Send(new { action = "usePart", orderId = order, partId = parts[0].GetProperty("Id").GetString(), quantity = 1 });
        Restore();
        // This time the Restaurar inventario dialog is only a notice, and the part ids stay
        // exactly as they were, so nothing was replaced.
        desktop.Dismiss("Restaurar inventario");
        Assert.Equal(parts.Select(p => p.GetProperty("Id").GetString()), desktop.Send(new { action = "listParts" }).GetProperty("data").EnumerateArray().Select(p => p.GetProperty("Id").GetString()));
    }

    [Fact]
    public void InventoryFilesWithRepeatedCodesOrAnotherFormatAreRefusedBeforeAnyQuestion()
    {
        // The raw JSON of the parts list is kept so it can be compared character for character at
        // the end.
        var before = desktop.Send(new { action = "listParts" }).GetProperty("data").GetRawText();
        // The first file's SKUs differ only in case and a trailing space, so they count as the
        // same code; the second file carries an unknown format name.
        foreach (var content in new object[]
        {
            new { format = "GALSALIX-INVENTORY-1", products = new[] { new { sku = "AB-1", name = "Cadena", stock = 1L, costCents = 1L, priceCents = 2L }, new { sku = "ab-1 ", name = "Cadena", stock = 1L, costCents = 1L, priceCents = 2L } } },
            new { format = "OTRO-FORMATO", products = new[] { new { sku = "AB-1", name = "Cadena", stock = 1L, costCents = 1L, priceCents = 2L } } },
        })
        {
            var file = Temp("malo.bmlinventory");
            File.WriteAllText(file, JsonSerializer.Serialize(content));
            desktop.Send(new { action = "restoreInventoryOnly" });
            desktop.Admin();
            desktop.PickFile("Restaurar solo inventario GALSALIX", file);
            // The dialog must offer no Yes button, which shows the refusal comes before any
            // confirmation question; & is stripped because it marks a mnemonic in button text.
            desktop.On("Restaurar inventario", f => { Assert.DoesNotContain(f.Controls.OfType<Button>(), b => b.Text.Replace("&", "") == "Yes"); f.Close(); });
        }
        Assert.Equal(before, desktop.Send(new { action = "listParts" }).GetProperty("data").GetRawText());
    }

    [Fact]
    public void WorkshopLogoIsImportedShownAndRemoved()
    {
        var png = Temp("logo.png");
        // A 720 by 200 solid-colour PNG to import.
        using (var image = new Bitmap(720, 200)) { using (var g = Graphics.FromImage(image)) g.Clear(Color.SteelBlue); image.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
        desktop.Send(new { action = "importWorkshopLogo" });
        desktop.Admin();
        desktop.PickFile("Seleccionar logotipo del taller", png);
        // The import reply arrives on its own, so the reply stream is polled until a hasLogo true
        // reply shows up.
        Assert.NotNull(Desktop.WaitFor(() => desktop.Replies.LastOrDefault(r => r.StartsWith("{\"hasLogo\":true"))));
        var logo = desktop.Send(new { action = "getWorkshopLogo" });
        // The base64 in dataUrl is decoded directly, and the image must come back at 360 by 100,
        // the same 3.6 to 1 ratio as the source.
        using (var shown = Image.FromStream(new MemoryStream(Convert.FromBase64String(logo.GetProperty("dataUrl").GetString()!))))
            Assert.Equal(new Size(360, 100), shown.Size);
        desktop.Send(new { action = "removeWorkshopLogo" });
        desktop.Admin();
        desktop.On("Confirmar", f => Desktop.Press(f, "Yes"));
        // WaitFor turns the empty string into a found signal once the last reply reports hasLogo
        // false.
        Assert.NotNull(Desktop.WaitFor(() => desktop.Replies.Last().StartsWith("{\"hasLogo\":false") ? "" : null));
    }

    [Fact]
    public void TrialWritesRefreshKeepsTheTrialAndAnExpiredStateIsReadOnly()
    {
        var status = desktop.Send(new { action = "getGalsalixLicenseStatus" });
        Assert.Equal("trial", status.GetProperty("status").GetString());
        Assert.InRange(status.GetProperty("daysRemaining").GetInt32(), 1, 15);
        // Recording the reply count means only replies that arrive after the refresh are searched.
        var replies = desktop.Replies.Length;
        desktop.Send(new { action = "refreshGalsalixLicense" });
        var refreshed = Desktop.WaitFor(() => desktop.Replies.Skip(replies).FirstOrDefault(r => r.Contains("\"daysRemaining\"")));
        Assert.Contains("\"status\":\"trial\"", refreshed);

        // The state a workshop finds at its next start once the trial has ended; the licence
        // class reads its file once a run, so its cached copy is dropped as a restart drops it.
        var state = Path.Combine(desktop.Data, "galsalix-license-state.json");
        // The licence class caches its state in this private static field, and clearing it forces
        // the state file to be read again.
        var cached = typeof(GalsalixLicense).GetField("state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // A state created 20 days ago that expired 5 days ago.
        File.WriteAllText(state, JsonSerializer.Serialize(new { device = new string('b', 32), createdUtc = DateTime.UtcNow.AddDays(-20), expiresUtc = DateTime.UtcNow.AddDays(-5) }));
        cached.SetValue(null, null);
        try
        {
            // Once expired, writes such as addCustomer fail with Evaluación vencida, while reads,
            // reports, Excel export and a test print still work.
            Assert.Equal("expired", desktop.Send(new { action = "getGalsalixLicenseStatus" }).GetProperty("status").GetString());
            Assert.Contains("Evaluación vencida", desktop.Send(new { action = "addCustomer", name = "Sin licencia" }).GetProperty("error").GetString());
            Assert.True(desktop.Send(new { action = "listCustomers" }).GetProperty("ok").GetBoolean());
            Assert.True(desktop.Send(new { action = "workshopReport" }).GetProperty("ok").GetBoolean());
            var xlsx = Temp("vencida.xlsx");
            desktop.Send(new { action = "exportWorkshopXlsx", from = Today, to = Today });
            desktop.Admin();
            desktop.PickFile("Exportar reporte a Excel", xlsx);
            desktop.Dismiss("Exportación completada");
            Assert.Contains("PRUEBA DE IMPRESION", desktop.Print(() => desktop.Send(new { action = "configureThermalPrinter" })));
        }
        finally { File.Delete(state); cached.SetValue(null, null); }
    }

    [Fact]
    public void UpdatesReportTheirStateRememberTheSwitchAndRefuseAnUnsignedPackage()
    {
        // The running build reports version 0.15.0.
        Assert.Equal("0.15.0", desktop.Send(new { action = "getWindowsUpdateStatus" }).GetProperty("currentVersion").GetString());
        // Turning the switch off is echoed in the reply and is still off when the status is read
        // again.
        Assert.False(desktop.Send(new { action = "setWindowsAutoUpdate", enabled = false }).GetProperty("automatic").GetBoolean());
        Assert.False(desktop.Send(new { action = "getWindowsUpdateStatus" }).GetProperty("automatic").GetBoolean());
        desktop.Send(new { action = "setWindowsAutoUpdate", enabled = true });
        // Checking for updates in this portable run ends in an Actualizaciones dialog and leaves a
        // message mentioning portátil.
        desktop.Send(new { action = "checkWindowsUpdate" });
        desktop.Dismiss("Actualizaciones");
        Assert.Contains("portátil", desktop.Send(new { action = "getWindowsUpdateStatus" }).GetProperty("message").GetString());

        // A fake install folder whose files contain "actual", so the check can tell whether the
        // updater replaced anything.
        var install = Path.Combine(Path.GetTempPath(), "MotoTaller-Updater-Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "MotoTaller.Cliente.exe"), "actual");
        File.WriteAllText(Path.Combine(install, "ui.html"), "actual");
        var packages = Path.Combine(DesktopUpdate.Store, "Packages");
        Directory.CreateDirectory(packages);
        var zip = Path.Combine(packages, "MotoTaller-Cliente-Windows-0.16.0.zip");
        // The package is 20000 zero bytes; the manifest below states that size and the SHA-256
        // computed from the file.
        File.WriteAllBytes(zip, new byte[20_000]);
        // The hash is written as uppercase hex with the hyphens removed.
        var sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        var job = Path.Combine(install, "job.json");
        File.WriteAllText(job, JsonSerializer.Serialize(new { manifest = new { version = "0.16.0", versionCode = 18, filename = "MotoTaller-Cliente-Windows-0.16.0.zip", sizeBytes = 20_000L, sha256 = sha, signature = Convert.ToBase64String(new byte[384]), notes = "", published = true }, zipPath = zip, targetFolder = install, parentPid = 0, testOnly = true }));
        // The executable path reuses the name of the folder above this test's output folder as its
        // build configuration.
        var exe = Path.Combine(Desktop.Repo, "src", "MotoTaller.Cliente", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name, "net48", "MotoTaller.Cliente.exe");
        using var updater = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --apply-update \"{job}\"") { UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall the
        // updater while this test waits for it.
        var errors = updater.StandardError.ReadToEnd();
        Assert.True(updater.WaitForExit(60000));
        // The updater must exit with code 1; its error output becomes the failure message if it
        // does not.
        Assert.True(updater.ExitCode == 1, errors);
        Assert.Equal("actual", File.ReadAllText(Path.Combine(install, "MotoTaller.Cliente.exe")));
        // The unchanged executable and this log line show the package was refused before anything
        // was copied.
        Assert.Contains("Firma o SHA-256 no válidos", File.ReadAllText(Path.Combine(DesktopUpdate.Store, "last-update.log")));
    }

    [Fact]
    public void AQuoteForAShortPhoneIsRefusedBeforeWhatsAppIsCalled()
    {
        // Mono 6.8 never reaches its URL handler (xdg-open) for a shell-executed link, so only the
        // refusal is checked here; see the README.
        var log = Path.Combine(desktop.Root, "xdg-open.log");
        // XDG_OPEN_LOG names the file that an xdg-open call would write, so its absence shows no
        // link was opened.
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        desktop.Send(new { action = "openQuoteWhatsApp", phone = "12345", message = "Cotización" });
        desktop.Dismiss("WhatsApp");
        Assert.False(File.Exists(log));
    }
}
