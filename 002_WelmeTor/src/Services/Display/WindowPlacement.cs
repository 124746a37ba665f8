using System.Runtime.InteropServices;

namespace WelmeTor.Services.Display;

/// <summary>
/// Puts a window that has its handle but is not shown yet onto a monitor's work area, so that it
/// is first laid out at that monitor's scale.
/// </summary>
public static class WindowPlacement
{
    private const uint MonitorDefaultToPrimary = 1;
    private const uint SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;

    /// <summary>Moves the window to the top-left of the monitor's work area. False when the
    /// monitor or the window could not be reached.</summary>
    public static bool TryStampOn(nint hwnd, nint monitor)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return hwnd != 0 && monitor != 0 && GetMonitorInfo(monitor, ref info)
            && SetWindowPos(hwnd, 0, info.Work.Left, info.Work.Top, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>Moves the window onto the primary monitor, logging under the caller's source when
    /// it could not.</summary>
    public static bool TryStampOnPrimary(nint hwnd, string source)
    {
        if (TryStampOn(hwnd, MonitorFromPoint(new Point(), MonitorDefaultToPrimary))) return true;
        App.Log(source, "the window could not be placed on the primary monitor");
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}
