using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SelraVik.Host;

/// <summary>
/// Whether VIEW's main window is on screen: a visible, not minimized, unowned top-level window
/// titled "VIEW" of at least 800×450, owned by a running VIEW process.
/// </summary>
public static class JalleliaViewWindow
{
    public const string ProcessName = "VIEW";     // image name is VIEW.exe
    public const string Title = "VIEW";
    public const int MinWidth = 800;
    public const int MinHeight = 450;

    private const uint GW_OWNER = 4;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// True when a running VIEW.exe has a visible, not minimized, unowned top-level window titled
    /// "VIEW" at least 800×450. Best-effort: false on any error or when VIEW is not running.
    /// </summary>
    public static bool IsShowing()
    {
        List<int> pids;
        try
        {
            var procs = Process.GetProcessesByName(ProcessName);
            try
            {
                pids = procs.Select(p => p.Id).ToList();
            }
            finally
            {
                foreach (var p in procs) p.Dispose();
            }
        }
        catch { return false; }
        if (pids.Count == 0) return false;

        var showing = false;
        try
        {
            EnumWindows((hwnd, _) =>
            {
                try
                {
                    GetWindowThreadProcessId(hwnd, out var pid);
                    if (!pids.Contains((int)pid)) return true;
                    if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
                    if (GetWindow(hwnd, GW_OWNER) != IntPtr.Zero) return true;
                    if (!GetWindowRect(hwnd, out var r)) return true;
                    if (!IsViewWindow(TitleOf(hwnd), r.Right - r.Left, r.Bottom - r.Top)) return true;
                    showing = true;
                    return false;
                }
                catch { return true; }
            }, IntPtr.Zero);
        }
        catch { /* best-effort */ }
        return showing;
    }

    /// <summary>The window rule: exact title, rectangle at least 800×450.</summary>
    public static bool IsViewWindow(string title, int width, int height) =>
        string.Equals(title, Title, StringComparison.Ordinal) &&
        width >= MinWidth &&
        height >= MinHeight;

    private static string TitleOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(128);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }
}
