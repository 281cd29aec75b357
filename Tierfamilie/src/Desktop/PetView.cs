using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Desktop;

/// <summary>
/// One see-through window per pet: the current frame, mirrored when the pet faces left, its
/// particles, and its name while the mouse rests on it. The window follows the pet's Z layer: in
/// front of everything, behind a window it hides behind, or just in front of the window it sits on.
/// </summary>
internal sealed class PetView : IDisposable
{
    public Cat Cat { get; }
    public LayeredWindow Window { get; } = new();

    private readonly Stage _stage;
    private (SpriteFrame? Frame, bool Right, int W, int H, bool Name, bool Particles) _drawn;
    private bool _visible;
    private int _zVersion = -1;
    private double _zPlacedAt;

    private static readonly Font NameFont = new("Segoe UI", 9f, FontStyle.Bold);

    public PetView(Cat cat, Stage stage)
    {
        Cat = cat;
        _stage = stage;
        Window.MouseDown += p => cat.MouseDown(p, stage.Seconds);
        Window.MouseDragged += p => cat.MouseDragged(p, stage.Seconds);
        Window.MouseUp += p => cat.MouseUp(p, stage.Seconds);
        Window.RightClick += p => stage.ShowPetMenu(cat, p);
    }

    /// <summary>Screen pixels per sprite pixel: frames are drawn at a third of the scene's S.</summary>
    private double PixelScale => Cat.S / 3;

    public void Render(double dt)
    {
        var c = Cat;
        if (c.Hidden || c.Exited)
        {
            if (_visible) Window.SetVisible(_visible = false);
            return;
        }

        var frame = c.Frame;
        var (w, h) = c.ViewSize;
        var origin = c.ViewOrigin;
        int x = (int)origin.X, y = (int)origin.Y;
        c.UpdateHover(Hit(frame, _stage.Scene.Host.Mouse, x, y, w, h), dt);

        // With the name showing, the window widens to hold it, centred over the pet.
        var name = c.ShowName ? c.Profile.Name : null;
        int sw = w;
        if (name is not null) sw = Math.Max(w, TextRenderer.MeasureText(name, NameFont).Width + 12);
        int left = x - (sw - w) / 2;

        // Particles move on every tick, so a pet with particles is drawn every tick, and once
        // more when the last one is gone.
        var key = (frame, c.FacingRight, w, h, name is not null, c.Particles.Count > 0);
        if (key == _drawn && c.Particles.Count == 0 && _visible)
            Window.MoveTo(left, y);
        else
        {
            _drawn = key;
            using (var g = Window.Surface(sw, h).Begin())
            {
                g.TranslateTransform(x - left, 0);
                if (frame is not null) DrawFrame(g, frame, w, h);
                DrawParticles(g, h);
                if (name is not null)
                {
                    g.ResetTransform();
                    DrawName(g, name, sw);
                }
            }
            Window.Present(left, y);
        }

        if (!_visible) { Window.SetVisible(_visible = true); _zVersion = -1; }
        // The Z layer is set again when it changes. Behind or on a window it is set once a second
        // too, since other windows come and go in front; in front it stays, so an open menu is
        // not covered.
        if (c.ZVersion != _zVersion || (c.Z.Kind != ZKind.Front && _stage.Seconds - _zPlacedAt > 1)) PlaceZ();
    }

    private void PlaceZ()
    {
        _zVersion = Cat.ZVersion;
        _zPlacedAt = _stage.Seconds;
        var z = Cat.Z;
        switch (z.Kind)
        {
            case ZKind.Behind: Window.PlaceBehind(z.Win); break;
            case ZKind.On: Window.PlaceOn(z.Win); break;
            default: Window.PlaceFront(); break;
        }
    }

    /// <summary>Where the frame lies in the view: centred, standing on the bottom edge.</summary>
    private RectangleF FrameRect(SpriteFrame f, int w, int h)
    {
        float fw = (float)(f.Image.Width * PixelScale), fh = (float)(f.Image.Height * PixelScale);
        return new RectangleF((w - fw) / 2, h - fh, fw, fh);
    }

    private void DrawFrame(Graphics g, SpriteFrame f, int w, int h)
    {
        var (normal, mirrored) = SpriteLibrary.Native(f);
        g.DrawImage(Cat.FacingRight ? normal : mirrored, FrameRect(f, w, h));
    }

    /// <summary>
    /// Particles live in the view's unscaled units (32 × 44, Y up from the bottom edge), already
    /// mirrored to the way the pet faces. They fade over the last third of their life.
    /// </summary>
    private void DrawParticles(Graphics g, int h)
    {
        var s = Cat.S;
        foreach (var p in Cat.Particles)
        {
            var b = GlyphBitmaps.Get(p.Glyph);
            float bw = (float)(b.Width * PixelScale), bh = (float)(b.Height * PixelScale);
            float cx = (float)(p.X * s), cy = (float)(h - p.Y * s);
            var alpha = Math.Clamp((p.Life - p.Age) / (p.Life / 3), 0, 1);
            GlyphBitmaps.DrawFaded(g, b, new RectangleF(cx - bw / 2, cy - bh / 2, bw, bh), alpha);
        }
    }

    private static void DrawName(Graphics g, string name, int sw)
    {
        var size = TextRenderer.MeasureText(name, NameFont);
        var box = new Rectangle((sw - size.Width - 8) / 2, 0, size.Width + 8, size.Height + 2);
        using (var back = new SolidBrush(Color.FromArgb(200, 40, 28, 40)))
            g.FillRectangle(back, box);
        // Grey-scale smoothing: ClearType needs an opaque background to blend with.
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(name, NameFont, Brushes.White, box, sf);
    }

    /// <summary>Whether the cursor is on a visible pixel of the pet's frame.</summary>
    private bool Hit(SpriteFrame? f, Vec m, int x, int y, int w, int h)
    {
        if (f is null) return false;
        var r = FrameRect(f, w, h);
        int px = (int)Math.Floor((m.X - x - r.X) / PixelScale), py = (int)Math.Floor((m.Y - y - r.Y) / PixelScale);
        if (px < 0 || py < 0 || px >= f.Image.Width || py >= f.Image.Height) return false;
        // The picture is mirrored when the pet faces left.
        if (!Cat.FacingRight) px = f.Image.Width - 1 - px;
        return f.Image[px, py].A > 0;
    }

    public void Dispose() => Window.Dispose();
}
