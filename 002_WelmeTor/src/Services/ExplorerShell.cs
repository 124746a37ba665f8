/*
 * Ends and restarts the Windows shell through Win32 calls. The taskbar window class Shell_TrayWnd
 * locates the shell and its owner process, and a timed message shows whether it answers. End
 * collects every explorer.exe in the current session, terminates each by handle, waits for each to
 * exit and then counts again. Start launches explorer.exe only when no taskbar exists, then polls
 * until one answers or the wait runs out. Both report failure through a detail string rather than
 * throwing; Terminate throws, and End catches that per process.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace WelmeTor.Services;

/// <summary>
/// Ending and starting the Windows shell — taskbar, clock and Start — for a
/// locked-down machine. Ending it ends every explorer.exe in this logon session,
/// so none is left reachable; starting it runs explorer.exe from the Windows
/// directory and waits for a taskbar that answers.
/// </summary>
public static class ExplorerShell
{
    // PROCESS_TERMINATE — all TerminateProcess is given a handle for.
    private const uint ProcessTerminate = 0x0001;
    // SMTO_ABORTIFHUNG — a window that stops answering inside the timeout
    // returns FALSE rather than wedging us.
    private const uint SmtoAbortIfHung = 0x0002;

    /// <summary>
    /// The class name must match exactly; a null windowName matches any title.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Returns zero on failure or timeout; Answers discards the reply value itself.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code right after the call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Process id of the explorer.exe that owns the taskbar — 0 when there is no
    /// shell window.
    /// </summary>
    public static int ShellPid()
    {
        // Only the first Shell_TrayWnd window found is considered.
        var taskbar = FindWindow("Shell_TrayWnd", null);
        if (taskbar == IntPtr.Zero) return 0;
        // The thread id it returns is ignored; only the process id written to the out parameter is
        // used.
        GetWindowThreadProcessId(taskbar, out var pid);
        return (int)pid;
    }

    /// <summary>Whether a taskbar window exists.</summary>
    public static bool Running => ShellPid() is not 0;

    /// <summary>
    /// Whether the taskbar window answers within two seconds; a hung shell
    /// returns false instead of blocking.
    /// </summary>
    public static bool Answers()
    {
        var taskbar = FindWindow("Shell_TrayWnd", null);
        if (taskbar == IntPtr.Zero) return false;
        // Message 0 carries no work, so a non-zero return only shows that the window's thread took
        // the message within 2000 ms.
        return SendMessageTimeout(taskbar, 0, IntPtr.Zero, IntPtr.Zero, SmtoAbortIfHung, 2000, out _)
            != IntPtr.Zero;
    }

    /// <summary>
    /// Every explorer.exe of ours (our logon session). The caller owns the
    /// processes and disposes them all.
    /// </summary>
    private static List<Process> SessionExplorers()
    {
        // Comparing with this process's session skips the explorers of other logon sessions on the
        // same machine.
        var sessionId = Process.GetCurrentProcess().SessionId;
        var shells = new List<Process>();
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            bool ours;
            // Reading SessionId throws for a process that has exited; such a process counts as not
            // ours and is disposed here.
            try { ours = process.SessionId == sessionId; }
            catch { ours = false; } // has exited since the scan
            if (ours) shells.Add(process);
            else process.Dispose();
        }
        return shells;
    }

    /// <summary>How many explorer.exe this logon session has right now.</summary>
    public static int SessionExplorerCount()
    {
        var shells = SessionExplorers();
        // Only the count is needed, so each Process is disposed before the count is returned.
        foreach (var shell in shells) shell.Dispose(); // closes each process handle
        return shells.Count;
    }

    /// <summary>
    /// End the shell: every explorer.exe in this session. True when none is left
    /// and no taskbar remains; otherwise detail says what is still there.
    /// </summary>
    public static bool End(out string? detail)
    {
        detail = null;
        var shells = SessionExplorers();
        try
        {
            foreach (var shell in shells)
            {
                // A failure for one process is recorded and the loop goes on to the rest; each
                // failure overwrites detail, so only the last one survives.
                try { Terminate(shell.Id, 1); }
                catch (Exception ex) { detail = $"pid {shell.Id}: {ex.Message}"; }
            }
            // TerminateProcess returns before the process is gone.
            foreach (var shell in shells)
            {
                // Each wait is capped at 10 s, so three explorers can take up to 30 s; a wait
                // error is ignored because the recount below decides.
                try { shell.WaitForExit(10000); } catch { }
            }
        }
        finally
        {
            foreach (var shell in shells) shell.Dispose();
        }

        // Success needs both zero explorer processes in the session and no taskbar window, checked
        // by a fresh scan.
        var left = SessionExplorerCount();
        if (left is 0 && !Running) return true;
        // Example: one terminate failure and two survivors give "pid 1234: ...; 2 explorer.exe
        // still alive after the end".
        detail = (detail is null ? "" : detail + "; ")
            + (left > 0 ? $"{left} explorer.exe still alive after the end" : "the taskbar is still there");
        return false;
    }

    /// <summary>
    /// Start the shell, unless a taskbar that answers is already up, and wait up to
    /// waitSeconds for a taskbar that answers.
    /// </summary>
    public static bool Start(out string? detail, int waitSeconds = 60)
    {
        detail = null;
        if (Running && Answers()) return true; // already up — starting another would be one too many

        try
        {
            // A taskbar that exists but does not answer is not started again; the loop below only
            // waits for it to answer.
            if (!Running)
            {
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // using disposes the Process object at once while the shell keeps running; with
                // UseShellExecute, Start may return null, which using accepts.
                using var started = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(windows, "explorer.exe"),
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            detail = "explorer.exe could not be started: " + ex.Message;
            return false;
        }

        // Polls every 200 ms, and each Answers call can itself wait up to 2 s, so a check may take
        // longer than the sleep.
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < waitSeconds)
        {
            if (Running && Answers()) return true;
            System.Threading.Thread.Sleep(200);
        }
        // Whether a taskbar exists at the deadline separates a hung taskbar from none at all.
        detail = Running
            ? "the taskbar came back and does not answer"
            : $"no taskbar {waitSeconds} s after explorer.exe was started";
        return false;
    }

    private static void Terminate(int pid, uint exitCode)
    {
        // Only terminate rights are requested for the handle.
        var handle = OpenProcess(ProcessTerminate, false, (uint)pid);
        if (handle == IntPtr.Zero)
        {
            // Read straight after the failed call, before another call can overwrite the thread's
            // last error.
            var error = Marshal.GetLastWin32Error();
            // ERROR_INVALID_PARAMETER: the process exited between scan and open.
            if (error == 87) return;
            throw new InvalidOperationException($"OpenProcess failed ({error})");
        }
        // finally closes the handle whether TerminateProcess succeeds or throws.
        try
        {
            if (!TerminateProcess(handle, exitCode))
                throw new InvalidOperationException($"TerminateProcess failed ({Marshal.GetLastWin32Error()})");
        }
        finally { CloseHandle(handle); }
    }
}
