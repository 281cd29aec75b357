/*
 * Draws the ball sprite in its own layered window and forwards mouse input on that window to the
 * ball, stamped with the stage clock. Each Render call picks an animation frame, or the ball's
 * glyph when no sprite frames are loaded. The image is scaled so its bottom centre sits on the
 * ball's position. It redraws only when the image or size changes; otherwise it just moves the
 * window.
 */
using System.Drawing;
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Desktop;

internal sealed class BallView : IDisposable
{
    public Ball Ball { get; }
    public LayeredWindow Window { get; } = new();
    public bool Visible => _visible;

    private readonly SpriteLibrary _sprites;
    /// <summary>
    /// Image index and scaled width last drawn; the -1 frame cannot match a real index, so the
    /// first visible render always paints.
    /// </summary>
    private (int Frame, int W) _drawn = (-1, 0);
    private bool _visible;

    public BallView(Ball ball, SpriteLibrary sprites, Stage stage)
    {
        Ball = ball;
        _sprites = sprites;
        Window.MouseDown += p => ball.MouseDown(p, stage.Seconds);
        Window.MouseDragged += p => ball.MouseDragged(p, stage.Seconds);
        Window.MouseUp += p => ball.MouseUp(p, stage.Seconds);
    }

    public void Render(double s)
    {
        if (!Ball.Visible)
        {
            if (_visible) Window.SetVisible(_visible = false);
            return;
        }

        var frames = _sprites.Ball;
        int idx;
        Bitmap bmp;
        if (frames.Count > 0)
        {
            idx = Ball.Frame(frames.Count);
            bmp = SpriteLibrary.Native(frames[idx]).normal;
        }
        else
        {
            // Offset by 100 so glyph keys differ from any sprite frame index below 100 in the
            // redraw cache.
            idx = 100 + (int)Ball.Picture;
            bmp = GlyphBitmaps.Get(Ball.Picture);
        }
        int w = (int)Math.Round(bmp.Width * s);
        int h = (int)Math.Round(bmp.Height * s);
        // Anchors the bottom centre at Pos, nudged down by s; e.g. bitmap 20x10, s=2, Pos (100,50)
        // gives w=40, h=20, x=80, y=32.
        int x = (int)Math.Round(Ball.Pos.X - w / 2.0), y = (int)Math.Round(Ball.Pos.Y - h + s);

        // Same image at the same width while shown needs no repaint; height follows width here, so
        // it is left out of the key.
        if ((idx, w) == _drawn && _visible)
        {
            Window.MoveTo(x, y);
            return;
        }
        _drawn = (idx, w);

        using (var g = Window.Surface(w, h).Begin())
            g.DrawImage(bmp, new RectangleF(0, 0, w, h));
        Window.Present(x, y);
        if (!_visible) { Window.SetVisible(_visible = true); Window.PlaceFront(); }
    }

    public void Dispose() => Window.Dispose();
}
