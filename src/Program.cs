using System.Windows.Forms;

namespace RetroWeatherRewind;

/// <summary>
/// Starts the mode Windows asks for: /s full screen, /p &lt;hwnd&gt; preview, /c (or nothing) configure.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Windows passes "/p 1234" or "/p:1234", in any case, with / or -.
        string[] parts = string.Join(" ", args).Replace(':', ' ')
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string mode = parts.Length > 0 ? parts[0].TrimStart('/', '-').ToLowerInvariant() : "c";
        Settings settings = Settings.Load();

        if (mode == "s")
        {
            ShowSavers(settings);
            Application.Run();
        }
        else if (mode == "p" && parts.Length > 1)
        {
            Application.Run(new SaverForm(settings, (nint)long.Parse(parts[1])));
        }
        else
        {
            new SettingsForm(settings).ShowDialog();
        }
    }

    /// <summary>One saver window per monitor (the primary only when All monitors is off).</summary>
    internal static void ShowSavers(Settings settings)
    {
        foreach (Screen screen in Screen.AllScreens)
        {
            if (!settings.AllMonitors && !screen.Primary)
                continue;
            // Music may play only on the primary monitor, and only when not muted.
            SaverForm form = new(settings, screen.Bounds, screen.Primary && !settings.Muted);
            // Input on any monitor ends the saver: Exit closes every window and ends the loop.
            form.ExitRequested += (_, _) => Application.Exit();
            form.Show();
        }
    }
}
