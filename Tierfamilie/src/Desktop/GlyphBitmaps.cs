using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Tierfamilie.Core.Art;

namespace Tierfamilie.Desktop;

/// <summary>
/// The core's pixel glyphs (hearts, Zs, treats, the ball) as native bitmaps, made once per glyph.
/// </summary>
internal static class GlyphBitmaps
{
    private static readonly Dictionary<Glyph, Bitmap> Cache = new();

    public static Bitmap Get(Glyph g)
    {
        if (Cache.TryGetValue(g, out var cached)) return cached;
        return Cache[g] = SpriteLibrary.ToBitmap(Glyphs.Image(g));
    }

    /// <summary>Draws the glyph into the rectangle with its alpha scaled by <paramref name="alpha"/> (0..1).</summary>
    public static void DrawFaded(Graphics g, Bitmap b, RectangleF r, double alpha)
    {
        using var attrs = new ImageAttributes();
        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Math.Clamp(alpha, 0, 1) });
        // Tiling flipped keeps the outer pixels from blending with nothing at the edges.
        attrs.SetWrapMode(WrapMode.TileFlipXY);
        var corners = new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom) };
        g.DrawImage(b, corners, new RectangleF(0, 0, b.Width, b.Height), GraphicsUnit.Pixel, attrs);
    }
}
