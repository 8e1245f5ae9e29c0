/*
 * Runs an ASP.NET Core API that exposes workshop database actions over HTTPS. With LAN mode on, it
 * binds to a configured IPv4 address using a certificate from the Windows store; otherwise it
 * binds to localhost. A middleware lets health checks and local admin calls through; every other
 * request must carry a device token, which the audit store resolves to an operator, device and
 * role kept in HttpContext.Items. A device logs in with a password to get an eight-hour in-memory
 * session token, which /api/query requires along with the device token. Query actions are
 * whitelisted, then checked against role, per-operator permissions and the license before reaching
 * the database.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using MotoTaller.Cliente;
using MotoTaller.LanApi;
using System.Diagnostics;
using System.Threading.Tasks;

var builder = WebApplication.CreateBuilder(args);
// LAN mode is on only when the variable is exactly "1"; any other value keeps the server on
// localhost.
var lanEnabled = Environment.GetEnvironmentVariable("MOTOTALLER_LAN_ENABLE")=="1";
if(lanEnabled){
    var expected=Environment.GetEnvironmentVariable("MOTOTALLER_TLS_THUMBPRINT");
    var address=Environment.GetEnvironmentVariable("MOTOTALLER_LAN_ADDRESS");
    // Startup fails unless a thumbprint is set and the address parses as a non-loopback IPv4
    // address.
    if(string.IsNullOrWhiteSpace(expected)||!IPAddress.TryParse(address,out var ip)||IPAddress.IsLoopback(ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new InvalidOperationException("Configure certificado e IP privada del taller.");
    using var store=new X509Store(StoreName.My,StoreLocation.CurrentUser);store.Open(OpenFlags.ReadOnly);
    // The store search does not filter on certificate validity, so the private-key and date-window
    // checks here pick the first usable match.
    var cert=store.Certificates.Find(X509FindType.FindByThumbprint,expected,false).OfType<X509Certificate2>().FirstOrDefault(c=>c.HasPrivateKey&&c.NotAfter>DateTime.Now&&c.NotBefore<=DateTime.Now);
    if(cert==null)throw new InvalidOperationException("Certificado privado válido no encontrado en Windows.");
    builder.WebHost.ConfigureKestrel(options=>options.Listen(ip,5188,l=>l.UseHttps(cert)));
} else builder.WebHost.UseUrls("https://localhost:5188");
var app=builder.Build();
var db=new WorkshopDb();
var audit=new AuditStore();
var operatorPermissions=new OperatorPermissions();
// Sessions live only in memory, so a restart forces every device to log in again.
var activeSessions=new System.Collections.Concurrent.ConcurrentDictionary<string,(string Operator,string Device,DateTimeOffset Expiry)>();
var authPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","lan-api-token.txt");
Directory.CreateDirectory(Path.GetDirectoryName(authPath)!);
// The admin secret is made once from 32 random bytes as 64 hex characters, then reused across
// restarts from this file.
if(!File.Exists(authPath))File.WriteAllText(authPath,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
var adminSecret=File.ReadAllText(authPath).Trim();
// Despite its name, this returns true only when the caller is on loopback and also sends the admin
// secret in X-Device-Token; the length check lets FixedTimeEquals compare equal-sized arrays.
bool IsLoopback(HttpContext c){
    var remote=c.Connection.RemoteIpAddress;
    if(remote==null||!IPAddress.IsLoopback(remote))return false;
    var provided=Encoding.UTF8.GetBytes(c.Request.Headers["X-Device-Token"].ToString());
    var secret=Encoding.UTF8.GetBytes(adminSecret);
    return provided.Length==secret.Length&&CryptographicOperations.FixedTimeEquals(provided,secret);
}
app.Use(async(HttpContext ctx,Func<Task> next)=>{
    // Health checks and local admin calls skip device identification, so ctx.Items has no
    // "identity" entry for them.
    if(ctx.Request.Path==new PathString("/api/health")||IsLoopback(ctx)){await next();return;}
    var identity=audit.Identify(ctx.Request.Headers["X-Device-Token"].ToString());
    if(identity==null){ctx.Response.StatusCode=401;await ctx.Response.WriteAsJsonAsync(new { ok=false,message="Dispositivo no autorizado"});return;}
    ctx.Items["identity"]=identity.Value;await next();
});

app.MapGet("/api/health",()=>Results.Ok(new { ok=true,app="MotoTaller LAN",mode=lanEnabled?"lan-enabled":"loopback-development"}));
app.MapPost("/api/admin/operators",(HttpContext ctx,JsonElement request)=>{
    if(!IsLoopback(ctx))return Results.StatusCode(403);
    try{var token=audit.AddOperator(request.GetProperty("name").GetString()??"",request.GetProperty("role").GetString()??"");audit.Log(null,null,"OPERATOR_CREATE","operator",token,"Created from local admin","SUCCESS");return Results.Ok(new { ok=true,operatorApiToken=token});}
    catch(ArgumentException ex){return Results.BadRequest(new { ok=false,message=ex.Message});}
});
app.MapPost("/api/admin/pair",(HttpContext ctx,JsonElement request)=>{
    if(!IsLoopback(ctx))return Results.StatusCode(403);
    // The same token is returned under both deviceToken and pairingCode.
    try{var code=audit.Pair(request.GetProperty("operatorId").GetString()??"",request.GetProperty("name").GetString()??"");return Results.Ok(new { ok=true,deviceToken=code.Token,pairingCode=code.Token});}
    catch(ArgumentException ex){return Results.BadRequest(new { ok=false,message=ex.Message});}
});
app.MapPost("/api/auth/login",(HttpContext ctx,JsonElement request)=>{
    // Plain HTTP login is refused even when the device token is valid.
    if(!ctx.Request.IsHttps)return Results.StatusCode(403);
    var identity=ctx.Items["identity"] as (string op,string device,string role)?;
    if(identity==null)return Results.StatusCode(403);
    // A missing password becomes an empty string; anything over 256 characters is rejected before
    // it is checked.
    var password=request.TryGetProperty("password",out var p)?p.GetString()??"":"";
    if(password.Length>256)return Results.BadRequest(new{ok=false,message="Credenciales inválidas"});
    var ok=audit.CheckPassword(identity.Value.op,password);
    // Every attempt is audited, whether it succeeds or is denied.
    audit.Log(identity.Value.op,identity.Value.device,"DEVICE_LOGIN","operator",identity.Value.op,"Device login",ok?"SUCCESS":"DENIED");
    if(!ok)return Results.Unauthorized();
    // A SQLite failure while recording device activity is ignored, so the login still succeeds.
    try{audit.TouchDevice(identity.Value.device);}catch(Microsoft.Data.Sqlite.SqliteException){}
    var sessionToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    // The session is bound to this operator and device and expires eight hours from now in UTC.
    activeSessions[sessionToken]=(identity.Value.op,identity.Value.device,DateTimeOffset.UtcNow.AddHours(8));
    return Results.Ok(new{ok=true,operatorId=identity.Value.op,deviceId=identity.Value.device,role=identity.Value.role,sessionToken});
});

// Action names are matched ordinally, so case must match exactly.
var reads=new HashSet<string>(["desktopStatus","listCustomers","listMotorcycles","listOrders","listParts","listOrderNotes","listPayments","listOrderCosts","listOrderLabor","listOrderParts","listPhotos","getPhoto","getOrderLifecycle","getRepairTimeline"],StringComparer.Ordinal);
var writes=new HashSet<string>(["addCustomer","addMotorcycle","addOrder","addOrderNote","setOrderStatus","addPart","usePart","addLabor","addPayment","addPhoto","authorizeRepair","completeDelivery"],StringComparer.Ordinal);
// An unknown or empty role allows nothing. For example, MECHANIC may call usePart but not
// addCustomer, and only ADMIN has addPayment in this map.
bool Allowed(string role,string action)=>role switch{"ADMIN"=>reads.Contains(action)||writes.Contains(action),"EMPLOYEE"=>reads.Contains(action)||new[]{"addCustomer","addMotorcycle","addOrder","addOrderNote","addPhoto"}.Contains(action),"RECEPTIONIST"=>reads.Contains(action)||new[]{"addCustomer","addMotorcycle","addOrder","setOrderStatus","addPhoto","authorizeRepair","completeDelivery"}.Contains(action),"MECHANIC"=>reads.Contains(action)||new[]{"addOrderNote","setOrderStatus","usePart","addLabor","addPhoto"}.Contains(action),_=>false};
app.MapPost("/api/query",(HttpContext ctx,JsonElement request)=>{
    if(!request.TryGetProperty("action",out var a))return Results.BadRequest(new { ok=false,message="Acción requerida"});
    var action=a.GetString()??"";if(!reads.Contains(action)&&!writes.Contains(action))return Results.BadRequest(new { ok=false,message="Acción no habilitada"});
    // Local admin calls have no stored identity, so this falls back to a default tuple with null
    // fields, which also reach the audit log.
    var identity=ctx.Items["identity"] as (string op,string device,string role)? ?? default;
    var isAdmin=IsLoopback(ctx);
    if(!isAdmin){
        // A session token used from a different device or by a different operator than the device
        // token names is rejected, as is an expired one.
        if(!activeSessions.TryGetValue(ctx.Request.Headers["X-Session-Token"].ToString(),out var session)||session.Expiry<=DateTimeOffset.UtcNow||session.Operator!=identity.op||session.Device!=identity.device)return Results.Unauthorized();
    }
    if(!isAdmin)try{audit.TouchDevice(identity.device);}catch(Microsoft.Data.Sqlite.SqliteException){}
    // An expired license still allows reads; only write actions are blocked.
    if(writes.Contains(action)&&!LocalLicenseGuard.AllowMutations())return Results.Json(new{ok=false,message="Licencia vencida: solo consulta."},statusCode:403);
    // Reports whether any process with that name has a main window; each process handle is
    // disposed after the check.
    if(action=="desktopStatus"){var desktops=Process.GetProcessesByName("MotoTaller.Cliente");try{return Results.Ok(new { ok=true, open=desktops.Any(p=>p.MainWindowHandle!=IntPtr.Zero) });}finally{foreach(var p in desktops)p.Dispose();}}
    if(action=="addPayment"&&!isAdmin)return Results.StatusCode(403);
    // The role-based result is passed to the per-operator permissions as the third argument, and
    // every denial is audited.
    if(!isAdmin&&!operatorPermissions.Allowed(identity.op,action,Allowed(identity.role??"", action))){audit.Log(identity.op,identity.device,action,"workshop","","Permission denied","DENIED");return Results.StatusCode(403);}
    try
    {
        // Writes from devices go through ExecuteMobileCreate, while admin writes and all reads use
        // Execute; both receive the raw request JSON.
        var json=writes.Contains(action)&&!isAdmin?db.ExecuteMobileCreate(request.GetRawText()):db.Execute(request.GetRawText());
        // For writes, the audit entry records the result's "id" property when it exists.
        if(writes.Contains(action)){using var doc=JsonDocument.Parse(json);audit.Log(identity.op,identity.device,action,"workshop",doc.RootElement.TryGetProperty("id",out var id)?id.ToString():"","Action completed","SUCCESS");}
        return Results.Content(json,"application/json");
    }
    catch(MobileConflictException conflict){audit.Log(identity.op,identity.device,action,"workshop","","Concurrent status conflict","CONFLICT");return Results.Conflict(new { ok=false,code="CONFLICT",message=conflict.Message});}
    catch(Microsoft.Data.Sqlite.SqliteException sql) when(sql.SqliteErrorCode is 5 or 6){audit.Log(identity.op,identity.device,action,"workshop","","SQLite temporarily busy","RETRY");return Results.Json(new{ok=false,code="BUSY",message="La base de Windows está ocupada. El celular volverá a intentarlo."},statusCode:503);}
    catch(ArgumentException ex){audit.Log(identity.op,identity.device,action,"workshop","","Validation failed","ERROR");return Results.BadRequest(new { ok=false,code="VALIDATION",message=ex.Message});}
    catch(Exception){audit.Log(identity.op,identity.device,action,"workshop","","Action failed","ERROR");return Results.Json(new{ ok=false,code="TEMPORARY",message="La operación no pudo completarse. Se reintentará de forma segura."},statusCode:503);}
});
app.Run();
