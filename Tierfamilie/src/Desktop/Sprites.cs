using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;
using Tierfamilie.Native;

namespace Tierfamilie.Desktop;

/// <summary>
/// Art sits on disk as PNGs; the Win32 renderer wants 32-bit BGRA bitmaps. So this class keeps
/// two copies per image — the Core one the pet logic reads, and a native one (with a mirrored
/// flip) the window actually draws. The flip is cached next to the frame.
/// </summary>
internal sealed class SpriteLibrary
{
    public static string BundledDir => Path.Combine(AppContext.BaseDirectory, "Sprites");

    /// <summary>Loaded strips per cat id, and per figure directory.</summary>
    private readonly Dictionary<string, Dictionary<AnimKind, SpriteAnimation>> _cats = new();
    private readonly Dictionary<string, List<SpriteFrame>> _props = new();
    private readonly Dictionary<(int, string), List<SpriteFrame>> _dirtyFountain = new();
    private PropVariants? _variants;
    private FlapArt? _flap;
    private bool _flapLoaded;

    /// <summary>
    /// Maps a cat id to its figure package directory, or null when it isn't claimed by one.
    /// </summary>
    public Func<string, string?>? FigureDir { get; set; }

    /// <summary>Drops every cache so the art is read from disk again.</summary>
    public void Reload()
    {
        _cats.Clear();
        _props.Clear();
        _dirtyFountain.Clear();
        _variants = null;
        // The flag is cleared too; resetting only _flap would leave the old result in place.
        _flapLoaded = false;
        _flap = null;
    }

    private Dictionary<AnimKind, SpriteAnimation> Strips(string id)
    {
        if (_cats.TryGetValue(id, out var cached)) return cached;
        var dirs = new[]
        {
            Path.Combine(BundledDir, id),
            Path.Combine(AppPaths.UserSprites, id),
        };
        cached = SpriteLoader.LoadStrips(dirs, LoadPng);
        _cats[id] = cached;
        return cached;
    }

    public SpriteSet For(CatProfile p)
    {
        // A claimed figure wins over the folder art. Its texture is shared by every copy of that
        // cat, loaded once and cached like everything else here.
        var figDir = FigureDir?.Invoke(p.Id);
        if (figDir is not null)
        {
            // The prefix keeps figure entries apart from plain cat ids in the same dictionary.
            var figKey = "figur:" + figDir;
            if (!_cats.TryGetValue(figKey, out var fig)) _cats[figKey] = fig = SpriteLoader.LoadStrips(new[] { figDir }, LoadPng);
            // An empty figure falls through to the folder art.
            if (fig.Count > 0) return new SpriteSet(fig, p.Id);
        }
        var own = Strips(p.Id);
        if (own.Count > 0) return new SpriteSet(own, p.Id);
        // Family fallback: a custom cat follows its parent's art.
        if (p.Breed is { } b && Strips(b).Count > 0) return new SpriteSet(Strips(b), b);
        // Then the closest default by pattern and coat colour.
        var closest = (p.IsDog ? CatProfile.DefaultDogs : CatProfile.Defaults)
            .OrderBy(d => (d.Appearance.Pattern == p.Appearance.Pattern ? 0 : 60) + ColorDistance(d.Appearance.Base, p.Appearance.Base))
            .Select(d => d.Id).FirstOrDefault(id => Strips(id).Count > 0);
        // When no default has art, the set is empty but keeps the cat's own id.
        return closest is null ? new SpriteSet(new(), p.Id) : new SpriteSet(Strips(closest), closest);
    }

    private static double ColorDistance(string a, string b)
    {
        var x = Rgba.Hex(a);
        var y = Rgba.Hex(b);
        return Math.Sqrt(Math.Pow(x.R - y.R, 2) + Math.Pow(x.G - y.G, 2) + Math.Pow(x.B - y.B, 2));
    }

    // ---- Props -------------------------------------------------------------

