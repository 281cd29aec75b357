using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Tierfamilie.Core;
using Tierfamilie.Native;

namespace Tierfamilie.Desktop;

/// <summary>
/// A borderless, topmost tool window that never takes the focus and is drawn with per-pixel alpha
/// (UpdateLayeredWindow): fully transparent pixels let the mouse through to what lies below. The
/// mouse events carry screen pixels.
/// </summary>
internal sealed class LayeredWindow : NativeWindow, IDisposable
{
    private const int WM_MOUSEACTIVATE = 0x21, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201,
        WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205, WM_CAPTURECHANGED = 0x215;
    private const int MA_NOACTIVATE = 3;
    private const uint ZOrderOnly = Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER;

    public event Action<Vec>? MouseDown;
    public event Action<Vec>? MouseDragged;
    public event Action<Vec>? MouseUp;
    public event Action<Vec>? RightClick;

    private LayeredSurface? _surface;
    private int _x = int.MinValue, _y = int.MinValue;
    private bool _pressed;
    private bool _disposed;

    public LayeredWindow()
    {
        CreateHandle(new CreateParams
        {
            Caption = "Tierfamilie",
            Style = Win32.WS_POPUP,
            ExStyle = Win32.WS_EX_LAYERED | (int)Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_TOPMOST | Win32.WS_EX_NOACTIVATE,
            Width = 1,
            Height = 1,
        });
        // Shown at once: a layered window shows nothing before its first Present, so it appears
        // with its first picture.
        Win32.ShowWindow(Handle, Win32.SW_SHOWNOACTIVATE);
    }

    /// <summary>The drawing buffer, kept while the size stays the same.</summary>
    public LayeredSurface Surface(int w, int h)
    {
        // A window of zero pixels cannot be presented; one transparent pixel stands in.
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        if (_surface is { } s && s.Width == w && s.Height == h) return s;
        _surface?.Dispose();
        return _surface = new LayeredSurface(w, h);
    }

    /// <summary>Shows the surface's picture with its top left at (x, y) on the screen.</summary>
    public void Present(int x, int y)
    {
        if (_surface is not { } s) return;
        var dst = new Win32.POINT { X = x, Y = y };
        var size = new Win32.SIZE { cx = s.Width, cy = s.Height };
        var src = new Win32.POINT();
        var blend = new Win32.BLENDFUNCTION
        {
            BlendOp = Win32.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Win32.AC_SRC_ALPHA,
        };
        Win32.UpdateLayeredWindow(Handle, 0, ref dst, ref size, s.Dc, ref src, 0, ref blend, Win32.ULW_ALPHA);
        _x = x;
        _y = y;
    }

    public void MoveTo(int x, int y)
    {
        if (x == _x && y == _y) return;
        Win32.SetWindowPos(Handle, 0, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        _x = x;
        _y = y;
    }

    public void SetVisible(bool visible) =>
        Win32.ShowWindow(Handle, visible ? Win32.SW_SHOWNOACTIVATE : Win32.SW_HIDE);

    /// <summary>Above every ordinary window.</summary>
    public void PlaceFront() =>
        Win32.SetWindowPos(Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0, ZOrderOnly);

    /// <summary>Right behind the given window; this drops the topmost state.</summary>
    public void PlaceBehind(long window) =>
        Win32.SetWindowPos(Handle, (nint)window, 0, 0, 0, 0, ZOrderOnly);

    /// <summary>Right in front of the given window, behind whatever stands in front of it.</summary>
    public void PlaceOn(long window)
    {
        var above = Win32.GetWindow((nint)window, Win32.GW_HWNDPREV);
        // Already in its place.
        if (above == Handle) return;
        Win32.SetWindowPos(Handle, above == 0 ? Win32.HWND_TOP : above, 0, 0, 0, 0, ZOrderOnly);
    }

    private static Vec Cursor()
    {
        Win32.GetCursorPos(out var p);
        return new Vec(p.X, p.Y);
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_MOUSEACTIVATE:
                // A click never takes the focus from the window the user works in.
                m.Result = MA_NOACTIVATE;
                return;
            case WM_LBUTTONDOWN:
                _pressed = true;
                // Captured, so the drag goes on when the cursor leaves the window.
                Win32.SetCapture(Handle);
                MouseDown?.Invoke(Cursor());
                return;
            case WM_MOUSEMOVE:
                if (_pressed) MouseDragged?.Invoke(Cursor());
                return;
            case WM_LBUTTONUP:
                if (!_pressed) return;
                // Cleared before the release, so the capture change below does not end it twice.
                _pressed = false;
                Win32.ReleaseCapture();
                MouseUp?.Invoke(Cursor());
                return;
            case WM_CAPTURECHANGED:
                // Another window took the mouse mid-drag: the drag ends where the cursor is.
                if (_pressed)
                {
                    _pressed = false;
                    MouseUp?.Invoke(Cursor());
                }
                return;
            case WM_RBUTTONUP:
                RightClick?.Invoke(Cursor());
                return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DestroyHandle();
        _surface?.Dispose();
        _surface = null;
    }
}

/// <summary>
/// The pixels of a layered window: a top-down 32-bit DIB with premultiplied alpha, selected into
/// its own memory DC, and a GDI+ bitmap over the same memory to draw with.
/// </summary>
internal sealed class LayeredSurface : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public nint Dc { get; }

    private readonly nint _dib, _old;
    private readonly Bitmap _bitmap;

    public LayeredSurface(int w, int h)
    {
        Width = w;
        Height = h;
        var header = new Win32.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
            biWidth = w,
            // A negative height makes the rows run top-down, as GDI+ expects them.
            biHeight = -h,
            biPlanes = 1,
            biBitCount = 32,
        };
        Dc = Win32.CreateCompatibleDC(0);
        _dib = Win32.CreateDIBSection(Dc, ref header, Win32.DIB_RGB_COLORS, out var bits, 0, 0);
        if (_dib == 0)
        {
            Win32.DeleteDC(Dc);
            throw new Win32Exception();
        }
        _old = Win32.SelectObject(Dc, _dib);
        _bitmap = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, bits);
    }

    /// <summary>A cleared canvas, set up for crisp pixel art; dispose it before presenting.</summary>
    public Graphics Begin()
    {
        var g = Graphics.FromImage(_bitmap);
        g.Clear(Color.Transparent);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Pixel centres at half coordinates, so a scaled sprite pixel fills whole screen pixels.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        return g;
    }

    public void Dispose()
    {
        _bitmap.Dispose();
        Win32.SelectObject(Dc, _old);
        Win32.DeleteObject(_dib);
        Win32.DeleteDC(Dc);
    }
}
