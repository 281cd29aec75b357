using System.Windows;
using System.Windows.Media;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;
using Tierfamilie.Desktop;

namespace Tierfamilie.Willkommen;

/// <summary>
/// Renders a cat from <see cref="SpriteSet"/> cells for the app's own windows (welcome, tray):
/// not a pet on another desktop, so this is an ordinary framework element. It alternates an idle
/// stretch with a little walk, and <see cref="Cheer"/> shows a brief happy moment.
/// </summary>
internal sealed class SpriteView : FrameworkElement
{
    private const double HappySeconds = 1.3;

    private readonly SpriteSet _set;
    private readonly bool _left;
    /// <summary>
    /// The clock is read at construction, so the idle/walk cycle counts from creation, not from
    /// load.
    /// </summary>
    private readonly double _started = Clock;
    private double _happyUntil;

    public SpriteView(SpriteLibrary sprites, CatProfile pet, double size, bool facingLeft = false)
    {
        _set = sprites.For(pet);
        _left = facingLeft;
        Width = Height = size;
        Focusable = false;
        IsHitTestVisible = false;
        // Nearest-neighbour keeps the pixel art sharp when it is scaled up.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        Loaded += (_, _) => Update();
        // Rendering is a static event and would keep this element alive and ticking after it
        // leaves the tree.
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => Update();
    }

    /// <summary>Whether the cat moves; when off, a still frame is shown.</summary>
    public bool Animate
    {
        get => _animate;
        set { _animate = value; Update(); InvalidateVisual(); }
    }
    private bool _animate = true;

    /// <summary>
    /// TickCount64 counts milliseconds and doesn't wrap; this converts it to seconds.
    /// </summary>
    private static double Clock => Environment.TickCount64 / 1000.0;

    public void Cheer()
    {
        _happyUntil = Clock + HappySeconds;
        InvalidateVisual();
    }

    // Ticks only while loaded and visible — no timer when nothing is on screen.
    private bool _ticking;

    private void Update()
    {
        // The _ticking guard prevents a second subscription when Loaded and IsVisibleChanged both
        // fire.
        if (_animate && IsVisible && IsLoaded) { if (_ticking) return; _ticking = true; CompositionTarget.Rendering += Tick; }
        else Stop();
    }

    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double clock = Clock;
        bool happy = clock < _happyUntil;
        double elapsed = clock - _started;
        var kind = happy ? AnimKind.Happy
            : (int)(elapsed / 6.0) % 2 == 1 ? AnimKind.Walk : AnimKind.Idle;
        // Happy time counts from the latest Cheer, so cheering again restarts the animation.
        double inCycle = happy ? clock - (_happyUntil - HappySeconds) : elapsed % 6.0;
        // When still, the first frame of idle or happy is shown.
        if (!_animate) { kind = happy ? AnimKind.Happy : AnimKind.Idle; inCycle = 0; }
        var frame = PixelBitmaps.FrameAt(_set[kind], inCycle);
        if (frame is null) return;
        // Whole display pixels, centred horizontally and standing on the bottom edge.
        double scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Whole device pixels per sprite pixel, at least 1. The +0.25 rounds up a size within a
        // quarter step of the next multiple. Example: width 200 at 150% gives 3.125, so unit 3 and
        // side 192.
        double unit = Math.Max(1, Math.Floor(ActualWidth * scale / 96 + 0.25));
        double side = 96 * unit / scale;
        // Offsets are snapped to device pixels so sprite pixel edges stay crisp.
        double x = Math.Round((ActualWidth - side) / 2 * scale) / scale;
        double y = Math.Round((ActualHeight - side) * scale) / scale;
        dc.DrawImage(PixelBitmaps.Of(frame.Image, _left), new Rect(x, y, side, side));
    }
}
