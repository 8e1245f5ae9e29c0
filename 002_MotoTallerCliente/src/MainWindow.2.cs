using MotoTaller.LanApi;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
namespace MotoTaller.Cliente;

public sealed class MainWindow : Form
{
    public event Action? Ready; public event Action? StartupFailed;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    readonly WorkshopDb db = new();
    readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 4 * 60 * 60 * 1000 };
    private Action<string, int>? updateStatusHandler;

    const string Html = "<!doctype html><html lang='es'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>Sistema Taller</title><style>\n*{box-sizing:border-box}body{margin:0;background:#f4f6fa;color:#162333;font-family:Segoe UI,Arial,sans-serif}.shell{display:flex;min-height:100vh}aside{width:255px;background:#142539;color:#fff;padding:28px 16px}h2{font-size:23px;margin:0 0 6px}aside p{color:#a5b5c6;margin:0 0 35px}.nav{width:100%;text-align:left;background:none;color:#cbd6e1;border:0;padding:15px;border-radius:10px;font-size:15px;cursor:pointer}.nav.active,.nav:hover{background:#304a62;color:white}main{flex:1;padding:32px 40px}header{display:flex;justify-content:space-between;align-items:center;margin-bottom:28px}h1{font-size:29px;margin:0}.tag{color:#497a58;background:#e2f2e6;padding:10px 14px;border-radius:18px}.grid{display:grid;grid-template-columns:repeat(4,minmax(150px,1fr));gap:16px}.card,.panel{background:white;border-radius:15px;padding:24px;box-shadow:0 4px 16px #12243a0b}.card span{color:#657387}.number{font-size:34px;font-weight:700;margin-top:18px}.panel{margin-top:22px}button.primary{background:#ee7923;color:white;border:0;border-radius:9px;padding:12px 20px;font-weight:600;cursor:pointer}input{padding:12px;border:1px solid #cbd4dd;border-radius:8px;font-size:15px;margin:8px 8px 8px 0}table{width:100%;border-collapse:collapse}th,td{text-align:left;padding:13px;border-bottom:1px solid #edf0f5}th{color:#6d7985}.muted{color:#6d7985}.hidden{display:none}#message{min-height:24px;color:#ac431a}@media(max-width:1100px){.grid{grid-template-columns:repeat(2,1fr)}aside{width:205px}main{padding:25px}}\n</style></head><body><div class='shell'><aside><h2>🏍 Sistema Taller</h2><p>Cliente · versión inicial</p><button class='nav active' onclick=\"go('inicio',this)\">▣  Panel principal</button><button class='nav' onclick=\"go('clientes',this)\">♙  Clientes</button><button class='nav' onclick=\"go('otros',this)\">⚙  Próximos módulos</button></aside><main><header><h1 id='heading'>Panel principal</h1><span class='tag'>● Base de datos local</span></header><div id='inicio'><div class='grid'><div class='card'><span>Clientes</span><div class='number' id='nCustomers'>0</div></div><div class='card'><span>Motocicletas</span><div class='number' id='nMotorcycles'>0</div></div><div class='card'><span>Órdenes</span><div class='number' id='nOrders'>0</div></div><div class='card'><span>Refacciones</span><div class='number' id='nParts'>0</div></div></div><div class='panel'><h2>Bienvenido</h2><p class='muted'>Primera etapa del sistema de escritorio. La información se guarda en esta computadora, no en el servidor del otro cliente.</p></div></div><div id='clientes' class='hidden'><div class='panel'><h2>Registrar cliente</h2><input id='name' maxlength='150' placeholder='Nombre completo'><input id='phone' maxlength='40' placeholder='Teléfono'><button class='primary' onclick='saveCustomer()'>Guardar cliente</button><p id='message'></p></div><div class='panel'><h2>Clientes registrados</h2><table><thead><tr><th>Nombre</th><th>Teléfono</th><th>Fecha</th></tr></thead><tbody id='rows'></tbody></table></div></div><div id='otros' class='hidden'><div class='panel'><h2>En desarrollo</h2><p>Recepción, motocicletas, órdenes de trabajo, inventario, cobros, API Wi-Fi y punto de venta.</p></div></div></main></div><script>\nconst pending={};function send(obj){window.chrome.webview.postMessage(obj)}\nfunction go(id,btn){for(const x of ['inicio','clientes','otros'])document.getElementById(x).classList.toggle('hidden',x!==id);document.querySelectorAll('.nav').forEach(x=>x.classList.remove('active'));btn.classList.add('active');document.getElementById('heading').textContent=id==='inicio'?'Panel principal':id==='clientes'?'Clientes':'Próximos módulos';refresh()}\nfunction saveCustomer(){const name=document.getElementById('name').value.trim(),phone=document.getElementById('phone').value.trim();if(name.length<2){document.getElementById('message').textContent='Ingresa un nombre válido';return}send({action:'addCustomer',name,phone})}\nfunction refresh(){send({action:'stats'});send({action:'listCustomers'})}\nfunction escapeHtml(s){return String(s).replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]))}\nwindow.chrome.webview.addEventListener('message',ev=>{let j=ev.data;if(!j.ok){document.getElementById('message').textContent=j.error||'Error';return}if('id' in j){document.getElementById('name').value='';document.getElementById('phone').value='';document.getElementById('message').textContent='Cliente guardado';refresh()}if('customers' in j){document.getElementById('rows').innerHTML=j.customers.map(x=>'<tr><td>'+escapeHtml(x.name)+'</td><td>'+escapeHtml(x.phone)+'</td><td>'+escapeHtml(x.date.slice(0,10))+'</td></tr>').join('')||'<tr><td colspan=3>No hay clientes registrados</td></tr>'}if('orders' in j){for(const [key,target] of [['customers','nCustomers'],['motorcycles','nMotorcycles'],['orders','nOrders'],['parts','nParts']])document.getElementById(target).textContent=j[key]}});refresh();\n</script></body></html>";

    public MainWindow()
    {
        Text = "Centro de Servicio GALSALIX · Gestión del taller";
        Width = 1280; Height = 820; MinimumSize = new(940, 610);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        updateStatusHandler = (status, percent) =>
        {
            // DesktopUpdate raises StatusChanged from outside this form, possibly off the UI
            // thread and after the window is gone, so the handler bails out early and marshals
            // through BeginInvoke.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    // The form may be disposed, or WebView2 may not be initialized yet, by the
                    // time the queued call runs, so both are checked again here.
                    if (!IsDisposed && web.CoreWebView2 is not null)
                        web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson());
                });
            }
            catch (ObjectDisposedException)
            {
            }
        };
        // StatusChanged is a static event, so the delegate is kept in a field and removed on
        // close; otherwise the closed form would stay reachable and keep receiving updates.
        DesktopUpdate.StatusChanged += updateStatusHandler;
        FormClosed += (_, _) => { if (updateStatusHandler is not null) DesktopUpdate.StatusChanged -= updateStatusHandler; updateTimer.Stop(); updateTimer.Dispose(); };
        // Unattended check every four hours (4 × 60 × 60 × 1000 = 14,400,000 ms), in addition to
        // the one shortly after the window is shown.
        updateTimer.Tick += async (_, _) => await DesktopUpdate.CheckAsync(this, automatic: true);
        updateTimer.Start();
        Shown += async (_, _) =>
        {
            // Delays the first update check so it does not compete with WebView2 startup and the
            // Wi-Fi prompt, which runs after 1.6 s.
            await Task.Delay(4300);
            if (!IsDisposed) await DesktopUpdate.CheckAsync(this, automatic: true);
        };
        Shown += async (_, _) =>
        {
            // The Wi-Fi setup prompt only appears while no network configuration has been saved.
            if (NetworkSetup.Read() is not null) return;
            await Task.Delay(1600);
            if (IsDisposed) return;
            // Candidates are the private networks this computer is connected to right now; with
            // none, the user is told to connect first and asked for nothing else.
            var candidates = NetworkSetup.Candidates().ToArray();
            if (candidates.Length == 0)
            {
                MessageBox.Show(this, "Conecta esta computadora a la red Wi-Fi privada del taller y abre Configuración > Configurar red de este equipo.\n\nLa instalación de Windows ya está terminada; el acceso de los celulares espera a que exista una red privada.", "Preparar Wi-Fi del taller", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Network setup requires administrator approval; if it is refused, startup carries on
            // without the LAN configuration.
            if (!AdminGate.Authorize(this)) return;
            using (var setup = new NetworkSetupForm()) setup.ShowDialog(this);
            var configured = NetworkSetup.Read();
            // Offering to create users only makes sense once the LAN server answers, so a saved
            // configuration alone is not enough.
            if (configured is not null && NetworkSetup.ServerHealthy(configured)
                && MessageBox.Show(this, "Esta computadora ya puede recibir las conexiones seguras de celulares.\n\n¿Quieres crear los usuarios y mostrar el QR de vinculación ahora?",
                    "Conexión del taller lista", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                using var operators = new OperatorAdminForm();
                operators.ShowDialog(this);
            }
        };
        Shown += (_, _) =>
        {
            var configured = NetworkSetup.Read();
            // The server is started only when the saved IP and prefix still match a network the
            // machine is currently on, so it never binds to an address that no longer exists.
            if (configured is not null && NetworkSetup.Candidates().Any(candidate => candidate.Ip == configured.Ip && candidate.Prefix == configured.Prefix))
                _ = Task.Run(() =>
                {
                    // Runs off the UI thread, so a failure cannot reach the user; it is appended
                    // to lan-start-errors.txt beside the config file, and any error while logging
                    // is swallowed.
                    try { NetworkSetup.StartServer(configured); }
                    catch (Exception error) { try { Directory.CreateDirectory(Path.GetDirectoryName(NetworkSetup.ConfigFile)!); File.AppendAllText(Path.Combine(Path.GetDirectoryName(NetworkSetup.ConfigFile)!, "lan-start-errors.txt"), DateTime.Now.ToString("O") + " " + error.Message + Environment.NewLine); } catch { } }
                });
        };
        Load += async (_, _) =>
        {
            try
            {
                // A fixed per-user data folder keeps WebView2 profile data out of the install
                // directory, which may not be writable.
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente", "WebView2");
                Directory.CreateDirectory(root);
                var env = await CoreWebView2Environment.CreateAsync(null, root);
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.Settings.IsWebMessageEnabled = true;
                // Ready and StartupFailed depend on whether the first page load succeeds, not only
                // on WebView2 being created.
                web.CoreWebView2.NavigationCompleted += (s, e) => { if (e.IsSuccess) Ready?.Invoke(); else StartupFailed?.Invoke(); };
                web.CoreWebView2.WebMessageReceived += (s, e) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                        var root = doc.RootElement;
                        var action = root.GetProperty("action").GetString();
                        // Actions that just read status reply synchronously; those that open
                        // dialogs, print or launch processes are queued with BeginInvoke so the
                        // message handler returns first.
                        if (action == "getWindowsUpdateStatus") { web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson()); return; }
                        if (action == "setWindowsAutoUpdate")
                        {
                            DesktopUpdate.AutoEnabled = root.GetProperty("enabled").GetBoolean();
                            web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson());
                            return;
                        }
                        if (action == "checkWindowsUpdate")
                        {
                            BeginInvoke(async () => await DesktopUpdate.CheckAsync(this, automatic: false));
                            return;
                        }
                        // Only the raw date strings are taken here; parsing and validation happen
                        // in the export method so their errors show up as a dialog.
                        if (action is "exportWorkshopXlsx" or "exportWorkshopPdf")
                        {
                            var fromExport = root.GetProperty("from").GetString() ?? "";
                            var toExport = root.GetProperty("to").GetString() ?? "";
                            BeginInvoke(() => ExportWorkshopReport(action == "exportWorkshopXlsx", fromExport, toExport));
                            return;
                        }
                        if (action is "printPosReport" or "exportPosXlsx")
                        {
                            var fromPos = root.GetProperty("from").GetString() ?? "";
                            var toPos = root.GetProperty("to").GetString() ?? "";
                            BeginInvoke(() => ExportPosReport(action == "exportPosXlsx", fromPos, toPos));
                            return;
                        }
                        if (action == "printPaymentReceipt")
                        {
                            var paymentId = root.GetProperty("paymentId").GetString() ?? "";
                            BeginInvoke(() => CashReceipts.Payment(this, db, paymentId));
                            return;
                        }
                        if (action == "printCashCut")
                        {
                            var sessionId = root.GetProperty("sessionId").GetString() ?? "";
                            BeginInvoke(() => CashReceipts.CashCut(this, db, sessionId));
                            return;
                        }
                        if (action == "openQuoteWhatsApp")
                        {
                            var phone = root.GetProperty("phone").GetString() ?? "";
                            var quoteMessage = root.GetProperty("message").GetString() ?? "";
                            // Every non-digit is dropped, so "+52 (55) 1234-5678" and "5512345678"
                            // end up differently only by the leading 52.
                            var digits = new string(phone.Where(char.IsDigit).ToArray());
                            // A ten-digit number is taken as a local Mexican number and gets the
                            // 52 country code: 5512345678 becomes 525512345678. Anything still
                            // outside 11 to 15 digits, or a message over 4000 characters, is
                            // rejected before WhatsApp is launched.
                            if (digits.Length == 10) digits = "52" + digits;
                            if (digits.Length is < 11 or > 15 || quoteMessage.Length > 4000)
                            { MessageBox.Show(this, "Verifica el teléfono y la cotización.", "WhatsApp"); return; }
                            BeginInvoke(() =>
                            {
                                // The phone is digits only and the text is percent-encoded, so
                                // neither can add extra query parameters or break the URI handed
                                // to the shell.
                                try { Process.Start(new ProcessStartInfo("whatsapp://send?phone=" + digits + "&text=" + Uri.EscapeDataString(quoteMessage)) { UseShellExecute = true }); }
                                catch (Exception warning) { MessageBox.Show(this, "No fue posible abrir WhatsApp Desktop. Comprueba que esté instalado y registrado en Windows. " + warning.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            });
                            return;
                        }
                        if (action == "openUsersDevices")
                        {
                            BeginInvoke(() =>
                            {
                                var allowed = AdminGate.Authorize(this);
                                // Every attempt is audited, granted or denied. If the audit entry
                                // cannot be written, the panel stays closed even for an authorized
                                // user.
                                try { new MotoTaller.LanApi.AuditStore().Log(null, null, "ADMIN_PANEL_ACCESS", "administration", "", "Local Windows access", allowed ? "SUCCESS" : "DENIED"); }
                                catch (Exception logError) { MessageBox.Show(this, "No se pudo registrar la auditoría: " + logError.Message); return; }
                                if (!allowed) return;
                                using var operators = new OperatorAdminForm();
                                operators.ShowDialog(this);
                            });
                            return;
                        }
                        if (action == "getWorkshopLogo") { web.CoreWebView2.PostWebMessageAsJson(WorkshopLogo.Status()); return; }
                        if (action is "importWorkshopLogo" or "removeWorkshopLogo" or "createWorkshopBackup" or "queueWorkshopRestore" or "configureThermalPrinter")
                        {
                            BeginInvoke(() =>
                            {
                                try
                                {
                                    if (action == "importWorkshopLogo") WorkshopLogo.Import(this);
                                    else if (action == "removeWorkshopLogo") WorkshopLogo.Remove(this);
                                    else if (action == "createWorkshopBackup") WorkshopBackups.BackupInteractive(this);
                                    else if (action == "queueWorkshopRestore") WorkshopBackups.QueueRestore(this);
                                    else ThermalPrinter.PreviewTest(this);
                                    // Logo status is sent back after any of these operations,
                                    // including backup and printer test, so the page reloads its
                                    // settings view.
                                    web.CoreWebView2.PostWebMessageAsJson(WorkshopLogo.Status());
                                }
                                catch (Exception operation) { MessageBox.Show(this, operation.Message, "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            });
                            return;
                        }
                        if (action == "openNetworkSettings")
                        {
                            BeginInvoke(() => { if (!AdminGate.Authorize(this)) return; using var network = new NetworkSetupForm(); network.ShowDialog(this); });
                            return;
                        }
                        if (action is "previewReceipt" or "previewDelivery")
                        {
                            var id = root.GetProperty("orderId").GetString() ?? "";
                            BeginInvoke(() => RepairReceipt.Preview(this, db, id, action == "previewDelivery"));
                            return;
                        }
                        // Any action not matched above goes to the local database unchanged, and
                        // its JSON reply is returned to the page as is.
                        var payload = db.Execute(e.WebMessageAsJson);
                        web.CoreWebView2.PostWebMessageAsJson(payload);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a missing "action" or other property, is sent back
                        // to the page as { ok: false, error } rather than escaping the handler.
                        web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                    }
                };
                // An ui.html next to the executable overrides the embedded page; the embedded Html
                // is only the fallback.
                var ui = Path.Combine(AppContext.BaseDirectory, "ui.html");
                if (File.Exists(ui))
                    web.CoreWebView2.Navigate(new Uri(ui).AbsoluteUri);
                else
                    web.NavigateToString(Html);
            }
            catch (Exception ex) { StartupFailed?.Invoke(); MessageBox.Show("No se pudo iniciar WebView2: " + ex.Message, "Dependencia faltante"); }
        };
    }

    /// <summary>
    /// The order differs from the workshop export: dates are checked, then authorization, then data
    /// is read before the save dialog, because the print path needs no file.
    /// </summary>
    void ExportPosReport(bool excel, string fromText, string toText)
    {
        try
        {
            // Dates must be exactly yyyy-MM-dd; any other form, or an empty string, ends in a
            // warning dialog rather than a partial report.
            if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                throw new ArgumentException("Selecciona fechas válidas para el reporte de ventas.");
            if (!AdminGate.Authorize(this)) return;
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente", "taller.sqlite");
            var data = PosReportExports.Read(path, from, to);
            if (excel)
            {
                using var dialog = new SaveFileDialog { Title = "Exportar ventas de mostrador a Excel", Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = "xlsx", AddExtension = true, OverwritePrompt = true, FileName = $"Ventas-GALSALIX-{from:yyyyMMdd}-{to:yyyyMMdd}.xlsx" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                PosReportExports.WriteXlsx(dialog.FileName, data);
                MessageBox.Show(this, $"Excel generado. Ventas: {data.Sales.Count}.", "Reporte de punto de venta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else PosReportExports.PrintPreview(this, data);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Reporte de punto de venta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The order is dates, then authorization, then the save location, then reading the database,
    /// so nothing is queried until a target file has been chosen.
    /// </summary>
    void ExportWorkshopReport(bool excel, string fromText, string toText)
    {
        try
        {
            if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                throw new ArgumentException("Selecciona las fechas de inicio y fin del reporte.");
            if (!AdminGate.Authorize(this)) return;

            var extension = excel ? "xlsx" : "pdf";
            using var saveDialog = new SaveFileDialog
            {
                Title = excel ? "Exportar reporte a Excel" : "Exportar reporte a PDF",
                Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                DefaultExt = extension,
                AddExtension = true,
                OverwritePrompt = true,
                FileName = $"Reporte-Taller-{from:yyyyMMdd}-{to:yyyyMMdd}.{extension}"
            };
            if (saveDialog.ShowDialog(this) != DialogResult.OK) return;

            // Same database file that ExportPosReport reads, under the per-user data folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente", "taller.sqlite");
            var data = ReportExports.Read(path, from, to);
            if (excel) ReportExports.WriteXlsx(saveDialog.FileName, data);
            else ReportExports.WritePdf(saveDialog.FileName, data);
            MessageBox.Show(this, $"Reporte generado correctamente. Órdenes: {data.Orders.Count}.", "Exportación completada", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "No se pudo exportar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
public sealed class MobileConflictException(string message) : Exception(message);
