/*
 * Prepares this Windows computer so that phones on the same private network can reach a local
 * HTTPS server, then launches that server and checks it. The form lists active private IPv4
 * addresses from Candidates. The chosen address goes to Configure, which makes or reuses a
 * self-signed certificate and saves the address, prefix and thumbprint to a JSON file.
 * InstallFirewall then asks for administrator rights to add an inbound rule for the address's
 * subnet. StartServer passes the saved settings to the server process and accepts it only once a
 * health request, pinned to that certificate's SHA-256, answers as expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
namespace MotoTaller.Cliente;
public static class NetworkSetup
{
    /// <summary>
    /// The same port is used for the firewall rule, the TCP probe and every health URL.
    /// </summary>
    public const int Port = 5188;
    public static string ConfigFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","lan-binding.json");
    /// <summary>
    /// Returns null both when the file is missing and when it cannot be read or parsed, so callers
    /// cannot tell those cases apart.
    /// </summary>
    public static LanSettings? Read()
    {
        if(!File.Exists(ConfigFile))return null;
        try { return JsonSerializer.Deserialize<LanSettings>(File.ReadAllText(ConfigFile)); }
        catch { return null; }
    }
    public static bool PrivateIp(IPAddress ip){var b=ip.GetAddressBytes();return ip.AddressFamily==AddressFamily.InterNetwork&&(b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168));}
    /// <summary>
    /// Only interfaces that are up and of type Ethernet or Wi-Fi are used. An interface with
    /// several private addresses yields one entry per address.
    /// </summary>
    public static List<(string Interface,string Ip,int Prefix)> Candidates()
    {
        var result=new List<(string,string,int)>();
        foreach(var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(n.OperationalStatus!=OperationalStatus.Up||(n.NetworkInterfaceType!=NetworkInterfaceType.Ethernet&&n.NetworkInterfaceType!=NetworkInterfaceType.Wireless80211))continue;
            foreach(var a in n.GetIPProperties().UnicastAddresses)
            {
                if(!PrivateIp(a.Address))continue;
                // Mono does not implement PrefixLength; the prefix is the count of bits set in the mask.
                var prefix=a.IPv4Mask.GetAddressBytes().Sum(b=>Convert.ToString(b,2).Count(c=>c=='1'));
                if(prefix is>0 and<=30)result.Add((n.Name,a.Address.ToString(),prefix));
            }
        }
        return result;
    }
    /// <summary>
    /// Returns null for a blank thumbprint, or when no matching certificate has a private key and
    /// is valid at this moment.
    /// </summary>
    public static X509Certificate2? Certificate(string? thumbprint)
    {
        if(string.IsNullOrWhiteSpace(thumbprint))return null;
        using var store=new X509Store(StoreName.My,StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint,thumbprint,false).OfType<X509Certificate2>()
            .FirstOrDefault(x=>x.HasPrivateKey&&x.NotAfter>DateTime.Now&&x.NotBefore<=DateTime.Now);
    }
    /// <summary>
    /// Throws unless the address parses as an IP, because it is placed in the subject alternative
    /// name.
    /// </summary>
    public static X509Certificate2 CreateCertificate(string address)
    {
        using var store=new X509Store(StoreName.My,StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // A stored certificate for this exact subject is reused only if it has more than 30 days
        // left, so a repeated setup does not add a new one each time.
        var existing=store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x=>x.Subject=="CN="+address&&
            x.HasPrivateKey&&x.NotAfter>DateTime.Now.AddDays(30)&&x.NotBefore<=DateTime.Now);
        if(existing!=null)return existing;
        using var key=RSA.Create(3072);
        var request=new CertificateRequest("CN="+address,key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") },false));
        var san=new SubjectAlternativeNameBuilder();san.AddIpAddress(IPAddress.Parse(address));request.CertificateExtensions.Add(san.Build());
        // Backdating the start by five minutes means the new certificate already passes the
        // NotBefore check in Certificate.
        using var generated=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddYears(2));
        var password=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Round-tripping through a PFX with PersistKeySet keeps the private key with the stored
        // entry, so later lookups by thumbprint still find HasPrivateKey true.
        using var certificate=new X509Certificate2(generated.Export(X509ContentType.Pfx,password),password,X509KeyStorageFlags.UserKeySet|X509KeyStorageFlags.PersistKeySet|X509KeyStorageFlags.Exportable);
        store.Add(certificate);
        // Returns the copy read back from the store rather than the disposed in-memory one.
        return store.Certificates.Find(X509FindType.FindByThumbprint,certificate.Thumbprint,false).OfType<X509Certificate2>().First(x=>x.HasPrivateKey);
    }
    /// <summary>
    /// Uppercase hex of SHA-256 over the DER bytes. ServerHealthy compares it without regard to
    /// case.
    /// </summary>
    public static string PublicFingerprint(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));
    public static string Subnet(string ip,int prefix)
    {
        var bytes=IPAddress.Parse(ip).GetAddressBytes();
        // The int can turn negative when the first byte is 128 or more, but the cast to uint below
        // keeps the same bits.
        var value=(bytes[0]<<24)|(bytes[1]<<16)|(bytes[2]<<8)|bytes[3];
        var mask=prefix==0?0u:uint.MaxValue<<(32-prefix);
        var network=BitConverter.GetBytes(((uint)value)&mask);
        // Makes the bytes big-endian, which is the order the IPAddress constructor expects.
        if(BitConverter.IsLittleEndian)Array.Reverse(network);
        return new IPAddress(network)+"/"+prefix;
    }
    public static void Configure(string ip,int prefix)
    {
        // Checks the pair against the live interfaces, so a stale or typed-in address is refused
        // before anything is written.
        if(!Candidates().Any(x=>x.Ip==ip&&x.Prefix==prefix))throw new InvalidOperationException("La dirección elegida no corresponde a una red local activa.");
        // The certificate is stored before the settings file, so the saved thumbprint already
        // exists in the store.
        var cert=CreateCertificate(ip);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        var settings=new LanSettings(ip,prefix,cert.Thumbprint);
        File.WriteAllText(ConfigFile,JsonSerializer.Serialize(settings));
    }
    public static bool InstallFirewall(string ip,int prefix)
    {
        var subnet=Subnet(ip,prefix);
        // Fails unless some connection profile is Private. Any older rule with the same name is
        // removed first, so reruns replace it. The new rule admits only the local subnet to this
        // address and port. Doubled braces are literal braces in the interpolated string.
        var script=$@"
$ErrorActionPreference='Stop'
$rule='ControlDigitalMotoTaller-LAN-5188'
$network=Get-NetConnectionProfile | Where-Object {{ $_.NetworkCategory -eq 'Private' }}
if(-not $network){{throw 'La computadora no tiene red privada.'}}
$old=Get-NetFirewallRule -Name $rule -ErrorAction SilentlyContinue
if($old){{ $old | Remove-NetFirewallRule -ErrorAction Stop }}
New-NetFirewallRule -Name $rule -DisplayName 'MotoTaller - acceso LAN HTTPS' -Enabled True -Profile Private -Direction Inbound -Action Allow -Protocol TCP -LocalPort {Port} -LocalAddress '{IPAddress.Parse(ip)}' -RemoteAddress '{subnet}' -EdgeTraversalPolicy Block -ErrorAction Stop | Out-Null
";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
        var encoded=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        // The runas verb needs UseShellExecute, and it triggers the Windows elevation prompt.
        var psi=new ProcessStartInfo("powershell.exe"){Arguments="-NoProfile -ExecutionPolicy Bypass -EncodedCommand "+encoded,UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Normal};
        using var p=Process.Start(psi)??throw new InvalidOperationException("No se pudo solicitar permiso de Windows.");
        p.WaitForExit();
        // Blocks until the elevated script ends. Any error stops the script under
        // ErrorActionPreference Stop, so only exit code 0 counts as success.
        return p.ExitCode==0;
    }
    public static bool ServerRunning(string ip)
    {
        // Any listener on the port counts as running. A connection that takes longer than 350 ms,
        // or an exception, gives false.
        try { using var c=new TcpClient(); return c.ConnectAsync(ip,Port).Wait(350)&&c.Connected; }
        catch { return false; }
    }
    public static bool ServerHealthy(LanSettings settings)
    {
        try
        {
            var certificate=Certificate(settings.Thumbprint);
            if(certificate==null)return false;
            var fingerprint=PublicFingerprint(certificate);
            // The server's certificate is pinned to the locally stored one by its SHA-256 hash,
            // not by chain trust.
            using var handler=new HttpClientHandler{ServerCertificateCustomValidationCallback=(_,presented,_,_)=>presented!=null&&
                string.Equals(Convert.ToHexString(SHA256.HashData(presented.RawData)),fingerprint,StringComparison.OrdinalIgnoreCase)};
            using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(2)};
            var text=client.GetStringAsync($"https://{settings.Ip}:{Port}/api/health").GetAwaiter().GetResult();
            using var doc=JsonDocument.Parse(text);
            // All three fields must match. A field of the wrong JSON type throws, and the catch
            // below turns that into false.
            return doc.RootElement.TryGetProperty("ok",out var ok)&&ok.GetBoolean()&&
                doc.RootElement.TryGetProperty("app",out var s)&&s.GetString()=="MotoTaller LAN"&&
                doc.RootElement.TryGetProperty("mode",out var mode)&&mode.GetString()=="lan-enabled";
        }
        catch{return false;}
    }
    public static string StartServer(LanSettings info)
    {
        // An open port that fails the health check means something else holds it, so this throws
        // rather than starting a second server.
        if(ServerRunning(info.Ip))
            return ServerHealthy(info)
                ? "Servidor HTTPS seguro ya está ejecutándose."
                : throw new InvalidOperationException($"El puerto {Port} está ocupado por un servidor o certificado diferente.");
        var basePath=AppContext.BaseDirectory;
        // Fallback to the build output five folders above the base directory, used when no LanApi
        // folder sits beside the application.
        var source=Path.GetFullPath(Path.Combine(basePath,"..","..","..","..","..","MotoTaller.LanApi","bin","Release","net8.0"));
        var published=Path.Combine(basePath,"LanApi");
        var folder=Directory.Exists(published)?published:source;
        var exe=Path.Combine(folder,"MotoTaller.LanApi.exe");
        var dll=Path.Combine(folder,"MotoTaller.LanApi.dll");
        if(!File.Exists(exe)&&!File.Exists(dll))throw new FileNotFoundException("Falta el servidor LAN en la instalación.");
        // A native executable is preferred. Otherwise the DLL is run through dotnet, with its path
        // quoted.
        var psi=File.Exists(exe)?new ProcessStartInfo(exe):new ProcessStartInfo("dotnet","\""+dll+"\"");
        psi.WorkingDirectory=folder;psi.UseShellExecute=false;psi.CreateNoWindow=true;
        // These variables carry the chosen address and certificate thumbprint to the server
        // process.
        psi.Environment["MOTOTALLER_LAN_ENABLE"]="1";
        psi.Environment["MOTOTALLER_LAN_ADDRESS"]=info.Ip;
        psi.Environment["MOTOTALLER_TLS_THUMBPRINT"]=info.Thumbprint;
        using var p=Process.Start(psi)??throw new InvalidOperationException("No se pudo iniciar el servidor.");
        // There are up to 28 attempts with a 350 ms pause between them, plus up to 2 s per health
        // request. An early exit of the process fails at once instead of waiting out the loop; a
        // server still unhealthy after the last attempt is stopped so it does not hold the port.
        for(var i=0;i<28;i++)
        {
            if(p.HasExited)throw new InvalidOperationException("El servidor LAN terminó inesperadamente.");
            if(ServerHealthy(info))return "Servidor HTTPS validado en https://"+info.Ip+":"+Port;
            Thread.Sleep(350);
        }
        if(!p.HasExited)p.Kill();
        throw new InvalidOperationException("El servidor no respondió con el certificado HTTPS esperado.");
    }
}
/// <summary>
/// The dialog where the user picks the local network and runs the whole setup.
/// </summary>
public sealed class NetworkSetupForm:Form
{
    /// <summary>
    /// Picks the address saved earlier. Failing that, it picks the only candidate on an interface
    /// with an IPv4 gateway, then a lone candidate. Otherwise it returns -1.
    /// </summary>
    private int PreferredInterface()
    {
        var configured=NetworkSetup.Read();
        if(configured!=null)
        {
            var index=candidates.FindIndex(x=>x.Ip==configured.Ip);
            if(index>=0)return index;
        }
        // Collects every IPv4 address of up interfaces that have a real IPv4 gateway, skipping
        // 0.0.0.0.
        var gateway=NetworkInterface.GetAllNetworkInterfaces()
            .Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.GetIPProperties().GatewayAddresses
                .Any(g=>g.Address.AddressFamily==AddressFamily.InterNetwork&&!g.Address.Equals(IPAddress.Any)))
            .SelectMany(n=>n.GetIPProperties().UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork)
                .Select(a=>a.Address.ToString()))
            .ToHashSet(StringComparer.Ordinal);
        var withGateway=candidates.Select((x,i)=>(x,i)).Where(x=>gateway.Contains(x.x.Ip)).ToList();
        return withGateway.Count==1?withGateway[0].i:candidates.Count==1?0:-1;
    }
    readonly ComboBox interfaces=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,Height=38};
    readonly Label status=new(){Dock=DockStyle.Top,Height=155,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};
    readonly Button apply=new(){Text="Preparar esta computadora y conectar celulares",Dock=DockStyle.Top,Height=47};
    /// <summary>
    /// Field initializers run before the constructor body, so this list is filled by the time
    /// PreferredInterface is called.
    /// </summary>
    readonly List<(string Interface,string Ip,int Prefix)> candidates=NetworkSetup.Candidates();
    public NetworkSetupForm()
    {
        Text="Red local y conexión con celulares";Width=570;Height=355;StartPosition=FormStartPosition.CenterParent;MinimizeBox=false;MaximizeBox=false;
        var intro=new Label{Dock=DockStyle.Top,Height=65,Text="Activa HTTPS y autoriza únicamente los celulares conectados al Wi-Fi privado de este taller. Windows pedirá permiso de administrador.",Padding=new Padding(12)};
        // With Dock Top, the control added last docks highest, so the intro shows first and the
        // status label shows last.
        Controls.Add(status);Controls.Add(apply);Controls.Add(interfaces);Controls.Add(intro);
        foreach(var c in candidates)interfaces.Items.Add($"{c.Interface} — {c.Ip}/{c.Prefix}");
        // The first entry is the default choice, and it is replaced when PreferredInterface finds
        // a better match.
        if(candidates.Count>0)interfaces.SelectedIndex=0;var preferred=PreferredInterface();if(preferred>=0)interfaces.SelectedIndex=preferred;
        apply.Enabled=candidates.Count>0;
        var existing=NetworkSetup.Read();
        status.Text=existing==null?
            "Sin configurar en esta computadora.":
            $"Configuración guardada: https://{existing.Ip}:{NetworkSetup.Port}\n"+
            "Para cambiar de computadora, ejecuta esta opción en el equipo nuevo.";
        // The firewall wait and the server start run off the UI thread; the form stays open
        // until they end.
        var running=false;FormClosing+=(_,e)=>e.Cancel|=running;
        apply.Click+=async(_,_)=>
        {
            try
            {
                // Disabling the button and setting the running flag stop a second click or a close
                // while the setup is in progress.
                apply.Enabled=false;running=true;
                if(interfaces.SelectedIndex<0)throw new InvalidOperationException("Selecciona la red local.");
                var selected=candidates[interfaces.SelectedIndex];
                // Runs on the UI thread, including any RSA key generation.
                NetworkSetup.Configure(selected.Ip,selected.Prefix);
                // The elevated wait runs on its own thread. The code after each await resumes on
                // the UI thread, so it can update the status label and show message boxes.
                if(!await Task.Factory.StartNew(()=>NetworkSetup.InstallFirewall(selected.Ip,selected.Prefix),TaskCreationOptions.LongRunning))
                    throw new InvalidOperationException("Windows no confirmó la regla del firewall.");
                // Reads back the file that Configure has just written, so the server gets exactly
                // the saved thumbprint.
                var info=NetworkSetup.Read()!;
                status.Text="Red y certificado preparados.\n"+await Task.Factory.StartNew(()=>NetworkSetup.StartServer(info),TaskCreationOptions.LongRunning)+
                    "\nAhora abre Usuarios y dispositivos para generar el QR del celular.";
                MessageBox.Show(this,status.Text,"Conexión de celulares",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex)
            {
                // Any failed step ends up here, and the steps after it are skipped.
                MessageBox.Show(this,ex.Message,"Configuración de red",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            finally{apply.Enabled=true;running=false;}
        };
    }
}
