using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>
/// Keeps the X-Golf simulator's window up on the bay: while ZaltaRia runs, a window of it
/// found minimized is restored, so the bay never sits on a hidden simulator. Like GSPro's
/// foreground service it leaves the simulator alone while a stand-down covers it. Started once,
/// when ZaltaRia is first found.
/// </summary>
public sealed class ZaltaRiaWindowGuard
{
    private const string ProcessName = "ZaltaRia";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private const int SwRestore = 9;

    private System.Threading.Timer? _timer;

    public void Start() => _timer ??= new System.Threading.Timer(_ => Check(), null, TimeSpan.Zero, PollInterval);

    private static void Check()
    {
        if (SimulatorStandDown.Held) return;
        Process[] processes = Process.GetProcessesByName(ProcessName);
        try
        {
            foreach (var process in processes)
            {
                var hwnd = process.MainWindowHandle;
                if (hwnd == IntPtr.Zero || !IsIconic(hwnd)) continue;
                ShowWindow(hwnd, SwRestore);
                App.Log("ZaltaRiaWindow", "The simulator's window was minimized — restored.");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process left between the listing and the look.
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
