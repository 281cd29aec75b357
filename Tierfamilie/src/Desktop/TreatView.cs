/*
 * Draws the treat glyph in a layered window, scaled by s and anchored bottom-centre at the treat's
 * position. When a fade time is set, the treat fades out around that time down to a 20 percent
 * floor. It repaints only when the fade step or size changes.
 */
using System.Drawing;
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Desktop;

internal sealed class TreatView : IDisposable
{
    public Treat Treat { get; }
    public LayeredWindow Window { get; } = new();

    private int _w, _h;
    /// <summary>
    /// -1 never equals a computed step, so the first Render always paints.
    /// </summary>
    private int _alpha = -1;

    public TreatView(Treat t) => Treat = t;

    public void Render(double s)
    {
        var b = GlyphBitmaps.Get(Glyph.Treat);
        int w = (int)Math.Round(b.Width * s), h = (int)Math.Round(b.Height * s);

        // Fade starts 5 s before FadeAt; e.g. FadeAt 30, Age 28 gives (35-28)/10 = 0.7, and Age 34
        // gives 0.1, clamped up to 0.2.
        double fade = Treat.FadeAt is { } d && Treat.Age > d - 5 ? Math.Clamp((d + 5 - Treat.Age) / 10, 0.2, 1) : 1.0;
        // Quantises fade into steps of 0.05 so small age changes reuse the painted surface.
        int alpha = (int)(fade * 20);

        int x = (int)Math.Round(Treat.Pos.X - w / 2.0), y = (int)Math.Round(Treat.Pos.Y - h + s);

        if (alpha == _alpha && w == _w && h == _h)
        {
            Window.MoveTo(x, y);
            return;
        }
        _alpha = alpha; _w = w; _h = h;

        using (var g = Window.Surface(w, h).Begin())
            GlyphBitmaps.DrawFaded(g, b, new RectangleF(0, 0, w, h), fade);
        Window.Present(x, y);
    }

    public void Dispose() => Window.Dispose();
}