    /// <summary>Prop variants, loaded lazily on first use.</summary>
    public PropVariants Variants => _variants ??= PropVariants.Load(PropDirs);

    private static string[] PropDirs => new[]
    {
        Path.Combine(BundledDir, "props"),
        Path.Combine(AppPaths.UserSprites, "props"),
    };

    public FlapArt? Flap
    {
        get
        {
            if (_flapLoaded) return _flap;
            // The flag is set before loading, so a null result is cached too and not retried on
            // every access.
            _flapLoaded = true;
            return _flap = FlapArt.Load(new[]
            {
                Path.Combine(BundledDir, "props", "katzenklappe"),
                Path.Combine(AppPaths.UserSprites, "props", "katzenklappe"),
            }, LoadPng);
        }
    }

    /// <param name="style">The style to draw, chosen per placed prop.</param>
    public List<SpriteFrame> Prop(PropKind k, string? style = null)
    {
        // Try each file the variants name for this kind and style; the first with frames wins.
        foreach (var name in Variants.Files(k, style))
        {
            // The dog bowl is its own cached list so the red tint applies once.
            var isDogBowl = k == PropKind.DogBowl && name == "bowl";
            // The suffix keeps the reddened bowl apart from any untinted "bowl" frames cached for
            // other kinds.
            var cacheKey = isDogBowl ? name + "#dog" : name;
            if (!_props.TryGetValue(cacheKey, out var frames))
            {
                frames = SpriteLoader.LoadProp(PropDirs, name, LoadPng);
                if (isDogBowl) frames = frames.Select(fr => new SpriteFrame(Reddened(fr.Image), fr.Duration)).ToList();
                _props[cacheKey] = frames;
            }
            // Empty lists stay cached, so a missing file isn't searched for again.
            if (frames.Count > 0) return frames;
        }
        return new();
    }

    public List<SpriteFrame> Ball => _props.TryGetValue("ball", out var b)
        ? b : _props["ball"] = SpriteLoader.LoadProp(PropDirs, "ball", LoadPng);

    /// <summary>The dog bowl — recoloured so no one mistakes whose it is.</summary>
    private static PixelImage Reddened(PixelImage img)
    {
        var im = img.Copy();
        for (var y = 0; y < im.Height; y++)
        {
            for (var x = 0; x < im.Width; x++)
            {
                var c = im[x, y];
                // Only visible, clearly blue pixels are recoloured, where blue exceeds red by more
                // than 20.
                if (!c.Visible || c.B - c.R <= 20) continue;
                var lum = (c.R + c.G + c.B) / 3.0 / 255.0;
                // Lighter pixels lean towards the pale red: a luminance of 0.45 or less gives the
                // dark red, and 0.95 gives a mix of 0.8. The mix never reaches 1, because full
                // white only gives 0.88.
                var red = Rgba.Hex("#C8432F").Mix(Rgba.Hex("#F2A08C"), Math.Clamp((lum - 0.45) * 1.6, 0, 1));
                // The source alpha is kept so soft edges stay soft.
                im[x, y] = red with { A = c.A };
            }
        }
        return im;
    }

