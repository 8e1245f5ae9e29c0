/*
 * Decides whether the client may write data, based on a per-device licence state kept in memory
 * and saved as JSON. Current loads or creates that state on first use, starting an unsigned 15-day
 * local trial. RefreshAsync asks the licence server for a signed status and replaces the state
 * only if its RSA signature checks against a public key stored beside the executable. Once a
 * signature is stored, CanWrite and StatusJson use the signed fields instead of the local expiry.
 * Loading and replacing the shared state happen under the Gate lock.
 */
using System.Net.Http.Json;using System.Security.Cryptography;using System.Text;using System.Text.Json;
namespace MotoTaller.Cliente;
public static class GalsalixLicense
{
    /// <summary>
    /// The Signed fields keep the server's strings exactly as received, because ValidSignature
    /// rebuilds the payload from them. expiresUtc is a parsed or local copy that the signature does
    /// not cover.
    /// </summary>
    private sealed class State{public string device{get;set;}="";public DateTime createdUtc{get;set;}public DateTime expiresUtc{get;set;}public string expiresSigned{get;set;}="";public string serverSigned{get;set;}="";public string statusSigned{get;set;}="";public string signature{get;set;}="";public DateTime lastVerifiedUtc{get;set;}}
    private static readonly string Dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente");
    private static readonly string FileName=Path.Combine(Dir,"galsalix-license-state.json");
    private static readonly HttpClient Client=new(){Timeout=TimeSpan.FromSeconds(8)};
    private static State? state;
    private static readonly object Gate=new();

    private static State Current()
    {
        // Load errors are swallowed, so a missing or corrupt file falls through to creating fresh
        // state.
        lock(Gate){if(state!=null)return state;Directory.CreateDirectory(Dir);try{state=JsonSerializer.Deserialize<State>(File.ReadAllText(FileName));}catch{}
        // The device id is the lowercase hex SHA-256 of a fixed prefix plus the Windows
        // MachineGuid, which is 64 characters. If no MachineGuid is found, it is a random
        // 32-character GUID. A stored id shorter than 18 characters is replaced, which also
        // restarts the 15-day trial.
        if(state==null||state.device.Length<18){string? raw=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography","MachineGuid",null)?.ToString();string device=string.IsNullOrWhiteSpace(raw)?Guid.NewGuid().ToString("N"):Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("GALSALIX-Windows-v1:"+raw))).ToLowerInvariant();state=new State{device=device,createdUtc=DateTime.UtcNow,expiresUtc=DateTime.UtcNow.AddDays(15)};Save();}return state;}
    }
    /// <summary>
    /// Writing to a temp file and then moving it means a crash mid-write does not truncate the
    /// state file. The method saves the static field, so callers must assign state first.
    /// </summary>
    private static void Save(){string tmp=FileName+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(state));File.Move(tmp,FileName,true);}
    private static bool ValidSignature(State s)
    {
        if(string.IsNullOrEmpty(s.signature))return false;
        try
        {
            string publicKey=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"license-public.pem"));
            using RSA rsa=RSA.Create();rsa.ImportFromPem(publicKey);
            // The fields are joined with newlines in this fixed order; the signature only verifies
            // over exactly this byte string.
            string payload=s.device+"\n"+s.statusSigned+"\n"+s.expiresSigned+"\n"+s.serverSigned;
            return rsa.VerifyData(Encoding.UTF8.GetBytes(payload),Convert.FromBase64String(s.signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        }catch{return false;}
    }
    public static bool CanWrite
    {
        get
        {
            State s=Current();
            // With no signature yet, the local trial applies and writing is allowed until the
            // stored local expiry.
            if(string.IsNullOrEmpty(s.signature))return DateTime.UtcNow<s.expiresUtc;
            if(!ValidSignature(s))return false;
            // A signed status other than permanent or trial, or an expiry that will not parse,
            // denies writing.
            try{DateTime exp=DateTime.Parse(s.expiresSigned,null,System.Globalization.DateTimeStyles.AdjustToUniversal);return s.statusSigned=="permanent"||(s.statusSigned=="trial"&&DateTime.UtcNow<exp);}catch{return false;}
        }
    }
    public static string StatusJson()
    {
        // Remaining days round up: 2.1 days left reports 3. Permanent licences report 0, and so do
        // expired ones.
        State s=Current();bool perm=ValidSignature(s)&&s.statusSigned=="permanent";DateTime exp=s.expiresUtc;if(ValidSignature(s)&&DateTime.TryParse(s.expiresSigned,null,System.Globalization.DateTimeStyles.AdjustToUniversal,out DateTime signed))exp=signed;int days=perm?0:Math.Max(0,(int)Math.Ceiling((exp-DateTime.UtcNow).TotalDays));
        return JsonSerializer.Serialize(new{ok=true,device=s.device,status=perm?"permanent":CanWrite?"trial":"expired",daysRemaining=days,expiresUtc=exp,lastVerifiedUtc=s.lastVerifiedUtc,readOnly=!CanWrite});
    }
    public static async Task RefreshAsync()
    {
        State s=Current();
        // The reply must contain ok, expiresUtc, serverUtc, status and signature. A missing
        // property or a bad date throws, the exception is swallowed, and the current state stays
        // as it was.
        try{using HttpResponseMessage reply=await Client.PostAsJsonAsync("https://license-server.example/licencias/index.php?api=check",new{device=s.device,os="windows",version="0.15.12"});reply.EnsureSuccessStatusCode();using JsonDocument document=JsonDocument.Parse(await reply.Content.ReadAsStringAsync());var root=document.RootElement;if(root.GetProperty("ok").GetBoolean()){var next=new State{device=s.device,createdUtc=s.createdUtc,expiresSigned=root.GetProperty("expiresUtc").GetString()??"",serverSigned=root.GetProperty("serverUtc").GetString()??"",statusSigned=root.GetProperty("status").GetString()??"",signature=root.GetProperty("signature").GetString()??""};next.expiresUtc=DateTime.Parse(next.expiresSigned,null,System.Globalization.DateTimeStyles.AdjustToUniversal);
        if(!ValidSignature(next))return;
        // lastVerifiedUtc is set only after a signature passes.
        lock(Gate){next.lastVerifiedUtc=DateTime.UtcNow;state=next;Save();}}}catch(Exception){}
    }
    public static async Task PostEventAsync(string eventName)
    {
        // The reply is never inspected, and network errors are ignored.
        var s=Current();try{using HttpResponseMessage reply=await Client.PostAsJsonAsync("https://license-server.example/licencias/index.php?api=event",new{device=s.device,os="windows",version="0.15.12",eventName=eventName});}catch{}
    }
}
