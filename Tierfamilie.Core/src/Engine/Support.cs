namespace Tierfamilie.Core.Engine;

/// Der Halt, auf dem eine Katze steht: die Art und, wo nötig, Fenster und Seite.
/// In Swift ein Enum, das die Fakten doppelt trug.
public readonly record struct Support(SupportKind Kind, long Win = 0, WallSide Side = WallSide.Left)
{
    /// <summary>
    /// Win 0 and Side Left are fillers for kinds that need no window. Equality compares all three
    /// fields.
    /// </summary>
    public static readonly Support Air = new(SupportKind.Air);
    public static readonly Support Floor = new(SupportKind.Floor);
    public static readonly Support Held = new(SupportKind.Held);

    /// Auf der Oberkante eines Fensters.
    public static Support Platform(long id) => new(SupportKind.Platform, id);

    /// An einer Seite eines Fensters.
    public static Support Wall(long id, WallSide side) => new(SupportKind.Wall, id, side);

    /// <summary>
    /// Only Platform carries a frame that Body follows.
    /// </summary>
    public bool IsPlatform => Kind == SupportKind.Platform;
}
