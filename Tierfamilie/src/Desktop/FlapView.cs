/*
 * Shows the flap animation in a layered window, painting the frame for the flap's current phase at
 * the flap's size and origin. A mouse-up on the window calls the scene's LetOutWaiting. The window
 * is hidden when the flap is not visible or its phase has no frames. It repaints only when phase,
 * frame or size changes, and otherwise moves the window.
 */
using System.Drawing;
using Tierfamilie.Core;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Desktop;

internal sealed class FlapView : IDisposable
{
    public LayeredWindow Window { get; } = new();
    public bool Visible => _visible;

    private readonly Scene _scene;
    private (string Phase, int Frame, int W, int H) _drawn = ("", -1, 0, 0);
    private bool _visible;

    public FlapView(Scene scene)
    {
        _scene = scene;
        Window.MouseUp += _ => scene.LetOutWaiting();
    }

    public void Render()
    {
        var f = _scene.Flap;
        var frames = f.Art?.Frames(f.PhaseName);
        // A missing art set or an empty phase hides the window just like an invisible flap.
        if (!f.Visible || frames == null || frames.Count == 0) { if (_visible) Window.SetVisible(_visible = false); return; }

        int w = (int)Math.Round(f.Width), h = (int)Math.Round(f.Height);
        var p = f.Origin;
        // Clamps the index so a phase with fewer frames than FrameIndex cannot index past the
        // list.
        int frame = Math.Min(f.FrameIndex, frames.Count - 1);

        var key = (f.PhaseName, frame, w, h);
        if (key == _drawn && _visible)
        {
            Window.MoveTo((int)Math.Round(p.X), (int)Math.Round(p.Y));
            return;
        }
        _drawn = key;

        using (var g = Window.Surface(w, h).Begin())
            g.DrawImage(SpriteLibrary.Native(frames[frame]).normal, new RectangleF(0, 0, w, h));
        Window.Present((int)Math.Round(p.X), (int)Math.Round(p.Y));
        if (!_visible) { Window.SetVisible(_visible = true); Window.PlaceFront(); }
    }

    public void Dispose() => Window.Dispose();
}
