/*
 * Stores per-user screensaver options in the current user's registry key and reads them back with
 * defaults. Load returns a default instance when the key is missing; otherwise it fills each
 * property from its named value. Save creates the key if needed and writes every property,
 * booleans as DWORD 0/1 and coordinates as invariant-culture strings so they parse back the same
 * under any locale.
 */
using System.Globalization;
using Microsoft.Win32;

namespace RetroWeatherRewind;

/// <summary>
/// HKCU\Software\RetroWeatherRewind. Per-user only (no elevation).
/// </summary>
public sealed class Settings
{
    private const string KeyPath = @"Software\RetroWeatherRewind";

    public string Zip { get; set; } = "";
    public bool Muted { get; set; }
    public bool AllMonitors { get; set; } = true;

    /// <summary>Last geolocated/resolved place, cached so the next launch jumps
    /// straight to the forecast instead of asking which city (empty = unset).</summary>
    public string CachedCity { get; set; } = "";
    public string CachedState { get; set; } = "";
    public double CachedLat { get; set; }
    public double CachedLon { get; set; }
    /// <summary>
    /// A place counts as cached when either coordinate is nonzero, so a location at exactly 0,0
    /// reads as unset.
    /// </summary>
    public bool HasCachedLocation => CachedLat != 0 || CachedLon != 0;

    public static Settings Load()
    {
        Settings s = new();
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key is null) return s;

        s.Zip = (key.GetValue("Zip") as string ?? "").Trim();
        s.Muted = ReadBool(key, "Muted", false);
        // A missing AllMonitors value falls back to true, matching the property's initial value.
        s.AllMonitors = ReadBool(key, "AllMonitors", true);
        s.CachedCity = key.GetValue("CachedCity") as string ?? "";
        s.CachedState = key.GetValue("CachedState") as string ?? "";
        s.CachedLat = ReadDouble(key, "CachedLat");
        s.CachedLon = ReadDouble(key, "CachedLon");
        return s;
    }

    public void Save()
    {
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (key is null) return;

        key.SetValue("Zip", Zip ?? "");
        key.SetValue("Muted", Muted ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("AllMonitors", AllMonitors ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("CachedCity", CachedCity ?? "");
        key.SetValue("CachedState", CachedState ?? "");
        key.SetValue("CachedLat", CachedLat.ToString(CultureInfo.InvariantCulture));
        key.SetValue("CachedLon", CachedLon.ToString(CultureInfo.InvariantCulture));
    }

    private static bool ReadBool(RegistryKey key, string name, bool fallback)
    {
        object? v = key.GetValue(name);
        // Any nonzero stored integer reads as true; for example, a stored DWORD 2 gives true.
        return v is null ? fallback : Convert.ToInt32(v) != 0;
    }

    private static double ReadDouble(RegistryKey key, string name)
    {
        // A missing or non-string value makes TryParse fail and yields 0, which leaves
        // HasCachedLocation false when both coordinates fail.
        return double.TryParse(key.GetValue(name) as string,
            NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
