using System.Text.Json;

namespace Tierfamilie.Core.Account;

/// <summary>
/// One practice or clinic from the directory: a place somebody can reach or go to.
/// </summary>
public sealed record Vet
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Street { get; init; } = "";
    public string Housenumber { get; init; } = "";
    public string Postcode { get; init; } = "";
    public string City { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Website { get; init; } = "";
    public string OpeningHours { get; init; } = "";
    public bool Emergency { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }

    /// <summary>Only present while a position is known.</summary>
    public double? DistanceKm { get; init; }

    /// <summary>The page for one place on the site.</summary>
    public string Url { get; init; } = "";

    /// <summary><c>Street Nr, Postcode City</c>, without the missing parts.</summary>
    public string Address
    {
        get
        {
            string first = string.Join(" ", new[] { Street, Housenumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
            string second = string.Join(" ", new[] { Postcode, City }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Blank parts and empty halves are left out, so Street "A", no number, Postcode "P",
            // City "C" gives "A, P C".
            return string.Join(", ", new[] { first, second }.Where(s => s.Length > 0));
        }
    }

    /// <summary>Where the place is, on openstreetmap.org.</summary>
    public string MapUrl => FormattableString.Invariant($"https://www.openstreetmap.org/?mlat={Lat}&mlon={Lon}#map=17/{Lat}/{Lon}");

    /// <summary>
    /// Url is resolved against the current site, so a relative page path follows a TIERFAMILIE_API
    /// override. An empty Url gives null.
    /// </summary>
    public string? PageUrl => string.IsNullOrEmpty(Url) ? null : new Uri(Api.Base, Url).ToString();
}

/// <summary>
/// The directory. The request is the website's own; the answer is passed on unchanged.
/// </summary>
public static class VetSearch
{
    /// <summary>
    /// Lists practices and clinics, optionally only those offering emergency service.
    /// </summary>
    public static async Task<List<Vet>> Search(Api api, string query, bool emergency, int limit = 40)
    {
        List<KeyValuePair<string, string>> q = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("q", query.Trim()),
            new KeyValuePair<string, string>("limit", limit.ToString()),
        };
        // The emergency filter is sent only when wanted. Without it the parameter is absent, not
        // "0".
        if (emergency) q.Add(new KeyValuePair<string, string>("notdienst", "1"));

        JsonElement json = await api.Call("GET", "vets", q).ConfigureAwait(true);
        // A missing or non-array "vets" yields an empty list, not an error.
        if (!json.TryGetProperty("vets", out JsonElement list) || list.ValueKind != JsonValueKind.Array) return new List<Vet>();

        // JSON null entries deserialize to null and are dropped, so the list holds only real
        // entries.
        return list.EnumerateArray().Select(v => v.Deserialize<Vet>(JsonOptions)).Where(v => v is not null).Select(v => v!).ToList();
    }

    /// <summary>
    /// Matching ignores case, so "lat" and "Lat" both fill Lat.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
}
