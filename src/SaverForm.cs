using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RetroWeatherRewind;

/// <summary>
/// The actual screensaver display: a borderless window per monitor that hosts
/// the live website in WebView2 and drops every key, click, and the cursor.
/// Any input event closes the saver like a normal screensaver. The /p preview
/// reuses this class parented into the small Settings panel.
/// </summary>
public sealed class SaverForm : Form
{
    private readonly Settings _settings;
    private readonly bool _fullScreen;
    private readonly bool _playAudio;

    // Preview mode is parented into the Settings panel's preview area; SetParent
    // is wired here so the window reparents and drops its caption once its
    // handle exists.
    private readonly nint _previewParent;

    private WebView2 _web = null!;
    private InputMonitor? _input;
    private System.Windows.Forms.Timer? _retryTimer;
    private bool _loadedOk;

    /// <summary>
    /// WS_CHILD is added and WS_POPUP removed in OnHandleCreated, so the preview window embeds in
    /// the host panel instead of floating as a top-level popup.
    /// </summary>
    private const int GWL_STYLE = -16, WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT r);

    public event EventHandler? ExitRequested;

    /// <summary>Navigation target once resolved (with prefill/cityless params).</summary>
    private string _targetUrl = "https://forecast-saver.example/local/";

    public SaverForm(Settings settings, Rectangle bounds, bool playAudio)
    {
        _settings = settings;
        _fullScreen = true;
        _playAudio = playAudio;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Navy;
        System.Windows.Forms.Cursor.Hide();

        BuildWebView();
    }

    public SaverForm(Settings settings, nint previewParent)
    {
        _settings = settings;
        _fullScreen = false;
        _previewParent = previewParent;

        FormBorderStyle = FormBorderStyle.None;
        BackColor = Navy;
        ShowInTaskbar = false;
        // The preview size comes from the host panel's client area, so the window fills the
        // preview exactly and sits at its origin.
        GetClientRect(previewParent, out RECT r);
        Bounds = new Rectangle(0, 0, r.Right - r.Left, r.Bottom - r.Top);
        StartPosition = FormStartPosition.Manual;

        BuildWebView();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (!_fullScreen && _previewParent != IntPtr.Zero)
        {
            SetParent(Handle, _previewParent);
            int style = GetWindowLong(Handle, GWL_STYLE);
            SetWindowLong(Handle, GWL_STYLE, (style | WS_CHILD) & ~WS_POPUP);
        }
    }

    private void BuildWebView()
    {
        _web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Navy,
        };
        Controls.Add(_web);
        // Initialization waits for Shown, so each monitor's window is on screen before WebView2
        // boots and the splash appears at once.
        Shown += async (_, _) => await InitializeAsync();
    }

    /// <summary>Boots WebView2, blocks all interactivity, and loads the saver page.</summary>
    private async Task InitializeAsync()
    {
        // Only full-screen windows watch input; the preview must not close the saver when the user
        // works in the Settings dialog.
        if (_fullScreen)
            StartInputWatch();

        // Paint something on screen the instant this monitor's window appears
        // (the page itself takes seconds to load) so a screensaver never feels
        // dead. All input is disabled below before the real site loads.
        try { _web.NavigateToString(SplashHtml("Loading your local forecast…")); }
        catch { /* navigation may be unavailable this early; initialization continues anyway */ }

        try
        {
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RetroWeatherRewind", "WebView2");
            // WebView2 needs a writable user data folder; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(dataDir);

            // Autoplay policy needs to be set at environment creation time so the
            // background music can play once unmuted; audibility is still gated
            // with a window message to the page.
            CoreWebView2EnvironmentOptions opts = new()
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
            };
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(options: opts, userDataFolder: dataDir);
            await _web.EnsureCoreWebView2Async(env);

            // Lock down browser chrome that would break the illusion.
            CoreWebView2Settings settings = _web.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // Resolve the useful view URL: prefill ?zip/?via/?loc (so the site is
            // never stuck on cityless "Select Location" — cached coords make it
            // instant), else IP geolocation, else the site default.
            _targetUrl = await LocationResolver.ResolveAsync(_settings, CancellationToken.None);
            _web.CoreWebView2.Navigate(_targetUrl);
        }
        catch
        {
            ShowOffline();
        }
    }

    /// <summary>
    /// Connect-first behavior, checked after each top-level navigation: only a
    /// successful load of the real site dismisses the loading/offline cover.
    /// Non-http sources (the splash document, about:blank) are ignored. A failed
    /// load — network down, site unreachable — keeps the navy splash up and keeps
    /// retrying until the site answers.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // NavigateToString documents have no http source, so the splash's own completion never
        // counts as success or failure and cannot start a retry loop.
        if (!(_web.CoreWebView2.Source ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return;
        if (e.IsSuccess)
        {
            _loadedOk = true;
            // The mute message is posted only after the real page has loaded; a script run earlier
            // would reach the splash document instead of the site.
            ApplyAudioPreference();
        }
        else
        {
            ShowOffline();
        }
    }

    /// <summary>Tell the web page whether it's allowed to make sound right now.</summary>
    private void ApplyAudioPreference()
    {
        bool mute = !_playAudio;
        // Muted is sent as a literal JavaScript boolean; true when audio is not allowed for this
        // window.
        string js = "window.postMessage({type:'rwr-music', muted:" + (mute ? "true" : "false") + "}, '*');";
        try { _web.CoreWebView2.ExecuteScriptAsync(js); } catch { /* ignore until page ready */ }
    }

    /// <summary>Keep the branded placeholder on screen and keep retrying until online.</summary>
    private void ShowOffline()
    {
        // Clearing the flag first lets the retry timer act again after a page that once loaded
        // later fails.
        _loadedOk = false;
        try { _web.NavigateToString(SplashHtml("Reconnecting to RetroWeather Rewind…")); } catch { }

        // Only one timer is ever made per window, so repeated failures do not stack timers.
        if (_retryTimer is null)
        {
            // Retries every 15 seconds, which is about four attempts a minute while offline.
            _retryTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            _retryTimer.Tick += (_, _) =>
            {
                // Ticks after a successful load do nothing, but the timer keeps running until the
                // form closes.
                if (_loadedOk) return;
                // CoreWebView2 is null if environment creation failed, so the retry is then a
                // no-op.
                try { _web.CoreWebView2?.Navigate(_targetUrl); } catch { }
            };
            _retryTimer.Start();
        }
    }

    private void StartInputWatch()
    {
        _input = new InputMonitor();
        _input.Triggered += (_, _) =>
        {
            // The monitor may fire off the UI thread; BeginInvoke moves ExitRequested onto it, and
            // it is skipped once the handle no longer exists.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => ExitRequested?.Invoke(this, EventArgs.Empty)));
        };
        _input.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _retryTimer?.Stop();
        _retryTimer?.Dispose();
        _input?.Dispose();
        // Only the full-screen constructor hides the cursor, so only that path shows it again to
        // keep the hide/show calls balanced.
        if (_fullScreen)
            System.Windows.Forms.Cursor.Show();
        base.OnFormClosed(e);
    }

    // The neutral placeholder painted on first appear until the page navigates.
    private static string SplashHtml(string message) => @"<!doctype html><html><head><meta charset=""utf-8"">
<style>
  html,body{margin:0;height:100%;background:#0a1030;color:#FFF5E6;
    font-family:Bahnschrift,'DIN Alternate','Roboto Condensed',sans-serif;
    display:flex;align-items:center;justify-content:center;flex-direction:column;
    text-align:center;overflow:hidden}
  .brand{font-size:5vmin;letter-spacing:.12em;color:#e6b93c;
    text-transform:uppercase;margin-bottom:2vmin}
  .msg{font-size:3vmin;color:#6cafeb;letter-spacing:.04em}
  .dot{animation:b 1.4s infinite}
  .dot:nth-child(2){animation-delay:.2s}.dot:nth-child(3){animation-delay:.4s}
  @keyframes b{0%,80%,100%{opacity:.2}40%{opacity:1}}
</style></head><body>
  <div class=""brand"">RetroWeather&nbsp;Rewind</div>
  <div class=""msg"">" + message + @"
    <span class=""dot"">.</span><span class=""dot"">.</span><span class=""dot"">.</span></div>
</body></html>";

    /// <summary>
    /// The form and WebView2 use the same navy as the splash's #0a1030, so no other colour shows
    /// before the page paints.
    /// </summary>
    private static readonly Color Navy = Color.FromArgb(10, 16, 48);

    #region Native helpers (preview mode parenting)
    private struct RECT { public int Left, Top, Right, Bottom; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SetParent(nint child, nint parent);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int idx);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int idx, int val);
    #endregion
}
