/*
 * Keeps the app's user settings in memory and stores them as JSON through the nested Stored shape,
 * using CatProfile.Json options for both reading and writing. Load builds a fresh instance, fills
 * missing values with defaults, clamps Scale and Speed, and makes it Shared. Only the Cats setter,
 * UpdateCat and RemoveCat save by themselves. The other properties are plain, so they reach disk
 * only when a caller invokes Changed or Save. Changed writes the file first and then raises
 * OnChange, passing whether the creature list changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tierfamilie.Core.Model;

/// <summary>
/// The app's user settings: all creatures, their placement, and size.
/// Changed() writes the file and notifies OnChange (a
/// true value when the set of creatures itself changed).
/// </summary>
public sealed class AppSettings
{
    /// <summary>Shared instance, filled in by Load().</summary>
    public static AppSettings Shared { get; private set; } = new();

    private List<CatProfile> _cats = new();

    /// <summary>The creatures. Set copies the list and counts as a change.</summary>
    public IReadOnlyList<CatProfile> Cats
    {
        get => _cats;
        set
        {
            // CatProfile is a record, so this compares creatures by value. Assigning an equal list
            // therefore neither saves nor raises OnChange.
            if (_cats.SequenceEqual(value)) return;
            // Copying the list keeps the caller's list and this instance's list from sharing later
            // edits.
            _cats = value.ToList();
            Changed(catsChanged: true);
        }
    }

    public double Scale { get; set; } = 3.0;
    public double Speed { get; set; } = 1.0;
    public bool AllowClimbing { get; set; } = true;
    public bool AllowHiding { get; set; } = true;
    public bool ChaseMouse { get; set; } = true;
    public bool NightSleep { get; set; } = true;
    public bool Hunger { get; set; } = true;
    public double HungerPace { get; set; } = 1.0;
    public bool CatBowl { get; set; } = true;
    public bool DogBowl { get; set; } = true;
    public string? CatBowlStyle { get; set; }
    public string? DogBowlStyle { get; set; }
    public string? FountainStyle { get; set; }
    public bool Fountain { get; set; } = true;
    public bool LitterBox { get; set; } = true;
    public bool AutoBowl { get; set; } = true;
    public bool Paused { get; set; }
    public string? DeviceName { get; set; }
    public bool AutostartAsked { get; set; }
    public bool IntroSeen { get; set; }
    public bool FigureConsent { get; set; }
    public bool FigureHintSeen { get; set; }

    /// <summary>The file format; FoodBowl is the older switch for both bowls at once.</summary>
    private sealed class Stored
    {
        public List<CatProfile>? Cats { get; set; }
        public double? Scale { get; set; }
        public double? Speed { get; set; }
        public bool? AllowClimbing { get; set; }
        public bool? AllowHiding { get; set; }
        public bool? ChaseMouse { get; set; }
        public bool? NightSleep { get; set; }
        public bool? Hunger { get; set; }
        public double? HungerPace { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? FoodBowl { get; set; }
        public bool? CatBowl { get; set; }
        public bool? DogBowl { get; set; }
        public string? CatBowlStyle { get; set; }
        public string? DogBowlStyle { get; set; }
        public string? FountainStyle { get; set; }
        public bool? Fountain { get; set; }
        public bool? LitterBox { get; set; }
        public bool? AutoBowl { get; set; }
        public string? DeviceName { get; set; }
        public bool? AutostartAsked { get; set; }
        public bool? IntroSeen { get; set; }
        public bool? FigureConsent { get; set; }
        public bool? FigureHintSeen { get; set; }
    }

    /// <summary>Where the settings file lives.</summary>
    private static string FilePath => AppPaths.File("settings.json");

    /// <summary>Reads the file, or starts with defaults.</summary>
    public static AppSettings Load()
    {
        var s = new AppSettings();
        // Any exception while reading or parsing is swallowed, and the settings stay at their
        // defaults.
        try
        {
            if (File.Exists(FilePath))
            {
                Stored? p = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), CatProfile.Json);
                if (p is not null)
                {
                    // Writes the field directly, not the Cats setter, so loading neither saves nor
                    // raises OnChange.
                    if (p.Cats is not null) s._cats = p.Cats;
                    // A missing value becomes 3.0, and stored values are pulled into range; for
                    // example, 8 becomes 6.0 and 0.5 becomes 1.0.
                    s.Scale = Math.Clamp(p.Scale ?? 3.0, 1.0, 6.0);
                    // Speed is held between 0.3 and 3.0, with 1.0 when the value is absent.
                    s.Speed = Math.Clamp(p.Speed ?? 1.0, 0.3, 3.0);
                    s.AllowClimbing = p.AllowClimbing ?? true;
                    s.AllowHiding = p.AllowHiding ?? true;
                    s.ChaseMouse = p.ChaseMouse ?? true;
                    s.NightSleep = p.NightSleep ?? true;
                    s.Hunger = p.Hunger ?? true;
                    s.HungerPace = p.HungerPace ?? 1.0;
                    // An older file that has FoodBowl=false and no CatBowl or DogBowl turns both
                    // bowls off. Save never sets FoodBowl, so the null is left out of the JSON and
                    // the old switch disappears after the next write.
                    s.CatBowl = p.CatBowl ?? p.FoodBowl ?? true;
                    s.DogBowl = p.DogBowl ?? p.FoodBowl ?? true;
                    s.CatBowlStyle = p.CatBowlStyle;
                    s.DogBowlStyle = p.DogBowlStyle;
                    s.FountainStyle = p.FountainStyle;
                    s.Fountain = p.Fountain ?? true;
                    s.LitterBox = p.LitterBox ?? true;
                    s.AutoBowl = p.AutoBowl ?? true;
                    s.AutostartAsked = p.AutostartAsked ?? false;
                    s.IntroSeen = p.IntroSeen ?? false;
                    s.FigureConsent = p.FigureConsent ?? false;
                    s.FigureHintSeen = p.FigureHintSeen ?? false;
                    // For example, "  Mia " is stored as "Mia", while an empty or whitespace-only
                    // name becomes null.
                    s.DeviceName = string.IsNullOrWhiteSpace(p.DeviceName) ? null : p.DeviceName.Trim();
                }
            }
        }
        catch (Exception) { }
        // Shared is replaced even when the file is missing. The new instance starts with no
        // OnChange subscribers.
        Shared = s;
        return s;
    }

    /// <summary>Writes the file.</summary>
    public void Save()
    {
        var p = new Stored
        {
            Cats = _cats, Scale = Scale, Speed = Speed,
            AllowClimbing = AllowClimbing, AllowHiding = AllowHiding,
            ChaseMouse = ChaseMouse, NightSleep = NightSleep,
            Hunger = Hunger, HungerPace = HungerPace,
            CatBowl = CatBowl, DogBowl = DogBowl,
            CatBowlStyle = CatBowlStyle, DogBowlStyle = DogBowlStyle,
            FountainStyle = FountainStyle,
            Fountain = Fountain, LitterBox = LitterBox, AutoBowl = AutoBowl,
            DeviceName = DeviceName, AutostartAsked = AutostartAsked, IntroSeen = IntroSeen,
            FigureConsent = FigureConsent, FigureHintSeen = FigureHintSeen,
        };
        // An IOException is swallowed, so Changed still notifies listeners after a failed write.
        try { AppPaths.WriteAllText(FilePath, JsonSerializer.Serialize(p, CatProfile.Json)); }
        catch (IOException) { }
    }

    /// <summary>Raised after a save. True means the set of creatures changed.</summary>
    public event Action<bool>? OnChange;

    /// <summary>Saves and notifies listeners (true if the set of creatures changed).</summary>
    public void Changed(bool catsChanged = false)
    {
        Save();
        // Listeners run only after Save has been attempted.
        OnChange?.Invoke(catsChanged);
    }

    /// <summary>Replaces (or appends) one creature and notifies.</summary>
    public void UpdateCat(CatProfile p)
    {
        // Works on a copy, because editing _cats in place would make the setter's SequenceEqual
        // see no difference and skip the save.
        var list = _cats.ToList();
        int i = list.FindIndex(c => c.Id == p.Id);
        // A matching Id is replaced at its current position, which keeps the order. An unknown Id
        // is appended at the end.
        if (i < 0) list.Add(p); else list[i] = p;
        // If the new profile equals the old one, the setter returns early without saving or
        // notifying.
        Cats = list;
    }

    /// <summary>Deletes a creature and notifies.</summary>
    public void RemoveCat(string id) =>
        Cats = _cats.Where(c => c.Id != id).ToList();
}
