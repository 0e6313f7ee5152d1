// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 renderer), which does not run
// under Mono on Linux. Only the members the Markdown viewer calls. It does not render: it keeps the
// HTML it was given and shows it as text, and it runs no script, so ExecuteScriptAsync answers
// "null", the JSON a page gives for a function it does not define.

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // A Panel rather than a bare Control: under Mono a bare Control does not lay out its docked
    // child, so the text box would keep a one-line height.
    public class WebView2 : Panel
    {
        private readonly TextBox _text = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public WebView2() => Controls.Add(_text);

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => _text.BackColor;
            set => _text.BackColor = value;
        }

        /// <summary>The HTML last given to <see cref="NavigateToString"/>.</summary>
        public string Html { get; private set; } = "";

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            Html = htmlContent;
            _text.Text = htmlContent.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    }
}
