/*
 * Runs the built LAN API as a child process and talks to it over HTTPS. The constructor points
 * XDG_DATA_HOME in both processes at a fresh temp folder and starts the server, optionally inside
 * a network namespace. It then polls /api/health until the server answers. Post and its Admin and
 * Query wrappers send JSON with device and session headers, and NewPhone chains operator creation,
 * password setup, pairing and login. Parallel tests are disabled for the assembly because the
 * environment variable and the port are shared by the whole process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotoTaller.LanApi.Tests;

/// <summary>
/// Query sends the device token and the session token together.
/// </summary>
public sealed record Phone(string OperatorId, string DeviceToken, string Session);

/// <summary>The built LAN server as a child process, with its data folder under a fresh XDG_DATA_HOME.</summary>
public sealed class LanServer : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("mt-lan-").FullName;
    public string Data => Path.Combine(Root, "SistemaTallerCliente");
    /// <summary>
    /// Read from the data folder on each access and used as the device token for admin calls.
    /// </summary>
    public string Secret => File.ReadAllText(Path.Combine(Data, "lan-api-token.txt")).Trim();
    readonly Process process;
    readonly HttpClient http;

    public LanServer() : this("https://localhost:5188") { }

    internal LanServer(string baseUrl, string? netns = null, params (string Key, string Value)[] env)
    {
        // AuditStore and OperatorPermissions in this process find the same files as the server.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        process = Start(Root, netns, env);
        http = Client(baseUrl, _ => true);
        // The server gets up to 120 tries 250 ms apart, about 30 seconds. An exited server fails
        // at once with its stderr, while a connection error surfaces as AggregateException from
        // Result and leads to another try.
        for (var i = 0; i < 120; i++)
        {
            if (process.HasExited) throw new InvalidOperationException("server exited: " + process.StandardError.ReadToEnd());
            try { if (http.GetAsync("/api/health").Result.IsSuccessStatusCode) return; } catch (AggregateException) { }
            Thread.Sleep(250);
        }
        throw new TimeoutException("server did not answer");
    }

    public static Process Start(string root, string? netns, params (string Key, string Value)[] env)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "MotoTaller.LanApi.dll");
        // With a namespace the command becomes ip netns exec with that namespace, then dotnet and
        // the dll, so the server binds inside that namespace.
        var info = netns == null ? new ProcessStartInfo("dotnet") : new ProcessStartInfo("ip") { ArgumentList = { "netns", "exec", netns, "dotnet" } };
        info.ArgumentList.Add(dll);
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.Environment["XDG_DATA_HOME"] = root;
        foreach (var (key, value) in env) info.Environment[key] = value;
        var p = Process.Start(info)!;
        // Standard output is drained by an empty handler so the child cannot block on a full pipe;
        // standard error is left for callers to read once the process has exited.
        p.OutputDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        return p;
    }

    public static HttpClient Client(string baseUrl, Func<X509Certificate2?, bool> trust) =>
        new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => trust(cert) }) { BaseAddress = new Uri(baseUrl) };

    public async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object body, string? token = null, string? session = null)
    {
        // A string body is sent verbatim, so replay tests can send exactly the same text twice;
        // any other body is serialized.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Add("X-Device-Token", token);
        if (session != null) request.Headers.Add("X-Session-Token", session);
        using var reply = await http.SendAsync(request);
        var text = await reply.Content.ReadAsStringAsync();
        // An empty reply yields a default JsonElement, and Clone makes the root independent of its
        // document.
        return (reply.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public Task<(HttpStatusCode Status, JsonElement Body)> Admin(object body) => Post("/api/query", body, Secret);
    public Task<(HttpStatusCode Status, JsonElement Body)> Query(Phone phone, object body) => Post("/api/query", body, phone.DeviceToken, phone.Session);
    public Task<HttpResponseMessage> Get(string path) => http.GetAsync(path);

    /// <summary>An operator created and paired by the loopback admin, its password set as the desktop sets it, logged in.</summary>
    public async Task<Phone> NewPhone(string role, string password = "clave-segura-1")
    {
        // The operatorApiToken returned at creation serves as the operator id for both the
        // password and the pairing.
        var op = (await Post("/api/admin/operators", new { name = "Operador " + role, role }, Secret)).Body.GetProperty("operatorApiToken").GetString()!;
        new AuditStore(Data).SetPassword(op, password);
        var token = (await Post("/api/admin/pair", new { operatorId = op, name = "Celular " + role }, Secret)).Body.GetProperty("deviceToken").GetString()!;
        var login = await Post("/api/auth/login", new { password }, token);
        return new Phone(op, token, login.Body.GetProperty("sessionToken").GetString()!);
    }

    public void Dispose()
    {
        http.Dispose();
        // Kill(true) ends the whole process tree, including dotnet under the ip wrapper when a
        // namespace is used; a folder that cannot be deleted is left in place.
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
