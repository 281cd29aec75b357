using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tierfamilie.Core.Model;

/// <summary>
/// The character a creature follows: how lively, sleepy, curious,
/// shy and sociable it is.
/// </summary>
public sealed record Personality
{
    /// <summary>
    /// All traits at their defaults.
    /// </summary>
    public static readonly Personality Balanced = new();

    /// <summary>
    /// The JSON keys are fixed here, whatever naming policy the options use.
    /// </summary>
    [JsonPropertyName("activity")] public double Activity { get; init; } = 0.5;
    [JsonPropertyName("sleepiness")] public double Sleepiness { get; init; } = 0.5;
    [JsonPropertyName("curiosity")] public double Curiosity { get; init; } = 0.5;
    [JsonPropertyName("shyness")] public double Shyness { get; init; } = 0.4;
    [JsonPropertyName("sociability")] public double Sociability { get; init; } = 0.5;
}

/// <summary>Which dog sprite a creature uses (balu, frieda, or milo).</summary>
public static class DogBreeds
{
    /// <summary>
    /// The hash pick below indexes this array, so reordering or adding keys changes the sprite of
    /// dogs without a matching id or wanted key.
    /// </summary>
    public static readonly string[] Keys = { "balu", "frieda", "milo" };

    /// <summary>
    /// Unknown keys are shown as they are.
    /// </summary>
    public static string Title(string key) => key switch
    {
        "balu" => "Golden Retriever (wie Balu)",
        "frieda" => "Rauhaardackel (wie Frieda)",
        "milo" => "Border Collie (wie Milo)",
        _ => key,
    };

    /// <summary>The dog's own id first, then the asked-for key,
    /// then a stable pick from a hash of the id.</summary>
    public static string SpriteKey(string id, string? wanted = null)
    {
        // A matching id wins over wanted. A null wanted is skipped.
        foreach (string k in new[] { id, wanted })
            if (k != null && Keys.Contains(k)) return k;
        int h = 0;
        // Taking the modulo at each step keeps h small, so it never overflows. Unlike
        // string.GetHashCode, the result is the same on every run. Example: "ab" gives 97, then
        // 3105, and 3105 % 3 = 0, which picks "balu".
        foreach (var r in id.EnumerateRunes()) h = (h * 31 + r.Value) % 9973;
        return Keys[h % Keys.Length];
    }
}

/// <summary>The coat patterns and their display names.</summary>
public static class CoatPatterns
{
    public static readonly string[] All =
        { "solid", "tabby", "tuxedo", "calico", "tortie", "bicolor", "van", "colorpoint" };

    /// <summary>
    /// Unknown patterns are shown as they are.
    /// </summary>
    public static string DisplayName(string p) => p switch
    {
        "solid" => "Einfarbig",
        "tabby" => "Getigert (Tabby)",
        "tuxedo" => "Smoking (Tuxedo)",
        "calico" => "Glückskatze (Calico)",
        "tortie" => "Schildpatt",
        "bicolor" => "Zweifarbig",
        "van" => "Weiß mit Flecken (Van)",
        "colorpoint" => "Point (Siam)",
        _ => p,
    };
}

/// <summary>Coat, markings and eyes of a drawn creature.</summary>
public sealed record CatAppearance
{
    [JsonPropertyName("pattern")] public string Pattern { get; init; } = "solid";
    [JsonPropertyName("base")] public string Base { get; init; } = "#3B3A40";
    [JsonPropertyName("secondary")] public string Secondary { get; init; } = "#F2EEE6";
    [JsonPropertyName("accent")] public string Accent { get; init; } = "#222126";
    [JsonPropertyName("eyes")] public string Eyes { get; init; } = "#E3B843";
    [JsonPropertyName("nose")] public string Nose { get; init; } = "#5A4A50";
}
