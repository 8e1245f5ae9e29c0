using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MotoTaller.LanApi;

namespace MotoTaller.Cliente.Tests;

/// <summary>
/// Network setup, users and devices and a phone, in a network namespace made here (as root):
/// the desktop's UI thread works inside it, where 10.89.0.2 is this computer's private network,
/// and the phone calls from outside, at 10.89.0.1.
/// </summary>
[Collection("desktop")]
public sealed class NetworkJobsTests : IDisposable
{
    const string Namespace = "mtdesk";
    const string Address = "10.89.0.2";
    const string Users = "MotoTaller Cliente | Usuarios, dispositivos y auditoría";
    readonly Desktop desktop;
    /// <summary>
    /// Handle to the UI thread's original network namespace, opened just before the switch; it
    /// stays null if the test never entered the namespace.
    /// </summary>
    FileStream? home;

    /// <summary>
    /// SetLastError lets the error code be read through Marshal.GetLastWin32Error when the call
    /// does not return 0.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int setns(int fd, int nstype);

    /// <summary>
    /// Runs ip with the given arguments, reading standard error before waiting, and throws with
    /// that text on any non-zero exit.
    /// </summary>
    static void Ip(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true })!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ip " + args + ": " + error);
    }

    public NetworkJobsTests(Desktop desktop)
    {
        this.desktop = desktop;
        desktop.CloseDialogs();
        // A namespace or link left by an interrupted run is removed first; the errors raised when
        // neither exists are ignored.
        foreach (var stale in new[] { "netns del " + Namespace, "link del mtd0" }) try { Ip(stale); } catch (InvalidOperationException) { }
        Ip("netns add " + Namespace);
        // Both ends are named mtd0: Mono reads an interface's state and type from /sys, which
        // shows this process's namespace, so the end inside finds the live twin it has outside.
        Ip("link add mtd0 type veth peer name mtdx");
        // The peer moves into the namespace and is renamed there, so both ends are called mtd0 in
        // their own namespaces.
        Ip("link set mtdx netns " + Namespace);
        Ip($"-n {Namespace} link set mtdx name mtd0");
        Ip("addr add 10.89.0.1/24 dev mtd0");
        Ip("link set mtd0 up");
        Ip($"-n {Namespace} addr add {Address}/24 dev mtd0");
        Ip($"-n {Namespace} link set mtd0 up");
        Ip($"-n {Namespace} link set lo up");
    }

    /// <summary>Moves the desktop's UI thread into the namespace, as if the program ran there.</summary>
    void EnterNamespace() => desktop.Ui(() =>
    {
        // The current namespace is opened before the switch, since afterwards this path would
        // point at the new one.
        home = File.OpenRead("/proc/thread-self/ns/net");
        using var target = File.OpenRead("/var/run/netns/" + Namespace);
        // setns returns 0 on success; anything else is thrown with the OS error code, using a
        // throw expression because Ui needs a returned value.
        return setns(target.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000) == 0 ? 0 : throw new InvalidOperationException("setns " + Marshal.GetLastWin32Error());
    });

    /// <summary>
    /// Walks the whole control tree depth-first, parent before children, so controls nested in
    /// panels and tab pages are found too.
    /// </summary>
    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// First throws if no control matches, so a missing control fails the test at the lookup.
    /// </summary>
    static T Find<T>(Form form, Func<T, bool> which) where T : Control => All(form).OfType<T>().First(which);
    static TextBox Box(Form form, string hint) => Find<TextBox>(form, b => b.PlaceholderText == hint);

    /// <summary>
    /// The grid's parent is a tab page inside a TabControl; selecting that tab first makes the grid
    /// visible before a row is chosen.
    /// </summary>
    static void Select(DataGridView grid, string column, string value)
    {
        ((TabControl)grid.Parent.Parent).SelectedTab = (TabPage)grid.Parent;
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells[column].Value?.ToString() == value);
        // Setting CurrentCell also makes that row the grid's current row, which the window's
        // buttons then act on.
        grid.CurrentCell = row.Cells[1];
    }

    /// <summary>
    /// The user picker is the only combo box in the form that is bound through DataSource.
    /// </summary>
    static ComboBox UserPicker(Form form) => Find<ComboBox>(form, c => c.DataSource != null);

    /// <summary>Picks a user in the permissions tab, opened first.</summary>
    void PickUser(Form form, string id)
    {
        // Revealing the picker and setting the user happen in two separate Act calls, one after
        // the other.
        desktop.Act(() => Desktop.Reveal(UserPicker(form)));
        desktop.Act(() => UserPicker(form).SelectedValue = id);
    }

    static DataGridView Grid(Form form, string column) => Find<DataGridView>(form, g => g.Columns.Contains(column));

    /// <summary>What the phone's camera reads from the pairing QR.</summary>
    JsonElement ScanQr()
    {
        // If nothing can be decoded, the fallback text makes JsonDocument.Parse fail, which ends
        // the test at this point.
        string text = "";
        desktop.On("Vinculación por QR", f =>
        {
            // What the dialog shows, not the bitmap behind it: a code cut off on screen fails here.
            var picture = Find<PictureBox>(f, _ => true);
            using var shown = new Bitmap(picture.Width, picture.Height);
            picture.DrawToBitmap(shown, new Rectangle(Point.Empty, picture.Size));
            text = new ZXing.BarcodeReader { Options = { PureBarcode = true } }.Decode(shown)?.Text ?? "no code on screen";
            Desktop.Press(f, "Cerrar");
        });
        // Clone lets the element outlive the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// The server certificate is accepted only if the hex SHA-256 of its raw bytes equals the QR's
    /// certificateSha256, which must be written as uppercase hex without separators.
    /// </summary>
    static HttpClient Phone(JsonElement qr) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && BitConverter.ToString(SHA256.Create().ComputeHash(cert.RawData)).Replace("-", "") == qr.GetProperty("certificateSha256").GetString()
    }) { BaseAddress = new Uri(qr.GetProperty("server").GetString()!) };

    /// <summary>
    /// Sends the device token on every call and the session token only after login; an empty body
    /// leaves reply as the default element.
    /// </summary>
    static HttpStatusCode Post(HttpClient phone, string path, object body, string token, string? session, out JsonElement reply)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        request.Headers.Add("X-Device-Token", token);
        if (session != null) request.Headers.Add("X-Session-Token", session);
        using var response = phone.SendAsync(request).GetAwaiter().GetResult();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        reply = text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default;
        return response.StatusCode;
    }

    static string Login(HttpClient phone, string token, string password)
    {
        Assert.Equal(HttpStatusCode.OK, Post(phone, "/api/auth/login", new { password }, token, null, out var login));
        return login.GetProperty("sessionToken").GetString()!;
    }

    /// <summary>
    /// The names of the devices that the page reports as connected.
    /// </summary>
    string[] Connected() => desktop.Send(new { action = "getConnectedDevices" }).GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("name").GetString()!).ToArray();

    [Fact]
    public void NetworkIsPreparedAPhonePairsLogsInAndIsManagedFromTheDesktop()
    {
        // Without a private network the window has nothing to prepare.
        desktop.Send(new { action = "openNetworkSettings" });
        desktop.Admin();
        // The Preparar button is enabled only when NetworkSetup finds at least one candidate
        // interface.
        desktop.On("Red local y conexión con celulares", f => { Assert.Equal(NetworkSetup.Candidates().Any(), Find<Button>(f, b => b.Text.StartsWith("Preparar")).Enabled); f.Close(); });

        EnterNamespace();
        desktop.Send(new { action = "openNetworkSettings" });
        desktop.Admin();
        var network = desktop.Expect("Red local y conexión con celulares");
        // The button is captured on the UI thread so its Enabled state can be polled after the
        // server has started.
        var prepare = desktop.Ui(() => Find<Button>(network, b => b.Text.StartsWith("Preparar")));
        desktop.Act(() =>
        {
            Assert.Contains($"mtd0 — {Address}/24", Find<ComboBox>(network, _ => true).Items.Cast<string>());
            Desktop.Press(network, prepare.Text);
        });
        // The window answers while the server starts; the result comes once it is up.
        Assert.Null(desktop.Dialog("Conexión de celulares", 0));
        // A 3072-bit key and the server's first start take their time on a slow machine.
        desktop.Dismiss("Conexión de celulares", 120);
        // The button is enabled again once preparation has finished.
        Desktop.WaitFor(() => desktop.Ui(() => prepare.Enabled), 5);
        desktop.Act(network.Close);
        var settings = NetworkSetup.Read()!;
        Assert.Equal(Address, settings.Ip);

        // The next start of the desktop starts the LAN server again by itself.
        foreach (var pid in Pids()) Process.GetProcessById(pid).Kill();
        var exe = Path.Combine(Desktop.Repo, "src", "MotoTaller.Cliente", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name, "net48", "MotoTaller.Cliente.exe");
        // ip netns exec starts a fresh desktop inside the namespace, so it sees the prepared
        // address.
        using (var next = Process.Start(new ProcessStartInfo("ip", $"netns exec {Namespace} mono \"{exe}\"") { UseShellExecute = false })!)
        {
            var cert = NetworkSetup.Certificate(settings.Thumbprint)!;
            // The pin is built from the stored certificate, the same way the QR carries it.
            var pinned = JsonDocument.Parse(JsonSerializer.Serialize(new { server = $"https://{Address}:5188", certificateSha256 = NetworkSetup.PublicFingerprint(cert) })).RootElement;
            using var probe = Phone(pinned);
            // /api/health is polled for up to 60 seconds; a refused connection returns null and
            // the polling continues.
            Assert.NotNull(Desktop.WaitFor(() => { try { return probe.GetStringAsync("/api/health").GetAwaiter().GetResult(); } catch (HttpRequestException) { return null; } }, 60));
            next.Kill();
        }

        // Users and devices window: a user with password and role, toggled, password reset.
        Form OpenUsers()
        {
            desktop.Send(new { action = "openUsersDevices" });
            desktop.Admin();
            return desktop.Expect(Users);
        }
        var form = OpenUsers();
        var store = new AuditStore();
        // Fills in the create-user fields, answers the administrator prompt and dismisses the
        // Usuarios notice; every user gets the same password.
        void CreateUser(string name, string role)
        {
            desktop.Act(() =>
            {
                Box(form, "Nombre de usuario").Text = name;
                Find<ComboBox>(form, c => c.Parent.Controls.OfType<Button>().Any(b => b.Text == "Crear usuario")).SelectedItem = role;
                Box(form, "Contraseña").Text = "clave-luis-2026";
                Box(form, "Confirmar contraseña").Text = "clave-luis-2026";
                Desktop.Press(form, "Crear usuario");
            });
            desktop.Admin();
            desktop.Dismiss("Usuarios");
        }
        CreateUser("Mecánico Luis", "EMPLOYEE");
        var luis = store.ListOperators().Single(o => o.Name == "Mecánico Luis").Id;
        // Without the administrator password nothing changes.
        desktop.Act(() => { Select(Grid(form, "Rol"), "Nombre", "Mecánico Luis"); Desktop.Press(form, "Activar / desactivar seleccionado"); });
        desktop.Dismiss("Acceso de administrador");
        Assert.True(store.ListOperators().Single(o => o.Id == luis).Active);
        desktop.Act(() => { Select(Grid(form, "Rol"), "Nombre", "Mecánico Luis"); Desktop.Press(form, "Activar / desactivar seleccionado"); });
        desktop.Admin();
        // WaitFor ends on a non-null value, so null here means still waiting and the empty string
        // means the condition was reached.
        Assert.NotNull(Desktop.WaitFor(() => store.ListOperators().Single(o => o.Id == luis).Active ? null : "", 5));
        desktop.Act(() => { Select(Grid(form, "Rol"), "Nombre", "Mecánico Luis"); Desktop.Press(form, "Activar / desactivar seleccionado"); });
        desktop.Admin();
        Assert.NotNull(Desktop.WaitFor(() => store.ListOperators().Single(o => o.Id == luis).Active ? "" : null, 5));
        // Luis gets a new password, which the phone uses to log in further down.
        desktop.Act(() => { Select(Grid(form, "Rol"), "Nombre", "Mecánico Luis"); Desktop.Press(form, "Asignar contraseña"); });
        desktop.Admin();
        desktop.On("Asignar contraseña al usuario", f => { Desktop.Type(f, "nueva-clave-luis", "nueva-clave-luis"); Desktop.Accept(f); });
        desktop.Dismiss("Usuarios");

        // Roles: Luis becomes MECHANIC; the last active ADMIN cannot be demoted.
        void ChangeRole(string id, string role)
        {
            PickUser(form, id);
            desktop.Act(() =>
            {
                Find<ComboBox>(form, c => c.DataSource == null && c.Parent.Controls.OfType<Button>().Any(b => b.Text == "Cambiar rol del usuario") && c.Items.Contains("MECHANIC")).SelectedItem = role;
                Desktop.Press(form, "Cambiar rol del usuario");
            });
        }
        ChangeRole(luis, "MECHANIC");
        desktop.Admin();
        desktop.On("Confirmar cambio de rol", f => Desktop.Press(f, "Yes"));
        Assert.NotNull(Desktop.WaitFor(() => store.ListOperators().Single(o => o.Id == luis).Role == "MECHANIC" ? "" : null, 5));
        CreateUser("Dueño del taller", "ADMIN");
        var owner = store.ListOperators().Single(o => o.Name == "Dueño del taller").Id;
        ChangeRole(owner, "EMPLOYEE");
        desktop.Admin();
        desktop.On("Confirmar cambio de rol", f => Desktop.Press(f, "Yes"));
        desktop.Dismiss("Administración");
        // The Administración notice comes up and the owner is still ADMIN.
        Assert.Equal("ADMIN", store.ListOperators().Single(o => o.Id == owner).Role);

        // Pairing: the QR lets the phone log in and read.
        desktop.Act(() => { Select(Grid(form, "Rol"), "Nombre", "Mecánico Luis"); Box(form, "Nombre del celular o tablet").Text = "Celular de Luis"; Desktop.Press(form, "Mostrar QR para vincular celular"); });
        desktop.Admin();
        var qr = ScanQr();
        using var phone = Phone(qr);
        var token = qr.GetProperty("pairingToken").GetString()!;
        var session = Login(phone, token, "nueva-clave-luis");
        Assert.Equal(HttpStatusCode.OK, Post(phone, "/api/query", new { action = "listCustomers" }, token, session, out _));
        // The page lists the phone once the users window is closed.
        desktop.Act(form.Close);
        Assert.Contains("Celular de Luis", Connected());
        form = OpenUsers();

        // Per-user permission: a denied read, then every override reset; the audit tab shows it.
        PickUser(form, luis);
        desktop.Act(() =>
        {
            // The query action and Denegar are chosen in their combo boxes, then saved as one
            // override.
            Find<ComboBox>(form, c => c.Items.Contains("listCustomers")).SelectedItem = "listCustomers";
            Find<ComboBox>(form, c => c.Items.Contains("Denegar")).SelectedItem = "Denegar";
            Desktop.Press(form, "Guardar permiso");
        });
        desktop.Admin();
        // The override is stored as an action and verdict pair for Luis.
        Assert.NotNull(Desktop.WaitFor(() => new OperatorPermissions().List(luis).Contains(("listCustomers", "Denegar")) ? "" : null, 5));
        // The same session is now refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, Post(phone, "/api/query", new { action = "listCustomers" }, token, session, out _));
        desktop.Act(() => { Desktop.Press(form, "Restablecer permisos de todos"); });
        desktop.Admin();
        desktop.On("Restablecer permisos", f => Desktop.Press(f, "Yes"));
        desktop.Dismiss("Permisos");
        Assert.DoesNotContain(("listCustomers", "Denegar"), new OperatorPermissions().List(luis));
        Assert.Equal(HttpStatusCode.OK, Post(phone, "/api/query", new { action = "listCustomers" }, token, session, out _));
        desktop.Act(() => { Desktop.Press(form, "Actualizar movimientos"); });
        // The audit grid lists the permission change after it is refreshed.
        Assert.True(desktop.Ui(() => Grid(form, "Evento").Rows.Cast<DataGridViewRow>().Any(r => r.Cells["Evento"].Value?.ToString() == "PERMISSION_CHANGE")));

        // Revoking the device refuses its next call and drops it from the connected list.
        desktop.Act(() => { Select(Grid(form, "Conexión"), "Dispositivo", "Celular de Luis"); Desktop.Press(form, "Activar / revocar dispositivo"); });
        desktop.Admin();
        // Revoking turns the device inactive, and the phone's next call gets 401.
        Assert.NotNull(Desktop.WaitFor(() => store.ListDevices().Single(d => d.Device == "Celular de Luis").Active ? null : "", 5));
        Assert.Equal(HttpStatusCode.Unauthorized, Post(phone, "/api/query", new { action = "listCustomers" }, token, session, out _));
        desktop.Act(form.Close);
        Assert.DoesNotContain("Celular de Luis", Connected());
        form = OpenUsers();

        // A renewed QR: the old token is refused, the new one works.
        desktop.Act(() => { Select(Grid(form, "Conexión"), "Dispositivo", "Celular de Luis"); Desktop.Press(form, "Activar / revocar dispositivo"); });
        desktop.Admin();
        Assert.NotNull(Desktop.WaitFor(() => store.ListDevices().Single(d => d.Device == "Celular de Luis").Active ? "" : null, 5));
        desktop.Act(() => { Select(Grid(form, "Conexión"), "Dispositivo", "Celular de Luis"); Desktop.Press(form, "Generar nuevo QR para dispositivo seleccionado"); });
        desktop.Admin();
        desktop.On("Renovar vinculación", f => Desktop.Press(f, "Yes"));
        var renewed = ScanQr().GetProperty("pairingToken").GetString()!;
        // After renewal the old pairing token cannot even log in, while the new token logs in and
        // reads.
        Assert.Equal(HttpStatusCode.Unauthorized, Post(phone, "/api/auth/login", new { password = "nueva-clave-luis" }, token, null, out _));
        var again = Login(phone, renewed, "nueva-clave-luis");
        Assert.Equal(HttpStatusCode.OK, Post(phone, "/api/query", new { action = "listOrders" }, renewed, again, out _));
        desktop.Act(form.Close);
    }

    /// <summary>
    /// The process ids that ip reports inside the namespace, leaving out this process.
    /// </summary>
    IEnumerable<int> Pids()
    {
        using var p = Process.Start(new ProcessStartInfo("ip", "netns pids " + Namespace) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // ip prints one id per line; empty entries are dropped before parsing.
        var pids = p.StandardOutput.ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(pid => pid != Process.GetCurrentProcess().Id).ToList();
        p.WaitForExit();
        return pids;
    }

    /// <summary>
    /// Dialogs are closed and the UI thread returned to its own namespace before that namespace is
    /// deleted. Leftover processes are killed, ignoring those already gone, and the certificate
    /// file from the user's .NET X509 store and the network settings file are removed.
    /// </summary>
    public void Dispose()
    {
        desktop.CloseDialogs();
        if (home != null) desktop.Ui(() => setns(home.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000));
        home?.Dispose();
        foreach (var pid in Pids()) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        var settings = NetworkSetup.Read();
        if (settings != null) File.Delete(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".dotnet", "corefx", "cryptography", "x509stores", "my", settings.Thumbprint + ".pfx"));
        File.Delete(NetworkSetup.ConfigFile);
        Ip("netns del " + Namespace);
        // Deleting the namespace usually removes the whole veth pair, so a failure to delete the
        // outer end is ignored.
        try { Ip("link del mtd0"); } catch (InvalidOperationException) { }
    }
}
