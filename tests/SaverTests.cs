/*
 * Opens saver windows on the shared UI thread and points the site at a loopback TestSite, which
 * echoes the query into the page. The tests then pump messages until the page text appears, send a
 * real key press through xdotool, and count the logged scripts that contain "muted:false" or
 * "muted:true" to see which windows may play music.
 */
namespace RetroWeatherRewind.Tests;

/// <summary>The saver windows as Program opens them: full screen, offline and preview.</summary>
public sealed class SaverTests
{
    /// <summary>
    /// Closed windows drop out of OpenForms, so a falling count shows windows were closed.
    /// </summary>
    private static List<SaverForm> Savers() => Application.OpenForms.OfType<SaverForm>().ToList();

    /// <summary>
    /// Reads the text of the window's first child control, where the page's visible text is shown.
    /// </summary>
    private static bool Shows(Form saver, string text) => saver.Controls[0].Text.Contains(text);

    private static TestSite Site(int port)
    {
        // The page text becomes "Local forecast ?zip=98101", because TestSite appends the
        // request's query to the body.
        Environment.SetEnvironmentVariable("RWR_SITE_URL", $"http://127.0.0.1:{port}/local/");
        return new TestSite(port, 200, "<h1>Local forecast</h1>");
    }

    // The stand-in browser shows the page's text and logs each script.
    private static Func<string, int> CaptureScripts()
    {
        StringWriter log = new();
        // Synchronized because log writes may arrive from other threads; this redirects Console
        // for the whole process.
        Console.SetOut(TextWriter.Synchronized(log));
        return text => log.ToString().Split('\n').Count(line => line.Contains(text));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void FullScreenSaversShowThePageOnlyAnUnmutedPrimaryPlaysMusicAndInputClosesThem(bool allMonitors, bool muted)
    {
        using TestSite site = Site(8791);
        Func<string, int> scripts = CaptureScripts();
        Screen[] screens = allMonitors ? Screen.AllScreens : new[] { Screen.PrimaryScreen };
        Ui.Run(() =>
        {
            Program.ShowSavers(new Settings { Zip = "98101", AllMonitors = allMonitors, Muted = muted });
            List<SaverForm> savers = Savers();
            // Expects one window per expected screen, in the same order, covering that screen's
            // bounds.
            Assert.Equal(screens.Select(s => s.Bounds), savers.Select(f => f.Bounds));
            Assert.True(Ui.PumpUntil(() => savers.All(f => Shows(f, "forecast ?zip=98101")), 10));
            // Passing means no window closed within 1.5 seconds while there was no input.
            Assert.False(Ui.PumpUntil(() => Savers().Count < savers.Count, 1.5));
            System.Diagnostics.Process.Start("xdotool", "key a")!.WaitForExit();
            Assert.True(Ui.PumpUntil(() => Savers().Count == 0, 5));
        });
        // Trace: with all monitors and sound on, only the primary logs muted:false and the other
        // screens log muted:true; with one screen and sound muted, there are 0 unmuted scripts and
        // 1 muted script.
        Assert.Equal(muted ? 0 : 1, scripts("muted:false"));
        Assert.Equal(screens.Length - (muted ? 0 : 1), scripts("muted:true"));
    }

    [Fact]
    public void OfflineSaverKeepsTheSplashAndLoadsOnceTheSiteAnswers()
    {
        // Nothing listens on this port yet, so the first load fails and the window shows its
        // reconnecting text.
        int port = 8793;
        Environment.SetEnvironmentVariable("RWR_SITE_URL", $"http://127.0.0.1:{port}/local/");
        Ui.Run(() =>
        {
            Program.ShowSavers(new Settings { Zip = "98101", AllMonitors = false });
            SaverForm saver = Savers().Single();
            Assert.True(Ui.PumpUntil(() => Shows(saver, "Reconnecting to RetroWeather Rewind"), 10));
            using TestSite site = Site(port);
            // The site starts only after the failure, so this waits up to 20 seconds for a later
            // attempt to load it.
            Assert.True(Ui.PumpUntil(() => Shows(saver, "forecast"), 20));
            // Closed by hand, since no input is sent to end it.
            saver.Close();
        });
    }

    [Fact]
    public void PreviewFillsItsParentSilentlyAndIgnoresInput()
    {
        using TestSite site = Site(8792);
        Func<string, int> scripts = CaptureScripts();
        Ui.Run(() =>
        {
            using Form host = new() { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(300, 200) };
            host.Show();
            SaverForm preview = new(new Settings { Zip = "98101" }, host.Handle);
            bool exitRequested = false;
            preview.ExitRequested += (_, _) => exitRequested = true;
            preview.Show();
            // The preview takes its host's client size.
            Assert.Equal(host.ClientSize, preview.Size);
            Assert.True(Ui.PumpUntil(() => Shows(preview, "forecast"), 10));
            System.Diagnostics.Process.Start("xdotool", "key a")!.WaitForExit();
            // The key press must not raise ExitRequested within one second.
            Assert.False(Ui.PumpUntil(() => exitRequested, 1));
            preview.Close();
        });
        // One muted script and no unmuted one, although Settings.Muted is left false.
        Assert.Equal((1, 0), (scripts("muted:true"), scripts("muted:false")));
    }
}
