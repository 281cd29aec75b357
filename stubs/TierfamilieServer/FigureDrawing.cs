// Stand-in for the figure service's drawing: no drawing service can be had, so this one only reads
// the photos (StbImageSharp) and makes a small pixel figure of the first photo that decodes: its
// middle, scaled down to one frame, coarse colours, round outline. Each move is a strip of that
// frame bobbing up and down, written as PNG (StbImageWriteSharp).

using StbImageSharp;
using StbImageWriteSharp;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace TierfamilieServer;

public static class FigureDrawing
{
    /// <summary>The side of one square frame, in pixels.</summary>
    public const int Frame = 32;

    /// <summary>Frames in each strip of a move.</summary>
    public const int Frames = 4;

    /// <summary>The size a photo's header tells, or null when it tells none.</summary>
    public static (int Width, int Height)? Size(byte[] photo)
    {
        try { return ImageInfo.FromStream(new MemoryStream(photo)) is { } info ? (info.Width, info.Height) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>The photo as RGBA pixels, or null when it does not decode.</summary>
    public static ImageResult? Decode(byte[] photo)
    {
        try { return ImageResult.FromMemory(photo, ReadComponents.RedGreenBlueAlpha); }
        catch (Exception) { return null; }
    }

    /// <summary>One frame of the figure (RGBA): the photo's middle square, each pixel the average of
    /// its block, the colours cut to eight steps, transparent outside the round outline.</summary>
    public static byte[] Figure(ImageResult photo)
    {
        int side = Math.Min(photo.Width, photo.Height), left = (photo.Width - side) / 2, top = (photo.Height - side) / 2;
        var frame = new byte[Frame * Frame * 4];
        for (int y = 0; y < Frame; y++)
            for (int x = 0; x < Frame; x++)
            {
                double dx = (x + 0.5) / Frame - 0.5, dy = (y + 0.5) / Frame - 0.5;
                if (dx * dx + dy * dy > 0.25) continue;
                int x0 = left + x * side / Frame, x1 = Math.Max(x0 + 1, left + (x + 1) * side / Frame);
                int y0 = top + y * side / Frame, y1 = Math.Max(y0 + 1, top + (y + 1) * side / Frame);
                for (int c = 0; c < 3; c++)
                {
                    long sum = 0;
                    for (int py = y0; py < y1; py++)
                        for (int px = x0; px < x1; px++) sum += photo.Data[(py * photo.Width + px) * 4 + c];
                    int mean = (int)(sum / ((x1 - x0) * (y1 - y0)));
                    frame[(y * Frame + x) * 4 + c] = (byte)(mean / 32 * 32 + 16);
                }
                frame[(y * Frame + x) * 4 + 3] = 255;
            }
        return frame;
    }

    /// <summary>A strip of frames side by side, every other one a pixel lower.</summary>
    public static byte[] Strip(byte[] frame)
    {
        int width = Frame * Frames;
        var strip = new byte[width * Frame * 4];
        for (int i = 0; i < Frames; i++)
            for (int y = i % 2; y < Frame; y++)
                Array.Copy(frame, (y - i % 2) * Frame * 4, strip, (y * width + i * Frame) * 4, Frame * 4);
        return strip;
    }

    /// <summary>RGBA pixels of the given width as PNG.</summary>
    public static byte[] Png(byte[] rgba, int width)
    {
        using var png = new MemoryStream();
        new ImageWriter().WritePng(rgba, width, rgba.Length / 4 / width, WriteComponents.RedGreenBlueAlpha, png);
        return png.ToArray();
    }
}
