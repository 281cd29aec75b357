using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Tierfamilie.Core.Art;

namespace Tierfamilie.Willkommen;

/// <summary>
/// Pixel cells → shared, pixel-exact bitmaps, plus some animation math. Bitmaps are frozen and
/// cached per source image in both mirror states, so many cats draw from a handful.
/// Left/right built on first use — most cats only ever face one way.
/// </summary>
internal static class PixelBitmaps
{
    /// <summary>
    /// Weak keys: a cached bitmap lives only as long as its PixelImage, so dropped images don't
    /// keep bitmaps alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PixelImage, BitmapSource> Right = [];
    private static readonly ConditionalWeakTable<PixelImage, BitmapSource> Left = [];

    public static BitmapSource Of(PixelImage image, bool facingLeft = false)
    {
        var table = facingLeft ? Left : Right;
        if (table.TryGetValue(image, out var bitmap)) return bitmap;
        // The key stays the unflipped image, so both tables are looked up by the same object and
        // the flipped copy is used only to build the bitmap.
        bitmap = Create(facingLeft ? image.FlippedHorizontally() : image);
        // AddOrUpdate rather than Add, so an entry stored in the meantime doesn't throw; the last
        // bitmap wins.
        table.AddOrUpdate(image, bitmap);
        return bitmap;
    }

    private static BitmapSource Create(PixelImage img)
    {
        // Expects Pixels in rows, Width*Height long. Stride is Width*4 bytes, e.g. 32 px wide
        // gives 128.
        byte[] bytes = new byte[img.Width * img.Height * 4];
        for (int i = 0; i < img.Pixels.Length; i++)
        {
            var c = img.Pixels[i];
            bytes[i * 4] = c.B; bytes[i * 4 + 1] = c.G; bytes[i * 4 + 2] = c.R; bytes[i * 4 + 3] = c.A; // BGRA
        }
        var bmp = BitmapSource.Create(img.Width, img.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bytes, img.Width * 4);
        // Frozen bitmaps can be shared across views and threads without change tracking.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>The frame shown after <paramref name="t"/> seconds — timeline starts at 0, loops wrap.</summary>
    public static SpriteFrame? FrameAt(SpriteAnimation anim, double t)
    {
        // An empty animation gives no frame, and the caller draws nothing.
        if (anim.Frames.Count == 0) return null;
        double total = anim.TotalDuration;
        // A zero total would make the modulo below meaningless, so the first frame is shown.
        if (total <= 0) return anim.Frames[0];
        // Example: total 1.2 s and t = 3.0 gives 0.6. A non-looping animation holds its last
        // frame.
        if (anim.Loops) t %= total;
        else if (t >= total) return anim.Frames[^1];
        foreach (var frame in anim.Frames)
        {
            if (t < frame.Duration) return frame;
            t -= frame.Duration;
        }
        // Reached when rounding leaves t equal to the summed durations.
        return anim.Frames[^1];
    }
}
