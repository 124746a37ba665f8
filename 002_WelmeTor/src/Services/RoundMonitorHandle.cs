using WelmeTor.Services.Display;

namespace WelmeTor.Services;

/// <summary>Opens a window on the monitor the active round is played on.</summary>
public static class RoundMonitorHandle
{
    public static bool ApplyToHwnd(nint hwnd, nint monitor) => WindowPlacement.TryStampOn(hwnd, monitor);
}
