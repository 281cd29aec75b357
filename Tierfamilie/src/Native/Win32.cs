/*
 * Declares the native structs, constants and P/Invoke entry points used to read monitors and
 * top-level windows, follow the cursor and mouse capture, stack the see-through windows, and fill
 * layered windows from a DIB selected into a memory DC. The structs are laid out sequentially so
 * they marshal field for field onto the native layouts. Three helpers wrap raw calls:
 * GetWindowLongPtr picks the export that exists for the process bitness, ClassName turns a failed
 * read into an empty string, and ToRect converts native edge rectangles into the core's left, top,
 * width and height Rect.
 */
using System.Runtime.InteropServices;
using System.Text;
using Tierfamilie.Core;

namespace Tierfamilie.Native;

/// <summary>
/// The user32, gdi32 and dwmapi calls behind the pets' windows: the monitors and windows the pets
/// walk on, the cursor, and the layered windows they are drawn in. Handles are nint, so the same
/// declarations hold on 32 and 64 bit.
/// </summary>
internal static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct's byte size before GetMonitorInfo is called, so the call knows
        /// which layout it fills.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        /// <summary>
        /// The work area: the monitor without the taskbar and other docked bars.
        /// </summary>
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        /// <summary>
        /// LayeredWindow sets SourceConstantAlpha to 255 with AC_SRC_ALPHA, so only the per-pixel
        /// alpha decides the blend.
        /// </summary>
        public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public int biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Returning false from either callback stops the enumeration early.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Typed long, so LayeredWindow casts it to int when it builds its ExStyle.
    /// </summary>
    public const long WS_EX_TOOLWINDOW = 0x80;
    public const long WS_EX_APPWINDOW = 0x40000;
    /// <summary>
    /// The visible frame without the invisible resize borders that GetWindowRect includes.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Nonzero for a window that is cloaked and so not shown, even though IsWindowVisible can
    /// report true.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    // Layered windows.
    public const int WS_POPUP = unchecked((int)0x80000000);
    public const int WS_EX_TOPMOST = 0x8, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    public const int ULW_ALPHA = 2;
    public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
    public const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
    /// <summary>
    /// Insert-after values for SetWindowPos; PlaceOn falls back to HWND_TOP when nothing stands
    /// above the target window.
    /// </summary>
    public const nint HWND_TOP = 0, HWND_TOPMOST = -1;
    /// <summary>
    /// With GetWindow this gives the window directly above in the Z order, or 0 when there is none.
    /// </summary>
    public const uint GW_HWNDPREV = 3;
    public const int DIB_RGB_COLORS = 0;

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    /// <summary>user32 exports GetWindowLongPtrW only on 64 bit; on 32 bit it is GetWindowLongW.</summary>
    public static nint GetWindowLongPtr(nint hwnd, int index) =>
        nint.Size == 8 ? GetWindowLongPtr64(hwnd, index) : GetWindowLong32(hwnd, index);

    /// <summary>
    /// Two overloads of the same export, one for integer attributes such as DWMWA_CLOAKED and one
    /// for rectangles; size must be the byte size of the out value, and 0 is returned on success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);

    /// <summary>The window's class name; empty when it cannot be read.</summary>
    public static string ClassName(nint hwnd)
    {
        // Class names are at most 256 characters.
        var sb = new StringBuilder(257);
        // GetClassName returns the number of characters copied, so 0 means failure; the extra
        // capacity leaves room for the terminating null.
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>
    /// Native edges become position and size, e.g. edges 10, 20, 110, 70 give Rect(10, 20, 100,
    /// 50).
    /// </summary>
    public static Rect ToRect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    // ---- layered windows -----------------------------------------------------

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT pptDst, ref SIZE psize,
        nint hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);

    /// <summary>
    /// With SWP_NOSIZE or SWP_NOMOVE set, the matching size or position arguments are ignored,
    /// which is why callers pass zeros.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint cmd);

    /// <summary>
    /// Returns the window that held the capture before, or 0.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetCapture(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Returns the object that was selected before; LayeredSurface keeps it and selects it back
    /// before deleting the DIB.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint obj);

    /// <summary>
    /// On success bits points at the pixel memory that the GDI+ Bitmap wraps; a section of 0 lets
    /// GDI allocate that memory, and a return of 0 means failure.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, int usage, out nint bits,
        nint section, int offset);
}