    /// <summary>The fountain dirtied to the given level — built once per (level, style).</summary>
    public List<SpriteFrame> DirtyFountain(int level, string style)
    {
        if (_dirtyFountain.TryGetValue((level, style), out var cached)) return cached;
        var water = Rgba.Hex("#7F9A5C");
        var algae = Rgba.Hex("#4C6634");
        var silt = Rgba.Hex("#A39A63");
        var frames = new List<SpriteFrame>();
        foreach (var f in Prop(PropKind.Fountain, style))
        {
            // The frame is copied so the cached clean fountain stays unchanged.
            var img = f.Image.Copy();
            for (var y = 0; y < img.Height; y++)
                for (var x = 0; x < img.Width; x++)
                {
                    // Repaint only the basin and the jet — the style's own base stays untouched.
                    var c = img[x, y];
                    // Integer fractions of the frame size, free of rounding: x from 8/34 of the
                    // width on, y down to 20/32 of the height. For a 34x32 frame that is x >= 8
                    // and y <= 20. Only pixels whose blue beats red by more than 45 count as
                    // water.
                    if (c.Visible && c.B - c.R > 45 && x * 34 >= 8 * img.Width && y * 32 <= 20 * img.Height)
                    {
                        // Any level other than 1 gets the heavier 62% mix.
                        var g = c.Mix(water, level == 1 ? 0.35 : 0.62);
                        // The basin is the part of that area lying at least 12/32 down and at
                        // least 14/34 across.
                        var inBowl = y * 32 >= 12 * img.Height && !(x * 34 < 14 * img.Width);
                        // Fixed coordinate patterns, so every frame gets the same specks and they
                        // don't flicker. Where both patterns hit, silt is applied second and wins.
                        if (level == 2 && inBowl && (x * 7 + y * 3) % 13 == 0) g = algae;
                        if (level == 2 && inBowl && (x * 5 + y * 11) % 17 == 0) g = silt;
                        img[x, y] = g with { A = c.A };
                    }
                }
            frames.Add(new SpriteFrame(img, f.Duration));
        }
        _dirtyFountain[(level, style)] = frames;
        return frames;
    }

    // ---- PNG <-> pixel images ----------------------------------------------

    public static PixelImage? LoadPng(string path)
    {
        try
        {
            using var bmp = new Bitmap(path);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var bytes = new byte[data.Stride * bmp.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                var px = new Rgba[bmp.Width * bmp.Height];
                for (var y = 0; y < bmp.Height; y++)
                    for (var x = 0; x < bmp.Width; x++)
                    {
                        // Format32bppArgb stores each pixel as B, G, R, A in memory, so red sits
                        // at offset 2. Rows are Stride bytes apart, which can be more than Width *
                        // 4.
                        var i = y * data.Stride + x * 4;
                        px[y * bmp.Width + x] = new Rgba(bytes[i + 2], bytes[i + 1], bytes[i], bytes[i + 3]);
                    }
                return new PixelImage(bmp.Width, bmp.Height, px);
            }
            finally { bmp.UnlockBits(data); }
        }
        catch (Exception) { return null; }
    }

    public static Bitmap ToBitmap(PixelImage img)
    {
        var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, img.Width, img.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var bytes = new byte[data.Stride * img.Height];
            for (var y = 0; y < img.Height; y++)
                for (var x = 0; x < img.Width; x++)
                {
                    var p = img[x, y];
                    var i = y * data.Stride + x * 4;
                    bytes[i] = p.B; bytes[i + 1] = p.G; bytes[i + 2] = p.R; bytes[i + 3] = p.A;
                }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    /// <summary>Native bitmap for a frame, plus its mirrored twin, created once and cached.</summary>
    public static (Bitmap normal, Bitmap mirrored) Native(SpriteFrame f)
    {
        // The pair is stored on the frame, so each frame is converted and flipped once.
        if (f.Native is ValueTuple<Bitmap, Bitmap> cached) return cached;
        var pair = (ToBitmap(f.Image), ToBitmap(f.Image.FlippedHorizontally()));
        f.Native = pair;
        return pair;
    }
}

/// <summary>
/// The simulation's view of the desktop: the cursor position, the clock and the art.
/// </summary>
internal sealed class DesktopHost : IHost
{
    private readonly SpriteLibrary _sprites;

    public DesktopHost(SpriteLibrary sprites) => _sprites = sprites;

    public Vec Mouse
    {
        get { Win32.GetCursorPos(out var p); return new Vec(p.X, p.Y); }
    }

    public DateTime Now => DateTime.Now;

    public SpriteSet SpritesFor(CatProfile profile) => _sprites.For(profile);

    public (int Width, int Height) PropSize(PropKind kind, string style)
        => _sprites.Prop(kind, style) is [var frame, ..] ? (frame.Image.Width, frame.Image.Height) : PropKinds.FallbackSize(kind);
}
