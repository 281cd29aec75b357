/*
 * Renders one prop in a layered window, forwarding drag input to the prop and opening the stage's
 * prop menu on right-click. Frames picks the sprite list and a dirt level from the scene's prop
 * state. Render caches the frame, dirt level and size, and repaints only when one of them changes.
 * For litter, dirt clumps are painted over the sprite as scaled pixel blocks.
 */
using System.Drawing;
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Desktop;

internal sealed class PropView : IDisposable
{
    public Prop Prop { get; }
    public LayeredWindow Window { get; } = new();

    private readonly SpriteLibrary _sprites;
    private readonly Scene _scene;
    private (int Frame, int Dirt, int W, int H) _drawn = (-1, -1, 0, 0);

    public PropView(Prop prop, Scene scene, SpriteLibrary sprites, Stage stage)
    {
        Prop = prop;
        _scene = scene;
        _sprites = sprites;
        Window.MouseDown += p => prop.MouseDown(p);
        Window.MouseDragged += p => prop.MouseDragged(p);
        Window.MouseUp += p => prop.MouseUp(p);
        Window.RightClick += p => stage.ShowPropMenu(prop, p);
    }

    /// <summary>
    /// dirtLevel means different things per kind: 0 to 2 for the fountain, a count of dirt spots
    /// for litter, and 0 otherwise.
    /// </summary>
    private List<SpriteFrame> Frames(out int dirtLevel)
    {
        dirtLevel = 0;
        var ps = _scene.PropState;
        switch (Prop.Kind)
        {
            case PropKind.Fountain:
                // FountainDirt 0.45 gives level 1; 0.6 or more gives 2 and switches to the dirty
                // fountain art.
                dirtLevel = ps.FountainDirt >= 0.6 ? 2 : ps.FountainDirt >= 0.3 ? 1 : 0;
                return dirtLevel > 0 ? _sprites.DirtyFountain(dirtLevel, Prop.Style) : _sprites.Prop(Prop.Kind, Prop.Style);
            case PropKind.Litter:
                // Spot count rounds up and is capped at the nine DirtSpots; e.g. LitterDirt 0.5
                // gives ceil(4.5) = 5 spots, and 0.01 or less gives none.
                dirtLevel = ps.LitterDirt <= 0.01 ? 0 : Math.Min(DirtSpots.Length, (int)Math.Ceiling(ps.LitterDirt * DirtSpots.Length));
                return _sprites.Prop(Prop.Kind, Prop.Style);
            // Every kind ordered before Fountain uses its plain sprite; any kind beyond Litter
            // throws.
            case >= default(PropKind) and < PropKind.Fountain:
                return _sprites.Prop(Prop.Kind, Prop.Style);
            default:
                throw new ArgumentOutOfRangeException(nameof(Prop), Prop.Kind, null);
        }
    }

    public void Render()
    {
        var frames = Frames(out var dirty);
        int w = (int)Math.Round(Prop.Width), h = (int)Math.Round(Prop.Height);
        var p = Prop.Origin;
        // -1 marks an empty sprite list; the surface is then opened but nothing is drawn on it.
        int frame = frames.Count == 0 ? -1 : Prop.FrameIndex(frames.Count);

        var key = (frame, dirty, w, h);
        if (key == _drawn)
        {
            // Unlike Present in the other views, the origin here is truncated rather than rounded.
            Window.MoveTo((int)p.X, (int)p.Y);
            return;
        }
        _drawn = key;

        using (var g = Window.Surface(w, h).Begin())
        {
            if (frame >= 0)
            {
                var f = frames[frame];
                g.DrawImage(SpriteLibrary.Native(f).normal, new RectangleF(0, 0, w, h));
                if (Prop.Kind == PropKind.Litter && dirty > 0) DrawDirt(g, dirty, f.Image.Width, f.Image.Height, w);
            }
        }
        Window.Present((int)p.X, (int)p.Y);
    }

    /// <summary>
    /// Spot positions in an 86x40 reference frame, scaled to the real sprite size in DrawDirt; the
    /// order sets which spots appear first as dirt grows.
    /// </summary>
    private static readonly (int X, int Y)[] DirtSpots =
    {
        (24,15), (54,13), (38,18), (65,17), (16,19), (46,11), (30,12), (59,19), (70,14),
    };
    private static readonly Color Clump = Color.FromArgb(115, 79, 48);
    private static readonly Color ClumpLight = Color.FromArgb(148, 107, 69);
    private static readonly Color ClumpDark = Color.FromArgb(77, 51, 31);
    private static readonly Color Wet = Color.FromArgb(156, 128, 87);

    private static void DrawDirt(Graphics g, int n, int fw, int fh, int w)
    {
        // px is screen pixels per source pixel, so each dirt pixel lines up with the scaled
        // sprite's pixel grid.
        float px = (float)w / fw;
        void Pixel(int x, int y, Color c)
        {
            using var b = new SolidBrush(c);
            g.FillRectangle(b, x * px, y * px, px, px);
        }
        // Maps reference coordinates to the sprite's own pixels; e.g. a 172-wide sprite gives sx =
        // 2, so spot (24,15) lands at x = 48 when fh is 40.
        double sx = fw / 86.0, sy = fh / 40.0;
        for (int i = 0; i < n; i++)
        {
            int x = (int)Math.Round(DirtSpots[i].X * sx), y = (int)Math.Round(DirtSpots[i].Y * sy);
            // Every third spot (index 2, 5, 8) is a two-row wet streak; the others are three-row
            // clumps shaded light, mid and dark.
            if (i % 3 == 2)
            {
                for (int dx = 0; dx < 6; dx++) Pixel(x + dx, y, Wet);
                for (int dx = 1; dx < 5; dx++) Pixel(x + dx, y + 1, Wet);
            }
            else
            {
                Pixel(x + 1, y, ClumpLight); Pixel(x + 2, y, Clump);
                for (int dx = 0; dx < 4; dx++) Pixel(x + dx, y + 1, dx == 0 ? ClumpLight : Clump);
                Pixel(x + 1, y + 2, ClumpDark); Pixel(x + 2, y + 2, ClumpDark);
            }
        }
    }

    public void Dispose() => Window.Dispose();
}
