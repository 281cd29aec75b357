/*
 * Turns small text grids into cached, outlined pixel images for glyphs, and defines the particle
 * that carries one. Art gives a glyph's grid, and ColorFor maps each grid character to a color:
 * 'X' takes the glyph's main color from Main, and other letters take shades that may depend on the
 * glyph. Image builds each glyph's picture on its first request and keeps it in a shared cache
 * guarded by a lock. Particle pairs a glyph with position, velocity, age, lifespan and a random
 * phase.
 */
namespace Tierfamilie.Core.Art;

/// <summary>Tiny pixel glyphs used as cravings and particle effects (hearts, a 'Z', fish, kibble, …).</summary>
public static class Glyphs
{
    /// <summary>
    /// The food glyphs, seven in this order; Image can render each of them.
    /// </summary>
    public static readonly Glyph[] Cravings = [Glyph.Fish, Glyph.Chicken, Glyph.Steak, Glyph.TunaCan, Glyph.Sausage, Glyph.Mouse, Glyph.Shrimp];

    /// <summary>
    /// Filled lazily by Image with one entry per glyph, and read or written only inside Image's
    /// lock, because Dictionary is not thread safe.
    /// </summary>
    private static readonly Dictionary<Glyph, PixelImage> Cache = [];

    // Art grids (5x6-ish) → images with a 1px outline.
    private static string[] Art(Glyph g) => g switch
    {
        Glyph.Heart => [".XX.XX.", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..."],
        Glyph.Z => ["XXXX", "..X.", ".X..", "XXXX"],
        Glyph.Bang => ["X", "X", "X", "X", ".", "X"],
        Glyph.Fish => ["...XX...X", ".XXXXX.XX", "XoXXXXXXX", ".XXXXX.XX", "...XX...X"],
        Glyph.Treat => [".hhX.X", "XXXXXX", "oXXX.X"],
        Glyph.Drop => [".X.", "XXX", "XXX"],
        Glyph.Sand => ["XX"],
        Glyph.Kibble => ["hX", "XX"],
        Glyph.Sniff => [".X.X", "X.X."],
        Glyph.Dust => ["XX"],
        Glyph.Stink => ["X.", ".X", "X.", ".X", "X."],
        Glyph.Chicken => ["......w.w", ".......ww", "..XXX.w..", ".XhXXow..", "XhXXXX...", "XXXXXo...", ".XXoo...."],
        Glyph.Steak => [".fffffff.", "fXXXwXXXf", "fXXXwwXXf", "fXXwwXXXf", ".fXXXXXf.", "..fffff.."],
        // a tin of tuna: lid rows top and bottom, the label band between
        Glyph.TunaCan => [".sssssss.", "sssssssss", "XXXXXXXXX", "XXwwwXwXX", "XXXXXXXXX", ".sssssss."],
        Glyph.Sausage => ["k.......", ".XXXXXX.", "XhhhhhXX", "XXXXXXXo", ".XXXXXo.", ".......k"],
        Glyph.Mouse => ["..ee......", ".eeXX.....", "XoXXXXX...", "XXXXXXXttt", ".p..p....."],
        Glyph.Shrimp => ["..XXXX..", ".XhXXXX.", "XX...oX.", "X.....tt", "XX....t.", ".XXX...."],
        Glyph.Ball => ["..XXX..", ".XhXwX.", "XhXwXXX", "XXwXXXX", "XwXXXXo", ".XXXXo.", "..ooo.."],
        Glyph.BallTurned => ["..XXX..", ".XhwXX.", "XhXXwXX", "XXXXXwX", "XXXXXwo", ".XXXwo.", "..ooo.."],
        _ => ["X"],
    };

    /// <summary>
    /// Gives the color of 'X' cells. Both ball variants share one red, so swapping between them
    /// changes only the highlight pattern. Unlisted glyphs fall back to white.
    /// </summary>
    private static Rgba Main(Glyph g) => g switch
    {
        Glyph.Heart => Rgba.Hex("#FF6B8B"),
        Glyph.Z => Rgba.Hex("#DDE8FF"),
        Glyph.Bang => Rgba.Hex("#FFD84A"),
        Glyph.Fish => Rgba.Hex("#A9CDEB"),
        Glyph.Treat => Rgba.Hex("#B8743A"),
        Glyph.Drop => Rgba.Hex("#8FCBF2"),
        Glyph.Sand => Rgba.Hex("#D9C49A"),
        Glyph.Kibble => Rgba.Hex("#8A5A32"),
        Glyph.Sniff => Rgba.Hex("#D7DEE8"),
        Glyph.Dust => Rgba.Hex("#B5ADA2"),
        Glyph.Stink => Rgba.Hex("#9CC25A"),
        Glyph.Chicken => Rgba.Hex("#D98A3D"),
        Glyph.Steak => Rgba.Hex("#C8423A"),
        Glyph.TunaCan => Rgba.Hex("#4F8FD6"),
        Glyph.Sausage => Rgba.Hex("#C65B3A"),
        Glyph.Mouse => Rgba.Hex("#9AA0A8"),
        Glyph.Shrimp => Rgba.Hex("#F08A5D"),
        Glyph.Ball or Glyph.BallTurned => Rgba.Hex("#B5302C"),
        _ => Rgba.Hex("#FFFFFF"),
    };

    /// <summary>
    /// Returns null for '.' and any character not matched here, so Image leaves those cells clear.
    /// 'e' and 'p' are colored only for Mouse, and 't' only for Mouse and Shrimp; on any other
    /// glyph they stay transparent.
    /// </summary>
    private static Rgba? ColorFor(Glyph g, char ch) => ch switch
    {
        'X' => Main(g),
        'o' => g switch { Glyph.Treat => Rgba.Hex("#7A4520"),
                          Glyph.Chicken => Rgba.Hex("#A85E22"), Glyph.Sausage => Rgba.Hex("#8E3A22"),
                          Glyph.Ball or Glyph.BallTurned => Rgba.Hex("#7C1E1C"), _ => Rgba.Hex("#28303C") },
        'h' => g switch { Glyph.Shrimp => Rgba.Hex("#FFC2A0"),
                          Glyph.Chicken => Rgba.Hex("#F2B66B"), Glyph.Sausage => Rgba.Hex("#E58A6A"),
                          Glyph.Ball or Glyph.BallTurned => Rgba.Hex("#DE5A4C"), _ => Rgba.Hex("#E2A766") },
        'w' => Rgba.Hex("#F6F1E7"),
        'f' => Rgba.Hex("#F3D9C4"),
        's' => Rgba.Hex("#C9D1D9"),
        'k' => Rgba.Hex("#E8DCC4"),
        'e' when g == Glyph.Mouse => Rgba.Hex("#F2A0B0"), 'p' when g == Glyph.Mouse => Rgba.Hex("#F2A0B0"),
        't' when g == Glyph.Mouse => Rgba.Hex("#F2A0B0"), 't' when g == Glyph.Shrimp => Rgba.Hex("#E0663A"),
        _ => null,
    };

    public static PixelImage Image(Glyph g)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(g, out var cached)) return cached;
            var art = Art(g);
            // Rows may differ in length, so the width comes from the longest one. For example,
            // Fish has five rows of nine cells, which gives an 11x7 image.
            var img = new PixelImage(art.Max(r => r.Length) + 2, art.Length + 2);  // +2 for an outline margin
            for (var y = 0; y < art.Length; y++)
                for (var x = 0; x < art[y].Length; x++)
                {
                    var c = ColorFor(g, art[y][x]);
                    // The +1 offset keeps the border ring empty so AddOutline can draw on every
                    // side of the art.
                    if (c is { } color) img[x + 1, y + 1] = color;
                }
            // This must run after filling. AddOutline colors each clear pixel that touches a
            // visible one above, below or beside it. It checks a snapshot of the pixels, so new
            // outline pixels do not spread further.
            img.AddOutline(new Rgba(40, 28, 40, 255));
            // Stores and returns one shared instance, so every caller gets the same image for a
            // glyph, and editing it changes all later uses.
            return Cache[g] = img;
        }
    }
}

/// <summary>One particle of an emote / effect, simulated by the FX layer.</summary>
public sealed class Particle
{
    public Glyph Glyph;
    public double X, Y;
    public double Vx, Vy;
    public double Age;
    public double Life;
    public double Phase = Rnd.Range(0, 6);  // for the little wobble
}
