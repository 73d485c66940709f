/*
 * Builds the forecast address the saver opens, trying sources in a fixed order: a stored ZIP, then
 * the cached coordinates, then a geolocation lookup, then the bare site. A successful lookup
 * writes city, region and coordinates into the passed Settings and saves them, so the next call
 * takes the cache branch without a request. Both addresses can be replaced through environment
 * variables, which are read on every call.
 */
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RetroWeatherRewind;

/// <summary>
/// The forecast address for the saver: by ZIP, else by the cached place, else by IP geolocation
/// (cached for the next start), else the site's own start page.
/// </summary>
public static class LocationResolver
{
    // RWR_SITE_URL and RWR_GEO_URL point these elsewhere.
    private const string SiteUrl = "https://forecast-saver.example/local/";
    private const string GeoUrl = "https://ipapi.co/json/";

    public static async Task<string> ResolveAsync(Settings settings, CancellationToken cancellationToken)
    {
        string site = Environment.GetEnvironmentVariable("RWR_SITE_URL") ?? SiteUrl;
        // Checked first, so a ZIP wins even when a cached place exists; a ZIP of only spaces is
        // not empty here and is escaped into the query.
        if (!string.IsNullOrEmpty(settings.Zip))
            return site + "?zip=" + Uri.EscapeDataString(settings.Zip);
        if (settings.HasCachedLocation)
            return site + "?loc=" + Coordinates(settings) + "&via=cache";

        try
        {
            using HttpClient http = new();
            using HttpResponseMessage response = await http.GetAsync(
                Environment.GetEnvironmentVariable("RWR_GEO_URL") ?? GeoUrl, cancellationToken);
            response.EnsureSuccessStatusCode();
            Place? place = new DataContractJsonSerializer(typeof(Place))
                .ReadObject(await response.Content.ReadAsStreamAsync()) as Place;
            // Both coordinates must be present: a null answer or a missing latitude or longitude,
            // such as {"city":"Nowhere"}, returns the bare site and saves nothing.
            if (place?.Latitude is not double lat || place.Longitude is not double lon)
                return site;

            settings.CachedCity = place.City ?? "";
            settings.CachedState = place.RegionCode ?? "";
            settings.CachedLat = lat;
            settings.CachedLon = lon;
            // Saved before returning, so the next start uses the cache branch.
            settings.Save();
            return site + "?loc=" + Coordinates(settings) + "&via=ip";
        }
        catch (Exception)
        {
            // Covers network errors, a non-success status, unreadable JSON and cancellation alike.
            return site;
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark: 47.6062 and -122.3321 give
    /// "47.6062,-122.3321", where German formatting would give "47,6062" and clash with the
    /// separating comma.
    /// </summary>
    private static string Coordinates(Settings settings) =>
        settings.CachedLat.ToString(CultureInfo.InvariantCulture) + "," +
        settings.CachedLon.ToString(CultureInfo.InvariantCulture);

    /// <summary>The geolocation service's answer.</summary>
    [DataContract]
    private sealed class Place
    {
        [DataMember(Name = "city")] public string? City { get; set; }
        [DataMember(Name = "region_code")] public string? RegionCode { get; set; }
        [DataMember(Name = "latitude")] public double? Latitude { get; set; }
        [DataMember(Name = "longitude")] public double? Longitude { get; set; }
    }
}
