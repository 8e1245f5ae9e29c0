/*
 * Hosts the workshop web interface inside a WebView2 control and acts as the bridge between that
 * page and the desktop side. The page sends JSON messages with an "action" field. The window
 * answers some itself: license, update, device and logo status, dialogs, exports and printing. It
 * sends every other action to WorkshopDb.Execute, but only after a license check. Shown handlers
 * run background chores after the window appears: the license refresh, the first update check, the
 * first-run network setup and starting the LAN server. A four-hour timer repeats the update check.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MotoTaller.LanApi;
namespace MotoTaller.Cliente;
/// <summary>
/// Main form; all replies to the page go through web.CoreWebView2.PostWebMessageAsJson, so they can
/// only be sent once the Load handler has created the WebView2 core.
/// </summary>
public sealed class MainWindow:Form{
 /// <summary>
 /// Kept in a field so the FormClosed handler can detach the same delegate from the static
 /// DesktopUpdate.StatusChanged event.
 /// </summary>
 private System.Action<string,int>? updateStatusHandler;
 private readonly WebView2 web=new(){Dock=DockStyle.Fill};
 /// <summary>
 /// Shared by the generic action path (db.Execute) and by the receipt, cash-cut and order-preview
 /// helpers.
 /// </summary>
 private readonly WorkshopDb db=new();
 /// <summary>
 /// 4*60*60*1000 = 14,400,000 ms, so the timer re-runs the silent update check every four hours.
 /// </summary>
 private readonly System.Windows.Forms.Timer updateTimer=new(){Interval=4*60*60*1000};
 /// <summary>
 /// Raised from NavigationCompleted on each successful navigation, not only the first one.
 /// </summary>
 public event Action? Ready;
 /// <summary>
 /// Raised when WebView2 setup throws or when any navigation fails.
 /// </summary>
 public event Action? StartupFailed;
 /// <summary>
 /// Fallback page used when no ui.html is present. Its message listener identifies replies by key:
 /// "id" means a customer was saved, "data" means the customer list, and "orders" means stats. Database
 /// responses must keep these shapes, and any reply with ok false is shown as an error.
 /// </summary>
 const string Html="<!doctype html><html lang='es'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>Sistema Taller</title><style>\n*{box-sizing:border-box}body{margin:0;background:#f4f6fa;color:#162333;font-family:Segoe UI,Arial,sans-serif}.shell{display:flex;min-height:100vh}aside{width:255px;background:#142539;color:#fff;padding:28px 16px}h2{font-size:23px;margin:0 0 6px}aside p{color:#a5b5c6;margin:0 0 35px}.nav{width:100%;text-align:left;background:none;color:#cbd6e1;border:0;padding:15px;border-radius:10px;font-size:15px;cursor:pointer}.nav.active,.nav:hover{background:#304a62;color:white}main{flex:1;padding:32px 40px}header{display:flex;justify-content:space-between;align-items:center;margin-bottom:28px}h1{font-size:29px;margin:0}.tag{color:#497a58;background:#e2f2e6;padding:10px 14px;border-radius:18px}.grid{display:grid;grid-template-columns:repeat(4,minmax(150px,1fr));gap:16px}.card,.panel{background:white;border-radius:15px;padding:24px;box-shadow:0 4px 16px #12243a0b}.card span{color:#657387}.number{font-size:34px;font-weight:700;margin-top:18px}.panel{margin-top:22px}button.primary{background:#ee7923;color:white;border:0;border-radius:9px;padding:12px 20px;font-weight:600;cursor:pointer}input{padding:12px;border:1px solid #cbd4dd;border-radius:8px;font-size:15px;margin:8px 8px 8px 0}table{width:100%;border-collapse:collapse}th,td{text-align:left;padding:13px;border-bottom:1px solid #edf0f5}th{color:#6d7985}.muted{color:#6d7985}.hidden{display:none}#message{min-height:24px;color:#ac431a}@media(max-width:1100px){.grid{grid-template-columns:repeat(2,1fr)}aside{width:205px}main{padding:25px}}\n</style></head><body><div class='shell'><aside><h2>🏍 Sistema Taller</h2><p>Cliente · versión inicial</p><button class='nav active' onclick=\"go('inicio',this)\">▣  Panel principal</button><button class='nav' onclick=\"go('clientes',this)\">♙  Clientes</button><button class='nav' onclick=\"go('otros',this)\">⚙  Próximos módulos</button></aside><main><header><h1 id='heading'>Panel principal</h1><span class='tag'>● Base de datos local</span></header><div id='inicio'><div class='grid'><div class='card'><span>Clientes</span><div class='number' id='nCustomers'>0</div></div><div class='card'><span>Motocicletas</span><div class='number' id='nMotorcycles'>0</div></div><div class='card'><span>Órdenes</span><div class='number' id='nOrders'>0</div></div><div class='card'><span>Refacciones</span><div class='number' id='nParts'>0</div></div></div><div class='panel'><h2>Bienvenido</h2><p class='muted'>Primera etapa del sistema de escritorio. La información se guarda en esta computadora, no en el servidor del otro cliente.</p></div></div><div id='clientes' class='hidden'><div class='panel'><h2>Registrar cliente</h2><input id='name' maxlength='150' placeholder='Nombre completo'><input id='phone' maxlength='40' placeholder='Teléfono'><button class='primary' onclick='saveCustomer()'>Guardar cliente</button><p id='message'></p></div><div class='panel'><h2>Clientes registrados</h2><table><thead><tr><th>Nombre</th><th>Teléfono</th><th>Fecha</th></tr></thead><tbody id='rows'></tbody></table></div></div><div id='otros' class='hidden'><div class='panel'><h2>En desarrollo</h2><p>Recepción, motocicletas, órdenes de trabajo, inventario, cobros, API Wi-Fi y punto de venta.</p></div></div></main></div><script>\nconst pending={};function send(obj){window.chrome.webview.postMessage(obj)}\nfunction go(id,btn){for(const x of ['inicio','clientes','otros'])document.getElementById(x).classList.toggle('hidden',x!==id);document.querySelectorAll('.nav').forEach(x=>x.classList.remove('active'));btn.classList.add('active');document.getElementById('heading').textContent=id==='inicio'?'Panel principal':id==='clientes'?'Clientes':'Próximos módulos';refresh()}\nfunction saveCustomer(){const name=document.getElementById('name').value.trim(),phone=document.getElementById('phone').value.trim();if(name.length<2){document.getElementById('message').textContent='Ingresa un nombre válido';return}send({action:'addCustomer',name,phone})}\nfunction refresh(){send({action:'stats'});send({action:'listCustomers'})}\nfunction escapeHtml(s){return String(s).replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]))}\nwindow.chrome.webview.addEventListener('message',ev=>{let j=ev.data;if(!j.ok){document.getElementById('message').textContent=j.error||'Error';return}if('id' in j){document.getElementById('name').value='';document.getElementById('phone').value='';document.getElementById('message').textContent='Cliente guardado';refresh()}if('data' in j){document.getElementById('rows').innerHTML=j.data.map(x=>'<tr><td>'+escapeHtml(x.Name)+'</td><td>'+escapeHtml(x.Phone)+'</td><td>'+escapeHtml(x.Created.slice(0,10))+'</td></tr>').join('')||'<tr><td colspan=3>No hay clientes registrados</td></tr>'}if('orders' in j){for(const [key,target] of [['customers','nCustomers'],['motorcycles','nMotorcycles'],['orders','nOrders'],['parts','nParts']])document.getElementById(target).textContent=j[key]}});refresh();\n</script></body></html>";
 public MainWindow(){Text="Centro de Servicio GALSALIX · Gestión del taller";Width=1280;Height=820;MinimumSize=new System.Drawing.Size(940,610);StartPosition=FormStartPosition.CenterScreen;Controls.Add(web);updateStatusHandler=(_,_)=>{
   // BeginInvoke needs a live window handle, so status changes that arrive before the handle
   // exists or after disposal are dropped.
   if(IsDisposed||!IsHandleCreated){return;}
   // The catch covers the race where the form is disposed between the check above and the
   // BeginInvoke call; the inner check covers disposal before the queued call runs.
   try{BeginInvoke(new Action(()=>{if(!IsDisposed&&web.CoreWebView2!=null){web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson());}}));}catch(ObjectDisposedException){}
 };
 DesktopUpdate.StatusChanged+=updateStatusHandler;
 // The static event would otherwise keep a reference to this closed form and call into it later;
 // the timer is stopped and disposed here.
 FormClosed+=delegate{if(updateStatusHandler!=null){DesktopUpdate.StatusChanged-=updateStatusHandler;}updateTimer.Stop();updateTimer.Dispose();};
 updateTimer.Tick+=async delegate{await DesktopUpdate.CheckAsync(this,true);};updateTimer.Start();
 // The Shown handlers are async, so after their first await they run interleaved; the delays below
 // stagger the update check and the network prompt behind this license refresh.
 Shown+=async delegate{await GalsalixLicense.RefreshAsync();if(!IsDisposed&&web.CoreWebView2!=null){web.CoreWebView2.PostWebMessageAsJson(GalsalixLicense.StatusJson());}};
 // First silent update check, about 4.3 seconds after the window appears; the timer covers later
 // checks.
 Shown+=async delegate{await Task.Delay(4300);if(!IsDisposed)await DesktopUpdate.CheckAsync(this,true);};
 // Runs only when no network configuration has been saved; the 1.6 second delay lets the window
 // settle first, and closing the form during the delay cancels the prompt.
 Shown+=async delegate{if(NetworkSetup.Read()!=null)return;await Task.Delay(1600);if(IsDisposed)return;if(NetworkSetup.Candidates().Any())
  {
   // The admin check comes before the setup dialog; if it is refused, nothing further happens
   // until the next start.
   if(!AdminGate.Authorize(this))return;using var setup=new NetworkSetupForm();setup.ShowDialog(this);
  }
  else{MessageBox.Show(this,"Conecta esta computadora a la red Wi-Fi privada del taller y abre Configuración > Configurar red de este equipo.\n\nLa instalación de Windows ya está terminada; el acceso de los celulares espera a que exista una red privada.","Preparar Wi-Fi del taller",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
  // Read again because the setup dialog may have just written the configuration.
  var info=NetworkSetup.Read();
  // The device and QR form is offered only when a configuration now exists, ServerHealthy passes
  // for it and the user answers Yes.
  if(info!=null&&NetworkSetup.ServerHealthy(info)&&MessageBox.Show(this,"Esta computadora ya puede recibir las conexiones seguras de celulares.\n\n¿Quieres crear los usuarios y mostrar el QR de vinculación ahora?","Conexión del taller lista",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){using var devices=new OperatorAdminForm();devices.ShowDialog(this);}
 };
 // The LAN server starts only if the saved Ip and Prefix still match one of the current candidate
 // networks. It runs on a worker thread so the UI is not blocked. Startup failures are appended
 // with a round-trip timestamp to lan-start-errors.txt in the configuration folder, and any error
 // while writing that log is swallowed.
 Shown+=delegate{var info=NetworkSetup.Read();if(info!=null && NetworkSetup.Candidates().Any(x=>x.Ip==info.Ip&&x.Prefix==info.Prefix))Task.Run(()=>{try{NetworkSetup.StartServer(info);}catch(Exception ex){try{Directory.CreateDirectory(Path.GetDirectoryName(NetworkSetup.ConfigFile)!);File.AppendAllText(Path.Combine(Path.GetDirectoryName(NetworkSetup.ConfigFile)!,"lan-start-errors.txt"),DateTime.Now.ToString("O")+" "+ex.Message+Environment.NewLine);}catch{}}});};
 // A per-user data folder under LocalApplicationData is created and passed to the environment,
 // which must exist before EnsureCoreWebView2Async; web messages are then switched on.
 Load+=async delegate{try{var userData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","WebView2");Directory.CreateDirectory(userData);var env=await CoreWebView2Environment.CreateAsync(null,userData);await web.EnsureCoreWebView2Async(env);web.CoreWebView2.Settings.IsWebMessageEnabled=true;
 web.CoreWebView2.NavigationCompleted+=(sender,args)=>{ if(args.IsSuccess)Ready?.Invoke(); else StartupFailed?.Invoke(); };
 // Message router: a missing "action" property throws, and the outer catch returns it as
 // {ok:false,error}. Each handled action posts its reply and returns, so only unmatched actions
 // reach the license gate and db.Execute.
 web.CoreWebView2.WebMessageReceived+=(s,e)=>{try{using var doc=JsonDocument.Parse(e.WebMessageAsJson);var root=doc.RootElement;string action=root.GetProperty("action").GetString()!;
  // Only devices that are both Active and Online are listed, so paired and recent are true in
  // every entry sent.
  if(action=="getConnectedDevices"){var devices=new AuditStore().ListDevices().Where(v=>v.Active&&v.Online).Select(v=>new{name=v.Device,paired=v.Active,recent=v.Online,status=v.Status}).ToArray();web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{devices}));return;}
  if(action=="getGalsalixLicenseStatus"){web.CoreWebView2.PostWebMessageAsJson(GalsalixLicense.StatusJson());return;}
  // The refresh is queued with BeginInvoke so this handler returns immediately; the status is
  // posted after the await unless the form was disposed.
  if(action=="refreshGalsalixLicense"){BeginInvoke(new Action(async()=>{await GalsalixLicense.RefreshAsync();if(!IsDisposed&&web.CoreWebView2!=null){web.CoreWebView2.PostWebMessageAsJson(GalsalixLicense.StatusJson());}}));return;}
  if(action=="getWindowsUpdateStatus"){web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson());return;}
  // GetBoolean throws if "enabled" is missing or not a boolean, which the outer catch turns into
  // an error reply.
  if(action=="setWindowsAutoUpdate"){DesktopUpdate.AutoEnabled=root.GetProperty("enabled").GetBoolean();web.CoreWebView2.PostWebMessageAsJson(DesktopUpdate.StatusJson());return;}
  if(action=="checkWindowsUpdate"){BeginInvoke(new Action(async()=>{await DesktopUpdate.CheckAsync(this,false);}));return;}
  // The dates are passed as raw text; ExportWorkshopReport validates them on the UI thread after
  // this handler returns.
  if(action=="exportWorkshopXlsx" || action=="exportWorkshopPdf"){var from=root.GetProperty("from").GetString()??"";var to=root.GetProperty("to").GetString()??"";BeginInvoke(new Action(()=>ExportWorkshopReport(action=="exportWorkshopXlsx",from,to)));return;}
  if(action=="printPosReport" || action=="exportPosXlsx"){var from=root.GetProperty("from").GetString()??"";var to=root.GetProperty("to").GetString()??"";BeginInvoke(new Action(()=>ExportPosReport(action=="exportPosXlsx",from,to)));return;}
  if(action=="printPaymentReceipt"){var paymentId=root.GetProperty("paymentId").GetString()??"";BeginInvoke(new Action(()=>CashReceipts.Payment(this,db,paymentId)));return;}
  if(action=="printCashCut"){var sessionId=root.GetProperty("sessionId").GetString()??"";BeginInvoke(new Action(()=>CashReceipts.CashCut(this,db,sessionId)));return;}
   // The phone is reduced to digits and a 10-digit number gets the 52 prefix, e.g. "(55)
   // 1234-5678" becomes 5512345678 and then 525512345678, which is 12 digits. The number must be
   // 11 to 15 digits and the message at most 4000 characters.
   if(action=="openQuoteWhatsApp"){var phone=root.GetProperty("phone").GetString()??"";var quoteMessage=root.GetProperty("message").GetString()??"";var digits=new string(phone.Where(char.IsDigit).ToArray());if(digits.Length==10)digits="52"+digits;if(digits.Length<11||digits.Length>15||quoteMessage.Length>4000){MessageBox.Show(this,"Verifica el teléfono y la cotización.","WhatsApp");return;}
    BeginInvoke(new Action(()=>{try{Process.Start(new ProcessStartInfo($"whatsapp://send?phone={digits}&text={Uri.EscapeDataString(quoteMessage)}"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,"No fue posible abrir WhatsApp Desktop. Comprueba que esté instalado y registrado en Windows. "+ex.Message,"WhatsApp",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}));return;}
  if(action=="openUsersDevices"){BeginInvoke(new Action(()=>{
   // The access attempt is audited as SUCCESS or DENIED before the result is checked; if the audit
   // write fails, the panel stays closed even for an authorized user.
   var ok=AdminGate.Authorize(this);try{new AuditStore().Log(null,null,"ADMIN_PANEL_ACCESS","administration","","Local Windows access",ok?"SUCCESS":"DENIED");}catch(Exception ex){MessageBox.Show(this,"No se pudo registrar la auditoría: "+ex.Message);return;}if(!ok)return;using var f=new OperatorAdminForm();f.ShowDialog(this);}));return;}
  if(action=="getWorkshopLogo"){web.CoreWebView2.PostWebMessageAsJson(WorkshopLogo.Status());return;}
  // After any of these actions, the logo status is posted back so the page can refresh; exceptions
  // from the helpers are shown as a warning instead of becoming a JSON error.
  if(action is "importWorkshopLogo" or "removeWorkshopLogo" or "createWorkshopBackup" or "queueWorkshopRestore" or "restoreInventoryOnly" or "configureThermalPrinter"){BeginInvoke(new Action(()=>{try{if(action=="importWorkshopLogo")WorkshopLogo.Import(this);else if(action=="removeWorkshopLogo")WorkshopLogo.Remove(this);else if(action=="createWorkshopBackup")WorkshopBackups.BackupInteractive(this);else if(action=="queueWorkshopRestore")WorkshopBackups.QueueRestore(this);else if(action=="restoreInventoryOnly")InventoryRestore.Interactive(this); else ThermalPrinter.PreviewTest(this);web.CoreWebView2.PostWebMessageAsJson(WorkshopLogo.Status());}catch(Exception ex){MessageBox.Show(this,ex.Message,"Configuración",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}));return;}
  if(action=="openNetworkSettings"){BeginInvoke(new Action(()=>{if(!AdminGate.Authorize(this))return;using var f=new NetworkSetupForm();f.ShowDialog(this);}));return;}
  if(action=="previewReceipt"||action=="previewDelivery"){var id=root.GetProperty("orderId").GetString()??"";BeginInvoke(new Action(()=>RepairReceipt.Preview(this,db,id,action=="previewDelivery")));return;}
  // When CanWrite is false, only read-style actions pass: names starting with "list" or "get" plus
  // the listed report actions. For example, "listCustomers" reaches the database but "addCustomer"
  // receives the expired-evaluation error. The actions handled above return before this point, so
  // they are not affected.
  if(!GalsalixLicense.CanWrite&&action is not null&&!(action.StartsWith("list",StringComparison.Ordinal)||action.StartsWith("get",StringComparison.Ordinal)||action is "stats" or "cashSummary" or "cashHistory" or "workshopReport" or "filteredReport" or "supplierReport" or "partPurchasingReport" or "posReport" or "adminAudit")){web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{ok=false,error="Evaluación vencida. Puedes consultar y exportar tus datos; solicita la activación permanente."}));return;}
  // Any other action is sent as the raw JSON to WorkshopDb.Execute, and its result is posted as
  // is; any exception in the router becomes {ok:false,error:message}.
  web.CoreWebView2.PostWebMessageAsJson(db.Execute(e.WebMessageAsJson));}catch(Exception ex){web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{ok=false,error=ex.Message}));}};
 // A ui.html file next to the executable takes priority over the built-in Html page; any failure
 // during setup raises StartupFailed and shows the error text.
 var appUi=Path.Combine(AppContext.BaseDirectory,"ui.html");if(File.Exists(appUi))web.CoreWebView2.Navigate(new Uri(appUi).AbsoluteUri);else web.NavigateToString(Html);}catch(Exception ex){StartupFailed?.Invoke();MessageBox.Show("No se pudo iniciar WebView2: "+ex.Message,"Dependencia faltante");}};}
 /// <summary>
 /// Validates both dates, asks for admin authorization and reads the sales data from taller.sqlite;
 /// it then either saves an .xlsx file through a save dialog or opens a print preview.
 /// </summary>
 void ExportPosReport(bool excel,string fromText,string toText)
 {
  // Both dates must match yyyy-MM-dd exactly under the invariant culture; otherwise the
  // ArgumentException message is shown by the catch below.
  try{if(!DateOnly.TryParseExact(fromText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var from)||!DateOnly.TryParseExact(toText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var to))throw new ArgumentException("Selecciona fechas válidas para el reporte de ventas.");
   if(!AdminGate.Authorize(this))return;
   // The data is read before the save dialog opens, so it is loaded even if the user then cancels
   // the dialog.
   var dbPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","taller.sqlite");var data=PosReportExports.Read(dbPath,from,to);
   if(excel){using var dialog=new SaveFileDialog{Title="Exportar ventas de mostrador a Excel",Filter="Excel (*.xlsx)|*.xlsx",DefaultExt="xlsx",AddExtension=true,OverwritePrompt=true,FileName=$"Ventas-GALSALIX-{from:yyyyMMdd}-{to:yyyyMMdd}.xlsx"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;PosReportExports.WriteXlsx(dialog.FileName,data);MessageBox.Show(this,$"Excel generado. Ventas: {data.Sales.Count}.","Reporte de punto de venta",MessageBoxButtons.OK,MessageBoxIcon.Information);}
   else PosReportExports.PrintPreview(this,data);
  }catch(Exception ex){MessageBox.Show(this,ex.Message,"Reporte de punto de venta",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
 /// <summary>
 /// Same date and admin checks as the sales export, but the target file is chosen before any data
 /// is read, and the writer is picked by the excel flag.
 /// </summary>
 void ExportWorkshopReport(bool excel,string fromText,string toText)
 {
  try{
   if(!DateOnly.TryParseExact(fromText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var from)||!DateOnly.TryParseExact(toText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var to))throw new ArgumentException("Selecciona las fechas de inicio y fin del reporte.");
   if(!AdminGate.Authorize(this))return;
   // The default file name embeds both dates as yyyyMMdd, and the extension, filter and title
   // follow the excel flag.
   var extension=excel?"xlsx":"pdf";using var dialog=new SaveFileDialog{Title=excel?"Exportar reporte a Excel":"Exportar reporte a PDF",Filter=excel?"Excel (*.xlsx)|*.xlsx":"PDF (*.pdf)|*.pdf",DefaultExt=extension,AddExtension=true,OverwritePrompt=true,FileName=$"Reporte-Taller-{from:yyyyMMdd}-{to:yyyyMMdd}.{extension}"};
   if(dialog.ShowDialog(this)!=DialogResult.OK)return;
   var dbPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","taller.sqlite");
   var data=ReportExports.Read(dbPath,from,to);
   if(excel)ReportExports.WriteXlsx(dialog.FileName,data);else ReportExports.WritePdf(dialog.FileName,data);
   MessageBox.Show(this,$"Reporte generado correctamente. Órdenes: {data.Orders.Count}.","Exportación completada",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }catch(Exception ex){MessageBox.Show(this,ex.Message,"No se pudo exportar",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
}
/// <summary>
/// Exception type that only carries a message; it is not thrown or caught anywhere in this file.
/// </summary>
public sealed class MobileConflictException:Exception{public MobileConflictException(string message):base(message){}}
