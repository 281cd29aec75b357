namespace Tierfamilie.Core.Engine;

/// Der Zustand, von dem die Grafik abhängt. Wohnt in der Szene, weil PropWindow ihn
/// seit jeher gelesen hat — hier nicht unterzubringen hieße, die Szene in das Fenster
/// zu ziehen.
public sealed class PropState
{
    /// <summary>
    /// The fountain starts switched on.
    /// </summary>
    public bool FountainOn { get; set; } = true;

    /// Füllstand des Katzennapfs, von 0 bis 1.
    public double BowlLevel { get; set; } = 1.0;

    /// Wann der Katzennapf nachgefüllt wird; `SetLevel` löscht es.
    public double? RefillAt { get; set; }

    /// Wie verschmutzt das Katzenklo ist.
    public double LitterDirt { get; set; }

    /// Füllstand des Hundenapfs, von 0 bis 1.
    public double DogBowlLevel { get; set; } = 1.0;
    public double? DogRefillAt { get; set; }

    /// <summary>
    /// Only the two bowls have a level; any other kind throws.
    /// </summary>
    public double Level(PropKind bowl) => bowl switch
    {
        PropKind.Bowl    => BowlLevel,
        PropKind.DogBowl => DogBowlLevel,
        _ => throw new ArgumentOutOfRangeException(nameof(bowl), bowl, "Kein Napf."),
    };

    /// <summary>
    /// Any new level clears that bowl's pending refill time, whatever the value.
    /// </summary>
    public void SetLevel(PropKind bowl, double v)
    {
        switch (bowl)
        {
            case PropKind.Bowl:    BowlLevel = v;    RefillAt = null;    break;
            case PropKind.DogBowl: DogBowlLevel = v; DogRefillAt = null; break;
            default: throw new ArgumentOutOfRangeException(nameof(bowl), bowl, "Kein Napf.");
        }
    }

    /// <summary>
    /// The same 0.001 limit decides the empty image, so a bowl that looks empty has no food.
    /// </summary>
    public bool HasFood(PropKind bowl) => Level(bowl) > 0.001;
    /// <summary>
    /// Same answer as HasFood(PropKind.Bowl).
    /// </summary>
    public bool BowlHasFood => BowlLevel > 0.001;

    /// Eine Mahlzeit ist rund ein Drittel des Napfes.
    public const double MealSize = 0.34;

    /// Ab hier ist der Trinkbrunnen dreckig.
    public const double DirtyFountain = 0.6;

    /// Der Trinkbrunnen ist dreckig, sobald seine Verschmutzung `DirtyFountain` erreicht.
    public bool FountainIsDirty => FountainDirt >= DirtyFountain;

    /// Verschmutzung des Trinkbrunnens.
    public double FountainDirt { get; set; }
}
