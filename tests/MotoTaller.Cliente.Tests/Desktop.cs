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

    public const string AdminPassword = "clave-admin-2026";
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

    public Desktop()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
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

    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public Form Expect(string title, int seconds = 30) => Dialog(title, seconds) ?? throw new Xunit.Sdk.XunitException("No dialog titled " + title + "; open: " + string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => f.Text + " " + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f)).ToArray())));

    /// <summary>Answers the dialog with that title on the UI thread, as a person would.</summary>
    public void On(string title, Action<Form> answer, int seconds = 30)
    {
        var form = Expect(title, seconds);
        Act(() => answer(form));
    }

    /// <summary>Runs on the UI thread and waits for the clicks it posted to start.</summary>
    public void Act(Action action)
    {
        Ui(() => { action(); return 0; });
        Ui(() => 0);
    }

    /// <summary>Clicks as a person does: the click runs after this call returns, so a dialog it opens does not block the caller.</summary>
    public static void Press(Form form, string text) => Click(All(form).OfType<Button>().First(b => b.Text.Replace("&", "") == text));

    static void Click(Button button)
    {
        Reveal(button);
        // A person can only press what is shown: the whole button within its parent's visible area.
        if (!button.Parent!.ClientRectangle.Contains(button.Bounds)) throw new Xunit.Sdk.XunitException(button.Text + " lies outside what its panel shows: " + button.Bounds + " in " + button.Parent.ClientRectangle);
        button.BeginInvoke(new Action(button.PerformClick));
    }

    /// <summary>Opens the tab a control stands on, as a person does before using it.</summary>
    public static void Reveal(Control control)
    {
        for (Control? c = control; c != null; c = c.Parent) if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
    }

    public static void Type(Form form, params string[] texts)
    {
        var boxes = All(form).OfType<TextBox>().Where(b => b.Visible).ToList();
        for (var i = 0; i < Math.Min(texts.Length, boxes.Count); i++) boxes[i].Text = texts[i];
    }

    public static void Accept(Form form) => Click((Button)form.AcceptButton);

    /// <summary>The administrator gate, first set up or verified with the same password.</summary>
    public void Admin()
    {
        var gate = WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text is "Acceso de administrador" or "Crear contraseña del administrador"))) ?? throw new Xunit.Sdk.XunitException("No administrator gate");
        Act(() => { Type(gate, AdminPassword, AdminPassword); Accept(gate); });
    }

    /// <summary>Types a full path into the open or save dialog with that title and accepts it.</summary>
    public void PickFile(string title, string path) => On(title, f => { All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; Accept(f); });

    /// <summary>Closes what an earlier job left open, so each job starts at the main window.</summary>
    public void CloseDialogs()
    {
        while (Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Main && f.Visible && f.Modal)) is { } open)
        {
            Ui(() => { open.Close(); return 0; });
            Thread.Sleep(200);
        }
    }

    public void Dismiss(string title, int seconds = 30) => On(title, f => f.Close(), seconds);

    /// <summary>Answers the thermal printer setup with the CUPS-PDF queue and returns the text of the PDF it printed.</summary>
    public string Print(Action start, int rollIndex = 0)
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "PDF");
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        start();
        On("Configurar impresión térmica", f => { var combos = All(f).OfType<ComboBox>().ToList(); combos[0].SelectedItem = "Termica"; combos[1].SelectedIndex = rollIndex; Press(f, "Vista previa"); });
        // The receipt is shown first and goes to the printer from the preview's print button.
        var preview = WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "PrintPreviewDialog" && f.Visible))) ?? throw new Xunit.Sdk.XunitException("No print preview");
        Act(() => Press(preview, "Imprimir"));
        var pdf = WaitFor(() => Directory.Exists(folder) ? Directory.GetFiles(folder).Except(before).FirstOrDefault() : null, 60) ?? throw new Xunit.Sdk.XunitException("Nothing printed");
        var printed = WaitFor(() => { Thread.Sleep(500); var text = PdfText(pdf); return text.Trim().Length > 0 ? text : null; }) ?? "";
        Act(preview.Close);
        return printed;
    }

    public static string PdfText(string pdf)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    public string[] Replies => Ui(() => ((TextBox)Main.Controls.OfType<WebView2>().Single().Controls["replies"]).Lines.Where(l => l.Length > 0).ToArray());

    /// <summary>
    /// Types the page's JSON into the stand-in, presses its button and returns the reply it logged;
    /// an action that opens a dialog first (the dialog still open) gives no reply here.
    /// </summary>
    public JsonElement Send(object message)
    {
        var json = message as string ?? JsonSerializer.Serialize(message);
        var web = Ui(() => Main.Controls.OfType<WebView2>().Single());
        var log = (TextBox)web.Controls["replies"];
        var before = Ui(() => { web.Controls["message"].Text = json; return log.Lines.Length; });
        Main.BeginInvoke(new Action(() => ((Button)web.Controls["send"]).PerformClick()));
        var reply = Ui(() => log.Lines.Length > before ? log.Lines.Last(l => l.Length > 0) : null);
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
