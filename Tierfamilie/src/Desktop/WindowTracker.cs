/*
 * Reads the desktop layout through Win32: the monitors with their full and work areas, the
 * foreground root window, and the other applications' visible top-level windows with their frames.
 * Windows passes each enumerated handle through Accept. Accept drops windows from this process,
 * minimised, tool, click-through, cloaked, untitled or shell windows, and any frame smaller than a
 * minimum size scaled by the display factor.
 */
using System.Runtime.InteropServices;
using Tierfamilie.Core;
using Tierfamilie.Core.Engine;
using Tierfamilie.Native;

namespace Tierfamilie.Desktop;

internal sealed class WindowTracker
{
    private const uint GA_ROOT = 2;
    private const long WS_EX_TRANSPARENT = 0x20;

    public static List<Display> Displays()
    {
        var list = new List<(Display D, bool Primary)>();
        Win32.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint m, nint _, ref Win32.RECT _, nint _) =>
        {
            var mi = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            // Bit 1 of dwFlags is the primary-monitor flag; it is kept only for ordering.
            if (Win32.GetMonitorInfo(m, ref mi)) list.Add((new Display(Win32.ToRect(mi.rcMonitor), Win32.ToRect(mi.rcWork)), (mi.dwFlags & 1) != 0));
            return true;
        }, nint.Zero);

        // Primary monitor first, so callers can treat index 0 as the main display.
        var all = list.OrderByDescending(m => m.Primary).Select(m => m.D).ToList();
        // If enumeration yields nothing, a single 1920x1080 display with a 40-pixel-shorter work
        // area is used.
        if (all.Count == 0) all.Add(new Display(new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040)));
        return all;
    }

    public List<TrackedWindow> Windows()
    {
        var result = new List<TrackedWindow>();
        Win32.EnumWindows((h, _) =>
        {
            if (Accept(h, out var frame)) result.Add(new TrackedWindow(h.ToInt64(), frame));
            return true;
        }, nint.Zero);
        return result;
    }

    public static long? ActiveWindow()
    {
        var top = Win32.GetForegroundWindow();
        if (top == nint.Zero) return null;
        var root = Win32.GetAncestor(top, GA_ROOT);
        // Reports the top-level root so a focused child or popup maps to the same handle that
        // EnumWindows lists.
        return (root != nint.Zero ? root : top).ToInt64();
    }

    private static readonly HashSet<string> IgnoredClasses = new()
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "Windows.UI.Core.CoreWindow",
        "XamlExplorerHostIslandWindow", "TopLevelWindowForOverflowXamlIsland",
        "ForegroundStaging", "MultitaskingViewFrame", "TaskListThumbnailWnd",
        "Xaml_WindowedPopupClass",
    };

    private readonly double _minW, _minH;
    private readonly uint _ownPid = (uint)Environment.ProcessId;

    /// <summary>
    /// Minimum tracked frame is 120x50 at scale 1; e.g. scale 1.5 needs at least 180x75.
    /// </summary>
    public WindowTracker(double displayScale) { _minW = 120 * displayScale; _minH = 50 * displayScale; }

    private bool Accept(nint h, out Rect frame)
    {
        frame = default;
        if (!Win32.IsWindowVisible(h) || Win32.IsIconic(h)) return false;
        Win32.GetWindowThreadProcessId(h, out uint pid);
        if (pid == _ownPid) return false;

        long ex = Win32.GetWindowLongPtr(h, Win32.GWL_EXSTYLE).ToInt64();
        // Tool windows are skipped unless they also set the app-window style that puts them on the
        // taskbar.
        if ((ex & Win32.WS_EX_TOOLWINDOW) != 0 && (ex & Win32.WS_EX_APPWINDOW) == 0) return false;
        if ((ex & WS_EX_TRANSPARENT) != 0) return false;
        // A cloaked window is visible by flag but not shown on screen; if the query fails, the
        // window is not rejected here.
        if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return false;
        if (Win32.GetWindowTextLength(h) == 0) return false;

        if (IgnoredClasses.Contains(Win32.ClassName(h))) return false;

        // Uses the DWM frame bounds, which leave out the invisible resize border; GetWindowRect is
        // the fallback when that query fails.
        if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out Win32.RECT r, Marshal.SizeOf<Win32.RECT>()) != 0)
            Win32.GetWindowRect(h, out r);
        frame = Win32.ToRect(r);
        return frame.Width >= _minW && frame.Height >= _minH;
    }
}
