using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Tierfamilie.Core.Model;

public sealed record CatProfile
{
    /// <summary>
    /// Both "dog" and "hund" count as a dog when read (IsDog, FromJson); the factories and readers
    /// here set only "dog".
    /// </summary>
    public const string Dog = "dog";
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;
    [JsonPropertyName("appearance")]
    public CatAppearance Appearance { get; init; } = new();
    [JsonPropertyName("personality")]
    public Personality Personality { get; init; } = new();
    /// <summary>
    /// Tierart. <c>null</c> ist eine Katze — auch alle älteren Tierfamilie-Versionen
    /// schreiben kein <c>species</c> und laden so das ganze Netz unberührt; eine
    /// ältere Apparat-Version ignoriert das unbekannte Feld.
    /// </summary>
    [JsonPropertyName("species"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Species { get; init; }

    /// <summary>
    /// Rasse einer Hundekachel (eine Zeichnung, siehe <see cref="DogBreeds"/>).
    /// Katzen laden sie nie.
    /// </summary>
    [JsonPropertyName("sprite"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sprite { get; init; }

    [JsonIgnore]
    public bool IsDog => Species is Dog or "hund";

    /// <summary>
    /// Rasse samt Rückfall (<see cref="DogBreeds.SpriteKey"/>) — kein Hund eine Katze.
    /// </summary>
    [JsonIgnore]
    public string? Breed => IsDog ? DogBreeds.SpriteKey(Id, Sprite) : null;

    /// <summary>
    /// Kopie gemäß einer Rasse aus <see cref="DefaultDogs"/> — Kachel und Eigenschaften
    /// gemeinsam, wie eine Fellfarbe. Unbekannte Rasse: unverändert.
    /// </summary>
    public CatProfile WithBreed(string key)
    {
        // Only Sprite and Appearance are replaced; Id, Name, Personality and Species stay. A key
        // that is not a DefaultDogs Id returns this same instance.
        var d = DefaultDogs.FirstOrDefault(d => d.Id == key);
        return d is null ? this : this with { Sprite = key, Appearance = d.Appearance };
    }

    /// <summary>
    /// Das Haustier-Format des Servers (<i>tierfamilie-host.md</i>): geführtes
    /// kleingeschriebenes Objekt samt <c>species</c>, bei Hund ohne
    /// <c>appearance.pattern</c> (der Apparat hat bei Hund kein Muster). Ohne Feld
    /// ist ein Haustier immer eine Katze und ein älterer Apparat versteht es.
    /// </summary>
    public JsonObject ToServerJson()
    {
        // Species and Sprite are left out when null, because their attribute overrides the
        // options' Never. So a cat carries no species key, and IsDog and Breed are never written.
        var json = JsonSerializer.SerializeToNode(this, Json)!.AsObject();
        // Only the dog's JSON copy loses pattern; the record itself keeps it.
        if (IsDog && json["appearance"] is JsonObject a) a.Remove("pattern");
        return json;
    }

    /// <summary>Ein neuer Hund: gewürfelte Rasse <i>und</i> Eigenschaften — wie eine
    /// Fellfarbe beim Katzen-Neuen. Mit <paramref name="seed"/> folgt die Rasse
    /// daraus statt aus dem Würfel.</summary>
    public static CatProfile MakeNewDog(IReadOnlyCollection<CatProfile> existing,
        string? name = null, string? seed = null)
    {
        // Numbering starts after the current dog count but must be unique among all pet names.
        // With dogs "Hund 1" and "Hund 2" and a cat renamed "Hund 3", the result is "Hund 4".
        int n = existing.Count(c => c.IsDog) + 1;
        string nm = $"Hund {n}";
        while (existing.Any(c => c.Name == nm))
        {
            n++;
            nm = $"Hund {n}";
        }

        // Eine Rasse muss eine echte Hundekachel sein — das ist die Zeichnung.
        var key = seed is null
            ? DogBreeds.Keys[Rnd.R.Next(DogBreeds.Keys.Length)]
            : DogBreeds.SpriteKey(seed, null);
        // Every breed key must be a DefaultDogs Id, else First throws. The copy keeps the breed's
        // looks, personality and Species = Dog. The Id is "dog-" plus 8 hex digits of a new GUID,
        // 12 characters in all.
        return DefaultDogs.First(d => d.Id == key) with
        {
            Id = $"dog-{Guid.NewGuid():N}"[..12],
            Name = string.IsNullOrWhiteSpace(name) ? nm : name.Trim(),
            Enabled = true,
            Sprite = key,
        };
    }

    public static CatProfile MakeNew(IReadOnlyCollection<CatProfile> existing)
    {
        // Counts every pet, dogs included, so with three pets the first candidate is "Katze 4". It
        // is bumped until no pet uses the name.
        int n = existing.Count + 1;
        string name = $"Katze {n}";
        while (existing.Any(c => c.Name == name)) { n++; name = $"Katze {n}"; }
        return new CatProfile
        {
            Id = $"cat-{Guid.NewGuid():N}"[..12],
            Name = name,
            Enabled = true,
            Appearance = NewLooks[Rnd.R.Next(NewLooks.Length)],
            Personality = Personality.Balanced,
        };
    }

    /// <summary>
    /// A new cat gets one whole set at random, never colours mixed from different sets.
    /// </summary>
    private static readonly CatAppearance[] NewLooks =
    [
        new() { Pattern = "solid",     Base = "#3B3A40", Secondary = "#F2EEE6", Accent = "#222126", Eyes = "#E3B843", Nose = "#5A4A50" },
        new() { Pattern = "tabby",     Base = "#D98B3A", Secondary = "#F6E9D2", Accent = "#A65A1E", Eyes = "#C9A227", Nose = "#E88A98" },
        new() { Pattern = "bicolor",   Base = "#6E6A73", Secondary = "#F5F2EC", Accent = "#4B4851", Eyes = "#7FB2D9", Nose = "#E58FA0" },
        new() { Pattern = "colorpoint", Base = "#5B4336", Secondary = "#EFE3CF", Accent = "#3E2C22", Eyes = "#5EA6E0", Nose = "#6A4B44" },
        new() { Pattern = "tortie",    Base = "#C9742E", Secondary = "#F1E6D6", Accent = "#2E2623", Eyes = "#D8A83A", Nose = "#3A2B2A" },
    ];

    /// <summary>
    /// Die Apparat-Smoke-Katzen: Fellfarbe wie im Apparat-Master, Eigenschaften wie
    /// in <i>protokoll.md</i> §30.1 — keine Vorgabe ist eine Absicht.
    /// </summary>
    public static IReadOnlyList<CatProfile> Defaults { get; } =
    [
        new()
        {
            // No Species is set, so the defaults are cats.
            Id = "mara", Name = "Mara",
            Appearance = new() { Pattern = "van", Base = "#C9824A", Secondary = "#F6F2EA", Accent = "#5E5249", Eyes = "#B9B04A", Nose = "#E8A0AC" },
            Personality = new() { Activity = 0.6, Sleepiness = 0.6, Curiosity = 0.75, Shyness = 0.3, Sociability = 0.6 },
        },
        new()
        {
            Id = "donna", Name = "Donna",
            Appearance = new() { Pattern = "calico", Base = "#B86F36", Secondary = "#F1ECE3", Accent = "#2A2320", Eyes = "#C9A43A", Nose = "#7A5048" },
            Personality = new() { Activity = 0.4, Sleepiness = 0.75, Curiosity = 0.45, Shyness = 0.55, Sociability = 0.5 },
        },
        new()
        {
            Id = "pixie", Name = "Pixie",
            Appearance = new() { Pattern = "van", Base = "#D59A5E", Secondary = "#FAF6EF", Accent = "#4A3B32", Eyes = "#A9A548", Nose = "#EFA3B0" },
            Personality = new() { Activity = 0.9, Sleepiness = 0.3, Curiosity = 0.9, Shyness = 0.2, Sociability = 0.75 },
        },
    ];

    /// <summary>
    /// Die drei Apparat-Smoke-Hunde (protokoll.md §30.2): drei Charaktere.
    /// </summary>
    public static IReadOnlyList<CatProfile> DefaultDogs { get; } =
    [
        new()
        {
            // These Ids double as breed keys: WithBreed, MakeNewDog and DogFromJson look a breed
            // up by Id here.
            Id = "balu", Name = "Balu", Species = Dog,
            Appearance = new() { Pattern = "solid", Base = "#D9A441", Secondary = "#F0D9A0", Accent = "#B37A2A", Eyes = "#5A3A22", Nose = "#2A2220" },
            Personality = new() { Activity = 0.6,  Sleepiness = 0.55, Curiosity = 0.55, Shyness = 0.1,  Sociability = 0.95 },
        },
        new()
        {
            Id = "frieda", Name = "Frieda", Species = Dog,
            Appearance = new() { Pattern = "solid", Base = "#6E4A30", Secondary = "#C49A6C", Accent = "#3A281C", Eyes = "#3A2A1E", Nose = "#1E1A18" },
            Personality = new() { Activity = 0.55, Sleepiness = 0.6,  Curiosity = 0.9,  Shyness = 0.35, Sociability = 0.6  },
        },
        new()
        {
            Id = "milo", Name = "Milo", Species = Dog,
            Appearance = new() { Pattern = "bicolor", Base = "#25242A", Secondary = "#F4F1EA", Accent = "#25242A", Eyes = "#6B4A2A", Nose = "#1E1C1E" },
            Personality = new() { Activity = 0.95, Sleepiness = 0.25, Curiosity = 0.8,  Shyness = 0.2,  Sociability = 0.8  },
        },
    ];

    /// <summary>
    /// Der kanonische Apparat-JSON (UTF-8, sortierte Schlüssel, keine Zeilenumbrüche,
    /// keine überflüssigen Leerzeichen) für die Schreibrechte-Signatur
    /// (tierfamilie-host.md §1.6).
    /// </summary>
    public string CanonicalJson() => Canonical(JsonSerializer.SerializeToNode(this, Json)!);

    /// <summary>
    /// Object keys are sorted ordinally and written serializer-escaped, and array order is kept. A
    /// null value becomes "null"; numbers, strings and booleans use the node's own JSON text.
    /// Signer and checker must produce this same string.
    /// </summary>
    private static string Canonical(JsonNode n) => n switch
    {
        JsonObject o => "{" + string.Join(",", o.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => JsonSerializer.Serialize(kv.Key) + ":" + Canonical(kv.Value!))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(Canonical)) + "]",
        null => "null",
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// Explicit JsonPropertyName names win over the camelCase policy. Never writes nulls elsewhere,
    /// but the Species and Sprite attributes still drop them.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    /// <summary>
    /// Haustier aus dem JSON eines Löschrechte-Profils (tierfamilie-host.md §1.6) —
    /// derselbe kanonische Stand; unvollständig/falsch typisiert → <c>null</c>.
    /// </summary>
    /// <param name="dog">
    /// im selben Satz wählte der Aufrufer schon aus
    /// <c>species</c> — sonst ein zweiter, stiller
    /// Bruch derselben Wahrheit (<i>protokoll.md</i> §31.1)
    /// </param>
    public static CatProfile? FromJson(JsonElement e, bool? dog = null)
    {
        try
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // A caller's dog decision wins over the file's species. Without one, only a string
            // "dog" or "hund" makes a dog.
            bool isDog = dog ?? (e.TryGetProperty("species", out var sp)
                && sp.ValueKind == JsonValueKind.String
                && sp.GetString() is Dog or "hund");
            // Dogs take the lenient path, where missing fields are filled from the breed. Cats
            // below must be complete or they come back null.
            if (isDog) return DogFromJson(e);
            // All five keys must exist; their types are checked next.
            if (!e.TryGetProperty("id", out _) || !e.TryGetProperty("name", out _)
                || !e.TryGetProperty("enabled", out _) || !e.TryGetProperty("appearance", out var ap)
                || !e.TryGetProperty("personality", out var ps)) return null;
            // Datei mit falschem Typ ist wie fehlende Datei (server-rollen.md §9.10):
            // TryGetProperty prüft nur das Vorhandensein, der Deserializer sieht
            // "appearance": [] als []-Objekt — ohne diese Tiefe ist die Datei
            // unlesbar und löscht sich beim ersten Aufräum-Durchlauf selbst.
            // Ein Hund hat kein Muster (protokoll.md §30.2) — die Katzenknöpfe
            // waren bei Hund ausgegraut, wirkten und wurden gespeichert: der Host
            // prüft nur die Pflichtfarben, die Datei lief in den Wegwerfkorb.
            foreach (var n in isDog
                ? new[] { "base", "secondary", "accent", "eyes", "nose" }
                : new[] { "pattern", "base", "secondary", "accent", "eyes", "nose" })
                if (!ap.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.String) return null;
            // Traits must be JSON numbers, so a string such as "0.5" rejects the pet. Ranges are
            // not checked.
            foreach (var n in new[] { "activity", "sleepiness", "curiosity", "shyness", "sociability" })
                if (!ps.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Number) return null;
            // An unknown pattern rejects the whole cat rather than falling back.
            if (!isDog && !CoatPatterns.All.Contains(
                    ap.GetProperty("pattern").GetString())) return null;
            // Deserialize can still throw JsonException on other mistyped fields, such as a
            // numeric id; the catch turns that into null.
            var c = JsonSerializer.Deserialize<CatProfile>(e, Json)!;
            // "hund" eines alten Eintrags kann nicht anders stehenbleiben als
            // eingebetteter Wert — die Einbettung ist tot (protokoll.md §31.1)
            return c with { Species = null, Sprite = null };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Ein eingetragener Hund: fehlen Fellfarbe oder Eigenschaften in der Datei, bringt
    /// die Rasse sie mit (DefaultDogs[Id]). Id bleibt, die Zeichnung stammt aus sprite,
    /// über die Id fällt sie zurück.
    /// </summary>
    private static CatProfile? DogFromJson(JsonElement e)
    {
        // Only id is required for a dog; everything else falls back to the breed.
        if (!e.TryGetProperty("id", out var i) || i.ValueKind != JsonValueKind.String) return null;
        string id = i.GetString()!;
        string? sprite = e.TryGetProperty("sprite", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;
        // The breed comes from sprite, else from the id (see SpriteKey); its entry supplies every
        // missing value.
        var d = DefaultDogs.First(d => d.Id == DogBreeds.SpriteKey(id, sprite));
        var name = e.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString()! : d.Name;
        // Only a literal false disables; a missing or non-boolean enabled means true.
        bool enabled = !(e.TryGetProperty("enabled", out var x) && x.ValueKind == JsonValueKind.False);
        // Der Server lädt alte Datensätze unverändert (protokoll.md Rang 12↔13):
        // ohne die Felder steht der Standard
        var a = d.Appearance;
        // All five colours must be strings, or the breed's whole appearance is kept. The file's
        // pattern is ignored and replaced by "solid".
        if (e.TryGetProperty("appearance", out var ap) && ap.ValueKind == JsonValueKind.Object
            && new[] { "base", "secondary", "accent", "eyes", "nose" }
                .All(k => ap.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String))
            a = new CatAppearance   // "pattern": "solid" — der Hund hat keines
            {
                Pattern   = "solid",
                Base   = ap.GetProperty("base").GetString()!,
                Secondary = ap.GetProperty("secondary").GetString()!,
                Accent    = ap.GetProperty("accent").GetString()!,
                Eyes      = ap.GetProperty("eyes").GetString()!,
                Nose      = ap.GetProperty("nose").GetString()!,
            };
        // The same all-or-nothing rule applies to traits, and a null result keeps the breed's.
        var p = d.Personality;
        if (e.TryGetProperty("personality", out var ps) && ps.ValueKind == JsonValueKind.Object
            && new[] { "activity", "sleepiness", "curiosity", "shyness", "sociability" }
                .All(k => ps.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number))
            p = JsonSerializer.Deserialize<Personality>(ps, Json) ?? p;
        // "hund" is normalised to "dog". Sprite is kept as read, possibly null, so Breed then
        // resolves through the id.
        return new CatProfile { Id = id, Name = name, Enabled = enabled, Species = Dog,
                                Appearance = a, Personality = p, Sprite = sprite };
    }
}
