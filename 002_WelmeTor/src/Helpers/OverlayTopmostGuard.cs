using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WelmeTor.Helpers;

/// <summary>
/// Keeps the program's overlay windows (toasts, staff controls) above full-screen simulator
/// windows: each attached window is made topmost when shown, and <see cref="ReassertNow"/>
/// puts every one back on top.
/// </summary>
public static class OverlayTopmostGuard
{
    private static readonly List<Window> Attached = new();

    public static void Attach(Window window)
    {
        if (Attached.Contains(window)) return;
        Attached.Add(window);
        window.Topmost = true;
        window.Closed += (_, _) => Attached.Remove(window);
        Reassert(window);
    }

    public static void ReassertNow()
    {
        foreach (var window in Attached.ToList()) Reassert(window);
    }

    private static void Reassert(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
