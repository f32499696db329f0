/*
 * Turns free-form ZIP text into approximate coordinates and a place name by asking two public
 * geocoders in turn. Lookup takes the first five-digit run, or Office's when there is none. It
 * queries Zippopotam.us and then Open-Meteo's geocoding search, returning null when neither gives
 * a point inside the accepted US range. Every request URL goes through Via, so an environment
 * variable can redirect both hosts.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelriNex;

/// <summary>ZIP → rough lat/lon and place name.</summary>
internal static class ZipGeo
{
    /// <summary>Fallback ZIP used when the given one is not usable.</summary>
    public static string Office = "";

    /// <summary>
    /// Any error in the first service, including failing the bounds check, falls through to the
    /// second; an error there returns null.
    /// </summary>
    public static async Task<(double Lat, double Lon, string Name)?> Lookup(string? zip)
    {
        // For example, "ZIP 02139-4307" gives "02139".
        string z = Zip5(zip ?? "");
        if (z.Length != 5) z = Zip5(Office);
        if (z.Length != 5) return null;

        // US ZIPs via Zippopotam first; Open-Meteo geocoding as fallback.
        try
        {
            // Each request builds its own client with an 8-second timeout, so a slow host cannot
            // stall the lookup for long.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/1.19");
            string json = await http.GetStringAsync(Via($"https://api.zippopotam.us/us/{z}"));
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("places", out var places) || places.GetArrayLength() == 0)
                throw new InvalidOperationException();
            // Only the first place in the array is used.
            var p = places[0];
            // Zippopotam sends coordinates as strings; parsing with the invariant culture reads
            // "40.7" correctly under any locale.
            double lat = double.Parse(p.GetProperty("latitude").GetString() ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            double lon = double.Parse(p.GetProperty("longitude").GetString() ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            string city = p.TryGetProperty("place name", out var pn) ? (pn.GetString() ?? z) : z;
            // Reject points outside the US bounds.
            if (lat is < 18 or > 72 || lon is > -66 and < 172)
                throw new InvalidOperationException();
            return (lat, lon, city);
        }
        catch { }

        // Fallback: US-only geocoding by name.
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/1.21");
            string json = await http.GetStringAsync(
                Via($"https://geocoding-api.open-meteo.com/v1/search?name={z}&count=8&language=en&format=json&country=US"));
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("results", out var res)) return null;
            foreach (var it in res.EnumerateArray())
            {
                string cc = it.TryGetProperty("country_code", out var c) ? (c.GetString() ?? "") : "";
                // Results are filtered on country_code US again, even though the query already
                // asks for the US.
                if (!cc.Equals("US", StringComparison.OrdinalIgnoreCase)) continue;
                // A missing or non-numeric coordinate becomes 0, which fails the latitude bound,
                // so that entry is skipped.
                double la = it.TryGetProperty("latitude", out var latProp) && latProp.TryGetDouble(out var dl) ? dl : 0;
                double lo = it.TryGetProperty("longitude", out var lonProp) && lonProp.TryGetDouble(out var dlo) ? dlo : 0;
                // These are the same bounds as the first service. Latitude must be 18 to 72, and
                // longitude at most -66 or at least 172, so -74 passes and 10 is rejected.
                if (la is < 18 or > 72 || lo is > -66 and < 172) continue;
                string name = it.TryGetProperty("name", out var nm) ? (nm.GetString() ?? z) : z;
                return (la, lo, name);
            }
        }
        catch { return null; }
        // Reached when the results array has no acceptable US entry.
        return null;
    }

    /// <summary>A geocoder's address; the setting WELRINEX_GEOCODER (runs and tests: the stand-in) takes
    /// the place of every geocoding host, which stays as the first part of the path.</summary>
    public static string Via(string url) => Environment.GetEnvironmentVariable("WELRINEX_GEOCODER") is { Length: > 0 } g
        ? g.TrimEnd('/') + "/" + url["https://".Length..] : url;

    /// <summary>
    /// Returns the first run of five digits anywhere in the text, so "123456" gives "12345". Text
    /// without such a run gives "".
    /// </summary>
    public static string Zip5(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var m = Regex.Match(raw, @"\d{5}");
        return m.Success ? m.Value : "";
    }
}
