namespace Tierfamilie.Core.Engine;

/// Wie ein Ding zu den Fenstern liegt. Art + Fenster-Nr: nur `Front` hat kein Fenster.
public readonly record struct ZMode(ZKind Kind, long Win = 0)
{
    /// <summary>
    /// Front keeps Win 0; only Behind and On name a window.
    /// </summary>
    public static readonly ZMode Front = new(ZKind.Front);
    public static ZMode Behind(long id) => new(ZKind.Behind, id);
    public static ZMode On(long id) => new(ZKind.On, id);
}
