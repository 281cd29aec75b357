namespace Tierfamilie.Core.Art;

/// <summary>An RGBA color. Small value type — no GPU/Avalonia/GDI dependency, so the whole Core stays portable.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255)
{
    public static readonly Rgba Clear = new(0, 0, 0, 0);
    public bool Visible => A > 0;
    public static Rgba Hex(string hex)
    {
        var h = hex.TrimStart('#');
        // Strings without exactly six digits, such as "#FFF" or an alpha form, give mid-grey.
        // Non-hex characters still make Convert.ToInt32 throw.
        if (h.Length != 6) return new Rgba(128, 128, 128);
        var v = Convert.ToInt32(h, 16);
        // The byte casts keep the low 8 bits of each shift. Example: 0xFF6B8B gives R=255, G=107,
        // B=139, A=255.
        return new Rgba((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
    /// <summary>Linear interpolation towards another color.</summary>
    public Rgba Mix(Rgba o, double t) => new((byte)Math.Round(R + (o.R - R) * t), (byte)Math.Round(G + (o.G - G) * t), (byte)Math.Round(B + (o.B - B) * t), A);
}

/// <summary>A small RGBA pixel image — a sprite / frame / prop.</summary>
public sealed class PixelImage
{
    public int Width { get; }
    public int Height { get; }
    public Rgba[] Pixels { get; }
    public PixelImage(int width, int height, Rgba[]? pixels = null)
    {
        Width = width; Height = height;
        // A supplied array is used as is, not copied, and must hold at least width*height entries.
        Pixels = pixels ?? new Rgba[width * height];
    }
    public Rgba this[int x, int y]
    {
        // Reads outside the image return Clear and writes outside are ignored. Crop, Shifted and
        // RotatedCcw rely on this to pad or clip.
        get => x < 0 || y < 0 || x >= Width || y >= Height ? Rgba.Clear : Pixels[y * Width + x];
        set { if (x >= 0 && y >= 0 && x < Width && y < Height) Pixels[y * Width + x] = value; }
    }
    public PixelImage Crop(int x0, int y0, int w, int h)
    {
        var img = new PixelImage(w, h);
        for (var y = 0; y < h; y++) for (var x = 0; x < w; x++) img[x, y] = this[x0 + x, y0 + y];
        return img;
    }
    public PixelImage FlippedHorizontally()
    {
        var img = new PixelImage(Width, Height);
        for (var y = 0; y < Height; y++) for (var x = 0; x < Width; x++) img[Width - 1 - x, y] = this[x, y];
        return img;
    }
    /// <summary>Rotate 90° counter-clockwise (used for the wall-climb sprite).</summary>
    public PixelImage RotatedCcw()
    {
        // New dims are (Height × Width); place each source pixel at its rotated position.
        var img = new PixelImage(Height, Width);
        // Source (x,y) lands at (y, Width-1-x). Example: a 3x2 image becomes 2x3.
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                img[y, Width - 1 - x] = this[x, y];
        return img;
    }
    /// <summary>Shift the image content by (dx, dy), clipping off-canvas pixels.</summary>
    public PixelImage Shifted(int dx, int dy)
    {
        var img = new PixelImage(Width, Height);
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                img[x + dx, y + dy] = this[x, y];
        return img;
    }
    public PixelImage Copy() => new(Width, Height, (Rgba[])Pixels.Clone());
    /// <summary>
    /// The alpha threshold of 24 ignores faint pixels here, unlike Visible (A&gt;0), which
    /// AddOutline uses.
    /// </summary>
    public bool Opaque(int x, int y) => this[x, y].A > 24;
    /// <summary>The first row that has any opaque pixel, or <see cref="Height"/> if the frame is empty (feet-on-the-floor metric).</summary>
    public int TopRow()
    {
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (Opaque(x, y)) return y;
        return Height;
    }
    /// <summary>Fills a 1px outline using the given color around the visible silhouettes.</summary>
    public void AddOutline(Rgba color)
    {
        // The outline tests against a snapshot, so freshly painted outline pixels never count as
        // visible. Otherwise the outline would spread across the whole image.
        var src = (Rgba[])Pixels.Clone();
        bool Vis(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && src[y * Width + x].Visible;
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (!Vis(x, y) && (Vis(x - 1, y) || Vis(x + 1, y) || Vis(x, y - 1) || Vis(x, y + 1)))
                    this[x, y] = color;
    }
}
