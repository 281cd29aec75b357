using System.Text.Json;

using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

/// <summary>Eine Variante: ein Prop mit einem anderen Bild.</summary>
public sealed record PropVariant(string Id, string File, string Title);

/// <summary>
/// Welche Darstellungen es von einem Prop gibt - eingetragen in
/// <c>variants.json</c> neben den Bildern.
/// Neue Bilder: eine Zeile dort, kein Rebuild.
/// </summary>
public sealed class PropVariants
{
    public IReadOnlyList<PropVariant> CatBowl { get; }
    public IReadOnlyList<PropVariant> DogBowl { get; }
    public IReadOnlyList<PropVariant> Fountain { get; }

    // Namen der Grunddateien.
    public const string OldBowl = "bowl", OldFountain = "fountain";

    private PropVariants(IReadOnlyList<PropVariant> cat, IReadOnlyList<PropVariant> dog,
        IReadOnlyList<PropVariant> fountain) =>
        (CatBowl, DogBowl, Fountain) = (cat, dog, fountain);

    public static PropVariants Parse(string json)
    {
        // Empty or whitespace input gives the built-in set.
        if (string.IsNullOrWhiteSpace(json)) return Builtin;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            IReadOnlyList<PropVariant> List(string key, IReadOnlyList<PropVariant> fallback)
            {
                // A missing or non-array list falls back on its own, so one bad list does not
                // affect the others.
                if (!r.TryGetProperty(key, out var a) || a.ValueKind != JsonValueKind.Array) return fallback;
                var vs = new List<PropVariant>();
                foreach (var v in a.EnumerateArray())
                {
                    var id = v.Str("id"); var f = v.Str("file");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(f)) continue;
                    // Among duplicate ids the first entry is kept.
                    if (vs.Any(x => x.Id == id)) continue; // doppelte Schlüssel überschreiben nicht
                    vs.Add(new(id, f, v.Str("title") ?? id));
                }
                // If every entry is invalid the fallback is used, so lists are never empty;
                // For(k)[0] relies on this.
                return vs.Count > 0 ? vs : fallback;
            }
            // The fountain list is read under the key OldFountain, so renaming that constant
            // changes the JSON key.
            return r.ValueKind != JsonValueKind.Object ? Builtin
                : new(List("catBowl", Builtin.CatBowl), List("dogBowl", Builtin.DogBowl),
                      List(OldFountain, Builtin.Fountain));
        }
        catch (JsonException) { return Builtin; } // eine kaputte Datei nimmt nicht alle Bilder mit
    }

    /// <summary>Liest <c>variants.json</c> aus den Ordnern in dieser Reihenfolge;
    /// die zuletzt gelesene Datei gewinnt.</summary>
    /// <remarks>Ein Ordner ohne <c>variants.json</c> liest sich wie gar keiner.</remarks>
    public static PropVariants Load(IEnumerable<string> dirs)
    {
        var v = Builtin;
        foreach (var d in dirs)
        {
            var p = Path.Combine(d, "variants.json");
            // Each file found replaces the whole result rather than merging. A later file without
            // "dogBowl" resets dog bowls to the built-in list, not to the earlier file's.
            try { if (File.Exists(p)) v = Parse(File.ReadAllText(p)); }
            catch (IOException) { /* ein geteilter Ordner, eine halb kopierte Datei */ }
        }
        return v;
    }

    /// <summary>Die Dateien einer Variante: erst die gewählte, dann die erste der Liste,
    /// dann die Grunddatei.</summary>
    public IReadOnlyList<string> Files(PropKind k, string id)
    {
        // The order is chosen, then first of the list, then the base file.
        var files = new List<string> { Chosen(k, id).File, For(k)[0].File };
        files.Add(k switch
        {
            PropKind.Bowl or PropKind.DogBowl => OldBowl,
            PropKind.Fountain => OldFountain,
            PropKind.Litter => "litter",
            _ => throw new ArgumentOutOfRangeException(nameof(k), k, null),
        });
        // Distinct keeps the first occurrence. If the chosen variant is also the first with file
        // "bowl", the result is just ["bowl"].
        return [.. files.Distinct()];
    }

    /// <summary>Eingebaut - was da liegt, bevor überhaupt eine Datei vorhanden ist.</summary>
    public static PropVariants Builtin { get; } = new(
        [new("klassisch", "bowl", "Schlicht hellblau")],
        [new("klassisch", "bowl", "Schlicht")],
        [new("klassisch", "fountain", "Klassisch weiß")]);

    public IReadOnlyList<PropVariant> For(PropKind k) => k switch
    {
        PropKind.Bowl => CatBowl, PropKind.DogBowl => DogBowl, PropKind.Fountain => Fountain,
        PropKind.Litter => [new("klassisch", "litter", "Katzenklo")],
        _ => throw new ArgumentOutOfRangeException(nameof(k), k, null),
    };

    /// <summary>Die gewählte, oder - unbekannt - die erste.</summary>
    public PropVariant Chosen(PropKind k, string id) =>
        For(k).FirstOrDefault(v => v.Id == id) ?? For(k)[0];

    /// <summary>
    /// Litter passes a null id, which matches nothing, so the first variant is used.
    /// </summary>
    public PropVariant Chosen(PropKind k, AppSettings s) => Chosen(k, k switch
    {
        PropKind.Bowl => s.CatBowlStyle, PropKind.DogBowl => s.DogBowlStyle, PropKind.Fountain => s.FountainStyle,
        PropKind.Litter => null,
        _ => throw new ArgumentOutOfRangeException(nameof(k), k, null),
    });
}
