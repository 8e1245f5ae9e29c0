// Stand-in for the Microsoft.Web.WebView2 WinForms control and the core members MainWindow calls.
// No browser engine runs under Mono, so no page is rendered: a navigation completes at once with
// IsSuccess true, and the control shows a box where a person types the JSON the page would post,
// a button that raises WebMessageReceived with it, and a read-only log of each reply.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings { public bool IsWebMessageEnabled { get; set; } }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs { public bool IsSuccess { get; } = isSuccess; }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs { public string WebMessageAsJson { get; } = json; }

    public sealed class CoreWebView2
    {
        readonly Action<string> reply;
        internal CoreWebView2(Action<string> reply) { this.reply = reply; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public void Navigate(string uri) => NavigationCompleted?.Invoke(this, new(true));
        public void PostWebMessageAsJson(string webMessageAsJson) => reply(webMessageAsJson);
        internal void Receive(string json) => WebMessageReceived?.Invoke(this, new(json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        readonly TextBox message = new() { Name = "message", Multiline = true, Dock = DockStyle.Top, Height = 90, Font = new("Consolas", 10) };
        readonly Button send = new() { Name = "send", Text = "Enviar mensaje de la página", Dock = DockStyle.Top, Height = 32 };
        readonly TextBox replies = new() { Name = "replies", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new("Consolas", 9) };

        public WebView2()
        {
            Controls.Add(replies); Controls.Add(send); Controls.Add(message);
            send.Click += (_, _) => { if (message.Text.Trim().Length > 0) CoreWebView2?.Receive(message.Text.Trim()); };
        }

        public CoreWebView2? CoreWebView2 { get; private set; }


        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(Log);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => CoreWebView2!.Navigate("about:blank");

        void Log(string json)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => Log(json))); return; }
            replies.AppendText(json + Environment.NewLine);
        }
    }
}
