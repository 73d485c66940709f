/*
 * Each test starts with the registry key deleted, the site pointed at loopback port 1, and a
 * German culture so that comma-decimal formatting would show up. Geolocation answers come from a
 * TestSite.
 */
using System.Globalization;
using Microsoft.Win32;

namespace RetroWeatherRewind.Tests;

/// <summary>The place the saver resolves, and the settings dialog and Load.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Only compared as text; the resolver builds this address and never requests it.
    /// </summary>
    private const string Site = "http://127.0.0.1:1/local/";

    public SettingsTests()
    {
        // Passing false means no exception is thrown when the key is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\RetroWeatherRewind", false);
        Environment.SetEnvironmentVariable("RWR_SITE_URL", Site);
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
    }

    private static string Resolve(Settings settings) =>
        LocationResolver.ResolveAsync(settings, CancellationToken.None).GetAwaiter().GetResult();

    private static string Geolocate(int status, string answer)
    {
        using TestSite geo = new(8790, status, answer);
        Environment.SetEnvironmentVariable("RWR_GEO_URL", "http://127.0.0.1:8790/json/");
        return Resolve(new Settings());
    }

    [Fact]
    public void ZipThenCachedPlaceInInvariantNumbersComeBeforeAnyLookup()
    {
        // The ZIP is used even though a cached latitude is set.
        Assert.Equal(Site + "?zip=98101", Resolve(new Settings { Zip = "98101", CachedLat = 1 }));
        Assert.Equal(Site + "?loc=47.6062,-122.3321&via=cache", Resolve(new Settings { CachedLat = 47.6062, CachedLon = -122.3321 }));
    }

    [Fact]
    public void GeolocatedPlaceIsSavedForTheNextStart()
    {
        Assert.Equal(Site + "?loc=47.6062,-122.3321&via=ip",
            Geolocate(200, "{\"city\":\"Seattle\",\"region_code\":\"WA\",\"latitude\":47.6062,\"longitude\":-122.3321}"));
        Settings saved = Settings.Load();
        Assert.Equal(("Seattle", "WA", 47.6062, -122.3321), (saved.CachedCity, saved.CachedState, saved.CachedLat, saved.CachedLon));
    }

    /// <summary>
    /// A 404 fails the status check and a 200 without coordinates fails the coordinate pattern;
    /// both give the bare site.
    /// </summary>
    [Theory]
    [InlineData(404, "{\"latitude\":1,\"longitude\":2}")]
    [InlineData(200, "{\"city\":\"Nowhere\"}")]
    public void FailedLookupGivesThePlainSiteAndSavesNothing(int status, string answer)
    {
        Assert.Equal(Site, Geolocate(status, answer));
        Assert.False(Settings.Load().HasCachedLocation);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DialogSavesOnOkOnly(bool ok)
    {
        Ui.Run(() =>
        {
            SettingsForm dialog = new(Settings.Load());
            dialog.Shown += (_, _) =>
            {
                // Runs inside Shown, so the modal loop is already running when the padded ZIP is
                // typed, every box is toggled and a button is clicked.
                dialog.Controls.OfType<TextBox>().Single().Text = " 98101 ";
                dialog.Controls.OfType<CheckBox>().ToList().ForEach(box => box.Checked = !box.Checked);
                dialog.Controls.OfType<Button>().Single(b => b.Text == (ok ? "OK" : "Cancel")).PerformClick();
            };
            dialog.ShowDialog();
        });
        Settings saved = Settings.Load();
        // Trace from fresh defaults ("", false, true): OK stores the trimmed ZIP and both boxes
        // flipped, giving ("98101", true, false).
        Assert.Equal(ok ? ("98101", true, false) : ("", false, true), (saved.Zip, saved.Muted, saved.AllMonitors));
    }

    [Fact]
    public void LoadTrimsTheZipAndReadsBadCoordinatesAsNoPlace()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\RetroWeatherRewind"))
        {
            key.SetValue("Zip", " 98101 ");
            // A comma-decimal value must read as no place, even under the German test culture.
            key.SetValue("CachedLat", "47,6");
        }
        Settings loaded = Settings.Load();
        // A missing AllMonitors value loads as true.
        Assert.Equal(("98101", true, false), (loaded.Zip, loaded.AllMonitors, loaded.HasCachedLocation));
    }
}
