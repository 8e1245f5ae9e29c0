using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotoTaller.Cliente.Tests;

[CollectionDefinition("desktop")]
public sealed class DesktopCollection : ICollectionFixture<Desktop> { }

/// <summary>
/// The desktop started through its own entry point on a UI thread, with a fresh XDG_DATA_HOME;
/// the page's messages go through the WebView2 stand-in's box and button, and the replies are
/// read from its log.
/// </summary>
public sealed class Desktop : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "mt-desktop-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Root, "SistemaTallerCliente");
    public readonly MainWindow Main;
    public readonly bool SplashShown;
    public readonly bool WifiOnboardingShown;
    readonly Thread ui;

    public Desktop()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        ui = new Thread(() => typeof(MainWindow).Assembly.EntryPoint!.Invoke(null, [new string[0]])) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        SplashShown = WaitFor(() => Application.OpenForms.Cast<Form>().Any(s => s.GetType().Name == "SplashForm" && s.Visible), 30);
        Main = WaitFor(() => Application.OpenForms.OfType<MainWindow>().FirstOrDefault(m => m.Opacity == 1), 60)!;
        // With no network configured the program explains the Wi-Fi setup; a person answers it.
        var onboarding = Dialog("Preparar Wi-Fi del taller", 5);
        WifiOnboardingShown = onboarding != null;
        if (onboarding != null) Ui(() => { onboarding.Close(); return 0; });
    }

    public static T WaitFor<T>(Func<T> probe, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = probe();
            if (!EqualityComparer<T>.Default.Equals(value, default!) || DateTime.UtcNow > until) return value;
            Thread.Sleep(100);
        }
    }

    public T Ui<T>(Func<T> action) => (T)Main.Invoke(action);

    /// <summary>A form the program opened (a dialog or message box), found by its title.</summary>
    public Form? Dialog(string title, int seconds = 20) => WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible)), seconds);

    public string[] Replies => Ui(() => ((TextBox)Main.Controls.OfType<WebView2>().Single().Controls["replies"]).Lines.Where(l => l.Length > 0).ToArray());

    /// <summary>Types the page's JSON into the stand-in, presses its button and returns the reply it logged.</summary>
    public JsonElement Send(object message)
    {
        var json = message as string ?? JsonSerializer.Serialize(message);
        var reply = Ui(() =>
        {
            var web = Main.Controls.OfType<WebView2>().Single();
            var log = (TextBox)web.Controls["replies"];
            var before = log.Lines.Length;
            web.Controls["message"].Text = json;
            ((Button)web.Controls["send"]).PerformClick();
            return log.Lines.Length > before ? log.Lines.Last(l => l.Length > 0) : null;
        });
        return JsonDocument.Parse(reply ?? "null").RootElement.Clone();
    }

    public string Created(object message)
    {
        var reply = Send(message);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
        return reply.GetProperty("id").GetString()!;
    }

    public void Dispose()
    {
        try { Ui(() => { foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Main).ToList()) form.Close(); Main.Close(); return 0; }); } catch (ObjectDisposedException) { }
        ui.Join(10000);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
