// Stand-in for the WebView2 SDK and Edge runtime, which can't run under Mono (see the README): the
// members SaverForm calls. It fetches pages over HTTP, paints their text, reports each load, and
// logs navigations and scripts (it runs none) on standard output.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Browser start options, unused here.</summary>
    public sealed class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    /// <summary>The browser runtime a WebView2 control is started in.</summary>
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null) => Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>Browser chrome switches, unused here.</summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    /// <summary>Whether a navigation loaded its page.</summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    /// <summary>The browser behind a WebView2 control.</summary>
    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new();
        private readonly Action<string> _showDocument;

        internal CoreWebView2(Action<string> showDocument) => _showDocument = showDocument;

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; internal set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>Fetches off the UI thread; the await brings the result back onto it.</summary>
        public async void Navigate(string uri)
        {
            Source = uri;
            bool ok = true;
            try { _showDocument(await Http.GetStringAsync(uri)); }
            catch (Exception) { ok = false; }
            Console.WriteLine("navigate " + uri + (ok ? " ok" : " failed"));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The browser control: paints the current document's visible text.</summary>
    public sealed class WebView2 : Control
    {
        public WebView2() => Font = new Font(FontFamily.GenericSansSerif, 20);
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        /// <summary>Null until EnsureCoreWebView2Async, as in the SDK.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(ShowDocument);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 is null)
                throw new InvalidOperationException("CoreWebView2 is not initialized yet.");
            CoreWebView2.Source = "about:blank";
            ShowDocument(htmlContent);
        }

        private void ShowDocument(string html)
        {
            // Visible text only: style and script bodies and tags go, entities are decoded.
            string text = Regex.Replace(html, @"<(style|script)\b.*?</\1>|<[^>]*>", " ", RegexOptions.Singleline);
            Text = Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
