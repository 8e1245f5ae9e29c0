/*
 * Checks a remote manifest for a newer client build, downloads and verifies the signed zip, and
 * installs it from a separate copy of the executable. CheckAsync fetches the manifest and
 * VerifyManifest checks its RSA-PSS signature. DownloadSignedPackageAsync stages the zip under
 * Store\Packages, then LaunchAgent copies the executable to a runner folder and starts it with a
 * JSON job file before the form closes. ApplyJob reads that job, verifies the package again, waits
 * for the old process to exit and stops the LAN server. It then extracts with path checks and
 * replaces files, keeping a backup for rollback. Status text and percentage flow through
 * UpdateStatus into LastStatus, Progress and StatusChanged.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;

namespace MotoTaller.Cliente;

public static class DesktopUpdate
{
    public const string CurrentVersion = "0.15.0";
    /// <summary>
    /// Only this number is compared with the manifest's versionCode to decide whether an update is
    /// newer; the version string is just shown to the user.
    /// </summary>
    public const int CurrentCode = 17;
    public const string ManifestUrl = "https://updates.example/downloads/windows-release.json";
    public const string ReleasesBase = "https://updates.example/downloads/";
    private const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwFAxYTTyhlc31xrXguzgF+J4vFv1xNpsERXqlJ83Wi49yBe3uP/Ahd7YmwlsnoEwiwRtPIG2xVRHqWCD6nK8nYVDLQBdNbt851/MStaelwDzVcnAAplwDZte0kuMUn7dwBmN9jctczm5aD8+NdUV4wO+h+4aPecmK02/aRfF6PEj0uTpVTEzAXtdYWZvj+1JwGkYkV2eElwk5JO1re1gGiD/xFTEPo0PiScZom4GGKqdnpaIsRVU55ZulhjnOV+hb1MT0ahLkoofBIZDSBYCtxiELr8Di8Y9Sek/Nnpb5d6vcKjVv4Vg8r36VBP7C9qnEgkwYB1IXoImSiavJ9EhPQqLEHtQdFrstymo4U3/oLMRSR45+Q4CUgxF8R/K3Y1ZPsE5CKzqdSVczRtVSVsxkfk1SEp6yLGIfpFQCoPxk+RHhPjb/soz2EXLX+vZMW8el3InBwX7M5iwoj1KCQXJs6/kRScCLOTy7DAod4QvDiBVMB0l+OpmX9wltsdbZ5H1AgMBAAE=";
    /// <summary>
    /// One client serves the manifest request and every package request, so a single request may
    /// run up to four hours before it is cancelled.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(240) };
    /// <summary>
    /// A single slot means only one check or download runs at a time; CheckAsync takes it without
    /// waiting.
    /// </summary>
    private static readonly SemaphoreSlim CheckLock = new(1, 1);
    /// <summary>
    /// Raised with the status text and a 0–100 percentage on every status change, including once
    /// per buffer read during a download.
    /// </summary>
    public static event Action<string,int>? StatusChanged;
    public static string LastStatus { get; private set; } = "Actualización no comprobada.";
    public static int Progress { get; private set; }
    public static string Store => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente", "WindowsUpdates");
    public static string ConfigFile => Path.Combine(Store, "preferences.json");
    /// <summary>
    /// Reading falls back to true when the file is missing, cannot be parsed, or lacks an "auto"
    /// key. Writing stores {"auto":value} as UTF-8 without a BOM and publishes a status message.
    /// </summary>
    public static bool AutoEnabled { get { try { if (File.Exists(ConfigFile)) using (var d=JsonDocument.Parse(File.ReadAllText(ConfigFile))) return !d.RootElement.TryGetProperty("auto", out var v)||v.GetBoolean(); } catch {} return true; } set { Directory.CreateDirectory(Store); File.WriteAllText(ConfigFile, JsonSerializer.Serialize(new { auto=value }), new UTF8Encoding(false)); UpdateStatus(value?"Actualizaciones automáticas activadas.":"Actualizaciones automáticas desactivadas."); } }
    /// <summary>
    /// The percentage is clamped, so a caller passing 150 reports 100 and -5 reports 0.
    /// </summary>
    private static void UpdateStatus(string text, int percentage=0){LastStatus=text;Progress=Math.Clamp(percentage,0,100);StatusChanged?.Invoke(LastStatus,Progress);}
    public static string StatusJson()=>JsonSerializer.Serialize(new{available=true,currentVersion=CurrentVersion,automatic=AutoEnabled,message=LastStatus,progress=Progress});
    /// <summary>
    /// System.Text.Json matches property names case-sensitively by default, so these lower-case
    /// names must equal the JSON keys exactly.
    /// </summary>
    public sealed class Manifest { public string version { get; set; } = ""; public int versionCode { get; set; } public string filename { get; set; } = ""; public long sizeBytes { get; set; } public string sha256 { get; set; } = ""; public string signature { get; set; } = ""; public string notes { get; set; } = ""; public bool published { get; set; } }

    public static bool VerifyManifest(Manifest m)
    {
        // Accepts only published manifests with a positive code and a package between 10,000 and
        // 350,000,000 bytes.
        if (!m.published || m.versionCode <= 0 || m.sizeBytes < 10_000 || m.sizeBytes > 350_000_000) return false;
        if (!Version.TryParse(m.version, out var version) || version.Major < 0) return false;
        // The hash must be 64 upper-case hex digits, the same form Convert.ToHexString produces,
        // because VerifyPackage compares the two strings ordinally.
        if (!Regex.IsMatch(m.sha256, @"\A[A-F0-9]{64}\z")) return false;
        if (!Regex.IsMatch(m.filename, @"\AMotoTaller-Cliente-Windows-[0-9]+\.[0-9]+\.[0-9]+\.zip\z")) return false;
        // The regex allows only three numeric parts, and this check ties the file name to the
        // signed version. For example, version "0.16.0" requires
        // "MotoTaller-Cliente-Windows-0.16.0.zip".
        if (!m.filename.Contains("-" + m.version + ".zip", StringComparison.Ordinal)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signed text is the five fields plus a literal "true" for published, each
            // separated by a newline, and the signer must produce exactly this layout.
            var canonical = $"{m.version}\n{m.versionCode}\n{m.filename}\n{m.sizeBytes}\n{m.sha256}\ntrue";
            // A bad key, bad base64 or malformed signature throws and is caught below, so every
            // error ends in false rather than an exception.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(m.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch { return false; }
    }
    public static bool VerifyPackage(string path, Manifest m)
    {
        // The manifest is checked again and the file length compared before hashing, so a
        // wrong-sized file is rejected without reading it.
        if (!VerifyManifest(m) || !File.Exists(path) || new FileInfo(path).Length != m.sizeBytes) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)) == m.sha256;
    }

    private static bool PackagedInstallation() =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "ui.html")) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, "LanApi", "MotoTaller.LanApi.exe")) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, "MotoTaller.Cliente.exe"));

    public static async Task CheckAsync(Form owner, bool automatic)
    {
        // Automatic checks respect the stored preference, while manual checks always proceed.
        if (automatic && !AutoEnabled) return;
        if (!PackagedInstallation())
        {
            UpdateStatus("El actualizador se activa en la versión portátil instalada.");
            if (!automatic) MessageBox.Show(owner, LastStatus, "Actualizaciones");
            return;
        }
        // A zero timeout makes this a non-blocking try. When it fails the method returns before
        // the try, so the finally never releases a slot it did not take.
        if (!await CheckLock.WaitAsync(0))
        {
            if (!automatic) MessageBox.Show(owner, "Ya se está comprobando o descargando una actualización.", "Actualizaciones");
            return;
        }
        try
        {
            UpdateStatus("Buscando una versión nueva en Hostinger...");
            // The Unix-seconds query string makes each request URL distinct. The size limit is
            // checked on the Content-Length header and again on the text, because the header may
            // be absent.
            Manifest m; using (var response = await Client.GetAsync(ManifestUrl + "?check=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), HttpCompletionOption.ResponseContentRead)) { response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength is > 25_000) throw new InvalidOperationException("Manifiesto más grande de lo esperado."); var text=await response.Content.ReadAsStringAsync(); if (text.Length>25_000) throw new InvalidOperationException("Manifiesto inválido."); m=JsonSerializer.Deserialize<Manifest>(text) ?? throw new InvalidDataException("No se recibió la versión."); }
            if (!VerifyManifest(m)) throw new InvalidDataException("La firma digital del servidor no es válida. No se instalará nada.");
            // Example: with CurrentCode 17, a manifest code of 17 reports up to date and 18
            // continues to download.
            if (m.versionCode <= CurrentCode) { UpdateStatus("MotoTaller Cliente "+CurrentVersion+" está actualizado.",100); if(!automatic)MessageBox.Show(owner,LastStatus,"Actualizaciones",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            // A zip already staged from an earlier run is reused when it still verifies, and the
            // download is skipped.
            var stage=Path.Combine(Store,"Packages"); Directory.CreateDirectory(stage); var zipPath=Path.Combine(stage,m.filename); if(!VerifyPackage(zipPath,m)) await DownloadSignedPackageAsync(m,zipPath);
            UpdateStatus("Versión " + m.version + " descargada y validada. Lista para instalar.",100);
            var ready=MessageBox.Show(owner,$"La versión {m.version} está lista.\n\n{m.notes}\n\nPara instalarla se cerrará el programa y se reiniciará el servidor local. Los datos, usuarios, contraseñas y vinculaciones permanecerán guardados.\n\n¿Instalar y reiniciar ahora?","Actualización de MotoTaller",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
            if(ready != DialogResult.Yes){UpdateStatus("La versión " + m.version + " está lista. Instálala desde Configuración cuando termines.",100);return;}
            // The agent is started before the form closes; it waits for this process to exit
            // before touching any files.
            LaunchAgent(m,zipPath); UpdateStatus("Instalando actualización al cerrar el programa...",100); owner.Close();
        }
        catch(Exception ex) { UpdateStatus("No se pudo comprobar o descargar: " + ex.Message); if(!automatic)MessageBox.Show(owner,LastStatus,"Actualizaciones",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        finally { CheckLock.Release(); }
    }

    private static async Task DownloadSignedPackageAsync(Manifest m, string zipPath)
    {
        // A leftover partial file from an earlier call is removed, so resuming happens only
        // between mirrors and attempts within this call.
        string tmp=zipPath+".downloading"; if(File.Exists(tmp))File.Delete(tmp);
        try { var url=ReleasesBase+Uri.EscapeDataString(m.filename);
            for(int attempt=1;attempt<=8;attempt++)
            {
                Exception? last=null;
                // Mirror 0 sends a GET to the file URL and mirror 1 POSTs the file name as a form
                // field to the download script. A successful transfer breaks out before mirror 1
                // runs.
                for(int mirror=0;mirror<2;mirror++)
                {
                    try {
                        // A partial file larger than the expected size cannot be resumed and is
                        // discarded, so this request starts from zero.
                        long offset=File.Exists(tmp)?new FileInfo(tmp).Length:0; if(offset>m.sizeBytes){File.Delete(tmp);offset=0;}
                        using var req=new HttpRequestMessage(mirror==0?HttpMethod.Get:HttpMethod.Post,mirror==0?url:ReleasesBase+"windows-download.php");
                        if(mirror!=0)req.Content=new FormUrlEncodedContent(new Dictionary<string,string>{{"file",m.filename}});
                        if(offset>0)req.Headers.Range=new RangeHeaderValue(offset,null);
                        using var response=await Client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead);
                        // When resuming, anything other than 206 means the body would start from
                        // byte zero, and appending it would corrupt the file.
                        if(offset>0 && response.StatusCode!=HttpStatusCode.PartialContent) throw new IOException("El servidor no confirmó la reanudación.");
                        if(!response.IsSuccessStatusCode) throw new IOException("La descarga no está disponible en este momento.");
                        using var input=await response.Content.ReadAsStreamAsync(); using var output=new FileStream(tmp,offset>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,128*1024,true);
                        // Example: 50,000,000 of 200,000,000 bytes reports 25%. The value is
                        // capped at 99 so that 100 appears only after validation.
                        var buffer=new byte[128*1024]; long got=offset; while(true){UpdateStatus("Descargando actualización "+m.version+"...",(int)Math.Min(99,got*100/Math.Max(m.sizeBytes,1)));int r=await input.ReadAsync(buffer);if(r==0)break;await output.WriteAsync(buffer.AsMemory(0,r));got+=r;}
                        break;
                    }
                    catch(Exception ex){last=ex;}
                }
                // Errors are rethrown only when the file is still the wrong size. A complete file
                // goes on to hash verification even if a mirror reported an error.
                if((File.Exists(tmp)?new FileInfo(tmp).Length:0)!=m.sizeBytes && last!=null) throw last;
                if(VerifyPackage(tmp,m)) {File.Move(tmp,zipPath,true);return;}
                // A file that fails verification is discarded and the next attempt starts from
                // zero. The waits grow from 1.5 s up to 12 s on attempt 8.
                File.Delete(tmp); await Task.Delay(1500*attempt);
            }
            throw new IOException("TIMEOUT");
        }
        finally { if(File.Exists(tmp)) { try{File.Delete(tmp);}catch{} } }
    }

    private static void LaunchAgent(Manifest m, string path)
    {
        // The package is verified again because it may have changed since the download check.
        if(!VerifyPackage(path,m)) throw new InvalidDataException("La firma del paquete dejó de ser válida.");
        var app=Path.Combine(AppContext.BaseDirectory,"MotoTaller.Cliente.exe"); var target=Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // The update is applied from a copy outside the install folder, so the running file is not
        // one of the files being replaced.
        var runner=Path.Combine(Store,"Runner","MotoTallerUpdater.exe"); Directory.CreateDirectory(Path.GetDirectoryName(runner)!); File.Copy(app,runner,true);
        // Comparing hashes confirms the copy is complete before it is started.
        using(var a=File.OpenRead(app))using(var b=File.OpenRead(runner)) if(!SHA256.HashData(a).SequenceEqual(SHA256.HashData(b))) throw new IOException("No se pudo preparar el instalador de actualizaciones.");
        // The job carries the full manifest so the agent can verify the package itself, plus this
        // PID so it can wait for this process to exit.
        var job=new Job{manifest=m,zipPath=path,targetFolder=target,parentPid=Environment.ProcessId};
        var jobFile=Path.Combine(Store,"job-"+Guid.NewGuid().ToString("N")+".json"); File.WriteAllText(jobFile,JsonSerializer.Serialize(job),new UTF8Encoding(false));
        // The job path is quoted so folders containing spaces arrive as one argument.
        _=Process.Start(new ProcessStartInfo(runner){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(runner), Arguments="--apply-update \"" + jobFile + "\""}) ?? throw new IOException("No se pudo iniciar el instalador.");
    }

    /// <summary>
    /// Returns 0 on success and 1 on any failure; every step is appended with an ISO timestamp to
    /// last-update.log.
    /// </summary>
    public static int ApplyJob(string jobFile)
    {
        Directory.CreateDirectory(Store); var log=Path.Combine(Store,"last-update.log"); void L(string text)=>File.AppendAllText(log,DateTime.Now.ToString("O")+" "+text+Environment.NewLine);
        try {
            // A named mutex in the session's Local namespace stops two agents from installing at
            // once. If it cannot be taken, the throw happens before the inner finally, so no
            // release is attempted.
            L("Iniciando instalador independiente."); using var mutex=new Mutex(false,@"Local\LanbeLiaMotoTallerWindowsUpdateV1"); if(!mutex.WaitOne(0))throw new InvalidOperationException("Ya se está instalando una actualización.");
            try {
                var job=JsonSerializer.Deserialize<Job>(File.ReadAllText(jobFile)) ?? throw new InvalidDataException("Instrucciones inválidas.");
                var install=Path.GetFullPath(job.targetFolder).TrimEnd(Path.DirectorySeparatorChar);
                // Test jobs may only target folders below the temp test root.
                if(job.testOnly){var testRoot=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"MotoTaller-Updater-Tests")).TrimEnd(Path.DirectorySeparatorChar);if(!install.StartsWith(testRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Las pruebas solo están permitidas en una carpeta temporal.");}
                if(!File.Exists(Path.Combine(install,"MotoTaller.Cliente.exe")) || !File.Exists(Path.Combine(install,"ui.html"))) throw new InvalidOperationException("Carpeta de instalación no reconocida.");
                var packages=Path.GetFullPath(Path.Combine(Store,"Packages")).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                // A trailing separator is appended so that, for example, a sibling folder named
                // "Packages2" does not pass the prefix test.
                if(!Path.GetFullPath(job.zipPath).StartsWith(packages,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Paquete fuera de la carpeta verificada.");
                if(!VerifyPackage(job.zipPath,job.manifest)) throw new InvalidDataException("Firma o SHA-256 no válidos.");
                // GetProcessById throws ArgumentException when the process has already exited,
                // which counts as closed. A process still running after 90 seconds aborts the
                // install before any file changes.
                try{if(!Process.GetProcessById(job.parentPid).WaitForExit(90000)) throw new TimeoutException("El programa no se cerró. No se hicieron cambios.");}catch(ArgumentException){}
                StopOwnedLanApi(install,L);
                var stage=Path.Combine(Store,"Extracted",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
                var files=ExtractChecked(job.zipPath,stage);
                // Entry names use '/' separators, which is why the LanApi path is compared with a
                // forward slash.
                if(!files.Contains("MotoTaller.Cliente.exe",StringComparer.OrdinalIgnoreCase)||!files.Contains("ui.html",StringComparer.OrdinalIgnoreCase)||!files.Any(s=>string.Equals(s,"LanApi/MotoTaller.LanApi.exe",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("La actualización no incluye todos los componentes.");
                var backup=Path.Combine(Store,"Backups",DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
                var replaced=new List<string>();
                try
                {
                    foreach(var rel in files)
                    {
                        var dst=Path.Combine(install,rel.Replace('/',Path.DirectorySeparatorChar));
                        var src=Path.Combine(stage,rel.Replace('/',Path.DirectorySeparatorChar));
                        var old=Path.Combine(backup,rel.Replace('/',Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        if(File.Exists(dst)) { Directory.CreateDirectory(Path.GetDirectoryName(old)!); File.Copy(dst,old,true); }
                        // The name is recorded before the copy, so a copy that fails partway is
                        // also rolled back.
                        replaced.Add(rel); File.Copy(src,dst,true);
                    }
                    L("ARCHIVOS_ACTUALIZADOS="+replaced.Count+" VERSION="+job.manifest.version);
                }
                catch
                {
                    L("Error instalando; restaurando los archivos anteriores.");
                    foreach(var rel in replaced.AsEnumerable().Reverse())
                    {
                        var dst=Path.Combine(install,rel.Replace('/',Path.DirectorySeparatorChar));
                        var old=Path.Combine(backup,rel.Replace('/',Path.DirectorySeparatorChar));
                        // With no backup, the file did not exist before and is deleted. Each
                        // restore failure is logged, and the loop continues with the remaining
                        // files.
                        try{if(File.Exists(old))File.Copy(old,dst,true);else if(File.Exists(dst))File.Delete(dst);}catch(Exception re){L("RESTAURACION_FALLIDA "+rel+" "+re.Message);}
                    }
                    // The rethrow reaches the outer catch, which logs the error, shows it and
                    // returns 1.
                    throw;
                }
                finally { try{Directory.Delete(stage,true);}catch{} }
                var exe=Path.Combine(install,"MotoTaller.Cliente.exe");
                if(!job.testOnly){_=Process.Start(new ProcessStartInfo(exe){WorkingDirectory=install,UseShellExecute=true}) ?? throw new InvalidOperationException("La instalación terminó pero no se pudo reiniciar.");}else L("TEST_ONLY: archivos actualizados sin abrir la aplicación.");
                L("Actualización aplicada y programa reiniciado.");
                // The job file is deleted only on success; after a failure it is left in place.
                try{File.Delete(jobFile);}catch{}
                return 0;
            }
            finally { mutex.ReleaseMutex(); }
        }
        catch(Exception ex)
        {
            L("FALLO: "+ex);
            var abs=Path.GetFullPath(jobFile);
            // Job files under the temp test root skip the dialog, so test runs do not block.
            if(!abs.StartsWith(Path.GetFullPath(Path.Combine(Path.GetTempPath(),"MotoTaller-Updater-Tests"))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                MessageBox.Show("No fue posible aplicar la actualización.\n"+ex.Message+"\n\nRegistro: "+log,"Actualización de MotoTaller",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns entry paths with '/' separators, in archive order, after extracting each file into
    /// stage.
    /// </summary>
    private static List<string> ExtractChecked(string path,string stage)
    {
        var files=new List<string>(); long total=0;
        using var archive=ZipFile.OpenRead(path);
        // At most 500 entries are accepted.
        if(archive.Entries.Count>500) throw new InvalidDataException("Demasiados archivos en el paquete.");
        foreach(var entry in archive.Entries)
        {
            var name=entry.FullName.Replace('\\','/'); bool dir=name.EndsWith('/'); var clean=dir?name.TrimEnd('/'):name;
            // Rejects absolute paths, drive colons, empty segments, and "." or ".." segments; for
            // example "LanApi/../x" fails here.
            if(clean.Length>240 || clean.StartsWith('/') || clean.Contains(':') || clean.Contains("//") || clean.Split('/').Any(x=>x==".."||x=="."||x.Length==0)) throw new InvalidDataException("Ruta insegura dentro del paquete.");
            // The upper 16 bits hold the Unix file mode, and a type of 0xA000 marks a symbolic
            // link.
            if((entry.ExternalAttributes>>16 & 0xF000)==0xA000) throw new InvalidDataException("Enlaces simbólicos no permitidos.");
            if(dir) continue;
            // The sum of declared uncompressed sizes is capped at 750,000,000 bytes.
            total+=entry.Length; if(total>750_000_000)throw new InvalidDataException("La extracción excede el tamaño permitido.");
            var dest=Path.GetFullPath(Path.Combine(stage,name.Replace('/',Path.DirectorySeparatorChar)));
            // Resolving the full path and checking it stays inside stage is a second guard beyond
            // the segment checks.
            if(!dest.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta fuera del instalador.");
            // Duplicates are compared case-insensitively, so "UI.html" and "ui.html" are treated
            // as clashing.
            if(files.Contains(name,StringComparer.OrdinalIgnoreCase))throw new InvalidDataException("Archivos duplicados en la actualización.");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest,false); files.Add(name);
        }
        return files;
    }

    private static void StopOwnedLanApi(string install, Action<string> log)
    {
        var expected=Path.GetFullPath(Path.Combine(install,"LanApi","MotoTaller.LanApi.exe"));
        foreach(var p in Process.GetProcessesByName("MotoTaller.LanApi"))
        {
            try {
                // Only processes whose executable is this install's LanApi are touched. Processes
                // whose module path cannot be read are skipped.
                string? actual; try{actual=p.MainModule?.FileName;}catch(System.ComponentModel.Win32Exception){continue;} if(actual==null || !string.Equals(Path.GetFullPath(actual),expected,StringComparison.OrdinalIgnoreCase)) continue;
                log("Deteniendo servidor LAN de esta instalación: "+p.Id);
                // A graceful close gets 3.5 seconds, after which the whole process tree is killed
                // and given 7 more seconds.
                if(!p.CloseMainWindow() || !p.WaitForExit(3500)) { p.Kill(true); p.WaitForExit(7000); }
                if(!p.HasExited) throw new IOException("El servidor LAN permanece en uso.");
            } finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Serialized to the job file by LaunchAgent and read back by ApplyJob; testOnly limits the
    /// target folder and skips the restart.
    /// </summary>
    private sealed class Job { public Manifest manifest { get; set; } = new(); public string zipPath { get; set; } = ""; public string targetFolder { get; set; } = ""; public int parentPid { get; set; } public bool testOnly { get; set; } }
}
