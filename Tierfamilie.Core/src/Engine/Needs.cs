using System.Text.Json;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

/// <summary>
/// Die drei Bedürfnisse überleben einen Neustart — und laufen weiter, während die
/// App zu ist. Eine Katze, die über Nacht nicht gefüttert wird, hat morgen früh
/// Hunger; genau das soll sie auch.
/// </summary>
public static class Needs
{
    private static Stored? _cache;

    internal static void Forget() => _cache = null;

    private static string FilePath => AppPaths.File("needs.json");

    private static Stored Data
    {
        get
        {
            if (_cache != null) return _cache;
            try
            {
                // A missing, unreadable or malformed file, or one holding JSON null, yields a
                // fresh Stored, which the next save writes over the old file.
                _cache = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), CatProfile.Json)
                    : null;
            }
            catch (Exception)
            {
                _cache = null;
            }
            return _cache ??= new Stored();
        }
    }

    private static double NowSec => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary> "Alle sind weg": die gemerkten Bedürfnisse zu <em>frisch geschlüpft</em>. </summary>
    public static void ClearPets()
    {
        Data.Cats.Clear();
        try
        {
            // Without an existing file, the cleared needs stay only in the cache.
            if (File.Exists(FilePath)) AppPaths.WriteAllText(FilePath,
                JsonSerializer.Serialize(Data, CatProfile.Json));
        }
        catch (IOException) { }
    }

    public static void Restore(Cat cat)
    {
        if (!Data.Cats.TryGetValue(cat.Profile.Id, out var e)) return;
        // Längere Pause schadet nicht; vier Stunden zählen noch voll, darüber
        // hinaus nicht.
        var gone = Math.Clamp(NowSec - e.SavedAt, 0, 14400);
        // The rise is capped at 1. For example, stored 0.4, a rate of 0.00005 per second and 3600
        // s away give 0.4 + 0.18 = 0.58.
        cat.Hunger  = Math.Min(1, e.Hunger  + gone * cat.HungerRate);
        cat.Thirst  = Math.Min(1, e.Thirst  + gone * cat.ThirstRate);
        cat.Bladder = Math.Min(1, e.Bladder + gone * cat.BladderRate);
        if (e.Affection >= 0) cat.Affection = e.Affection;
    }

    /// <summary> Die Dinge, wie man sie verlassen hat: Wasser, Näpfe, Kratzbaum. </summary>
    public static void RestoreProps(Scene scene)
    {
        var s = Data;
        s.Props ??= new PropState();
        // Zwei Näpfe: einmalig umstellen — gibt es nur Hunde, wird der alte
        // gemeinsame Napf zu ihrem. (Vor dem LoadPropState.)
        if (!s.TwoBowls)
        {
            // The flag is set before moving anything, so the switch happens once per stored data.
            // It reaches the file only with the next Save.
            s.TwoBowls = true;
            if (!scene.Settings.Cats.Any(c => !c.IsDog) && scene.HasDogs)
            {
                s.Props.DogBowlLevel = s.Props.BowlLevel;
                s.Props.BowlLevel = 1;
                // …und mit ihm sein Platz.
                if (s.PropX.Remove(nameof(PropKind.Bowl), out var x))
                    s.PropX[nameof(PropKind.DogBowl)] = x;
            }
            else
                s.Props.DogBowlLevel = 1;
        }
        // This must follow the bowl switch so the scene takes the moved fill level.
        scene.LoadPropState(s.Props);
        // Refill times from the saved state are not carried over.
        scene.PropState.RefillAt = null;
        scene.PropState.DogRefillAt = null;
    }

    public static double? PropX(PropKind k)
        => Data.PropX.TryGetValue(k.ToString(), out var x) ? x : null;

    /// <summary>
    /// Die gemerkte Zuneigung — oder nichts, wenn keine gespeichert ist.
    /// </summary>
    public static double? Affection(string catId)
        => Data.Cats.TryGetValue(catId, out var e) && e.Affection >= 0 ? e.Affection : null;

    /// <summary>
    /// Die Bedürfnisse, wie sie gemerkt sind — ohne ein Tier anzulegen.
    /// </summary>
    public static Dictionary<string, double>? State(string catId)
    {
        if (!Data.Cats.TryGetValue(catId, out var e)) return null;
        var d = new Dictionary<string, double>
        {
            ["hunger"] = e.Hunger, ["thirst"] = e.Thirst, ["bladder"] = e.Bladder,
        };
        if (e.Affection >= 0) d["affection"] = e.Affection; // sonst trüge die Übersicht den DEFAULT
        return d;
    }

    public static void Save(Scene scene)
    {
        var s = Data;
        // Cats no longer in the scene keep their stored entries.
        foreach (var c in scene.Cats)
            s.Cats[c.Profile.Id] = new CatEntry
            {
                Hunger = c.Hunger, Thirst = c.Thirst, Bladder = c.Bladder,
                Affection = c.Affection, SavedAt = NowSec,
            };
        s.Props = scene.PropState;
        // Only things standing on the floor update their position. Other kinds keep their last
        // stored x.
        foreach (var p in scene.Props.Where(p => p.Body.Support.Kind == SupportKind.Floor))
            s.PropX[p.Kind.ToString()] = p.Body.Pos.X;
        try
        {
            AppPaths.WriteAllText(FilePath, JsonSerializer.Serialize(s, CatProfile.Json));
        }
        catch (IOException) { }
    }

    // kein `record`: Data liest per Initializer-Setter und lebt auf Lebenszeit im Cache
    private sealed class CatEntry
    {
        public double Hunger { get; set; }
        public double Thirst { get; set; }
        public double Bladder { get; set; }
        public double SavedAt { get; set; }
        /// <summary>
        /// -1 marks "no affection stored", so entries without this field leave the live value alone
        /// and are left out of Affection() and State().
        /// </summary>
        public double Affection { get; set; } = -1;
    }

    private sealed class Stored
    {
        public bool TwoBowls { get; set; }
        public Dictionary<string, CatEntry> Cats { get; set; } = new();
        /// <summary> Wie die Dinge <em>stehen</em>: Füllstände und Zustände. </summary>
        public PropState Props { get; set; } = new();
        /// <summary> Die x-Positionen der Dinge am Boden. Schlüssel: der Name der Art. </summary>
        public Dictionary<string, double> PropX { get; set; } = new();
    }
}
