using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// Converts the hook's physical pixels to the coordinates of a given window. Windows virtualizes
/// coordinates for windows that are not per-monitor DPI aware, so the conversion asks user32 for
/// the window's own mapping. Where user32 is not there (Mono outside Windows) nothing scales
/// coordinates, so physical and managed points are the same.
/// </summary>
internal static class ScreenCoordinateConverter
{
    /// <summary>The DPI at 100 % scaling, which is also what an unscaled display reports.</summary>
    private const uint DefaultDpi = 96;

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static ManagedScreenPoint PhysicalToManaged(IntPtr hwnd, PhysicalScreenPoint point)
    {
        if (hwnd != IntPtr.Zero && IsWindows)
        {
            var p = new POINT { X = point.X, Y = point.Y };
            // The per-monitor call (Windows 8.1+) is tried first; the older call maps against the
            // system DPI. Either leaves the point as it is when the window is not scaled.
            try { if (PhysicalToLogicalPointForPerMonitorDPI(hwnd, ref p)) return new ManagedScreenPoint(p.X, p.Y); }
            catch (EntryPointNotFoundException) { }
            p = new POINT { X = point.X, Y = point.Y };
            try { if (PhysicalToLogicalPoint(hwnd, ref p)) return new ManagedScreenPoint(p.X, p.Y); }
            catch (EntryPointNotFoundException) { }
        }
        return new ManagedScreenPoint(point.X, point.Y);
    }

    public static uint GetDpi(IntPtr hwnd)
    {
        if (hwnd != IntPtr.Zero && IsWindows)
        {
            // GetDpiForWindow (Windows 10 1607+) returns 0 for an invalid window.
            try { var dpi = GetDpiForWindow(hwnd); if (dpi > 0) return dpi; }
            catch (EntryPointNotFoundException) { }
        }
        // Elsewhere the window's (or, for no window, the screen's) device context gives the DPI.
        try
        {
            using var g = Graphics.FromHwnd(hwnd);
            if (g.DpiX > 0) return (uint)Math.Round(g.DpiX);
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException or NotImplementedException or DllNotFoundException)
        {
        }
        return DefaultDpi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool PhysicalToLogicalPointForPerMonitorDPI(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern bool PhysicalToLogicalPoint(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
