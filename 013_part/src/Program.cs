/*
 * Acts as a watchdog for a parent process given by PID and executable path: it blocks until the
 * parent exits, and treats the exit as clean only if a flag file exists. Otherwise it logs
 * matching Application event log entries, checks a restart limit, and relaunches the executable
 * with "--restarted". A JSON list of UTC restart times in the settings folder carries the limit
 * across watchdog runs. When it gives up or cannot relaunch, it starts the Windows shell again if
 * the settings say it had been turned off.
 */
using System.Text.Json;
using System.Diagnostics;

internal class Program
{
    /// <summary>
    /// Assigned early in Main; LogCrash and the desktop helper both build paths from these, so they
    /// rely on Main having set them first.
    /// </summary>
    private static string settingsDir;
    private static string watchdogLogPath;

    private static int Main(string[] args)
    {
        // Exactly two arguments are expected, a numeric PID and then the executable path; anything
        // else exits with code 1 and writes no log line.
        if (args.Length != 2 || !int.TryParse(args[0], out var parentPid)) {
            return 1;
        }
        var parentExePath = args[1];

        settingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelmeTor");
        var cleanFlag = Path.Combine(settingsDir, "clean-exit.flag");
        var historyFile = Path.Combine(settingsDir, "restart-history.json");
        watchdogLogPath = Path.Combine(settingsDir, "app.log");

        // With three restart times already inside the last five minutes, the next crash gives up
        // instead of relaunching.
        const int maxRestarts = 3;
        var window = TimeSpan.FromMinutes(5);

        // Wait for the parent to die.
        Process parent;
        // If no process has that PID, the run ends at once without checking the flag or logging
        // anything.
        try { parent = Process.GetProcessById(parentPid); }
        catch { return 0; } // parent already gone

        try { parent.WaitForExit(); }
        catch { /* race */ }

        // The exit time is taken before the pause, so the event log search window is measured from
        // the real exit.
        var exitTime = DateTime.UtcNow;
        Thread.Sleep(2000); // let .NET write the EventLog entry

        if (File.Exists(cleanFlag)) {
            // Deleting the flag means a later crash is not mistaken for a clean exit.
            try { File.Delete(cleanFlag); } catch { }
            return 0; // clean exit
        }

        // Crash! Pull the Event Viewer detail and log it.
        var details = FindNativeCrash(exitTime);
        LogCrash(details is null ? $"parent (PID {parentPid}) died unexpectedly (no Event Viewer entry found within 2 min)" : $"parent (PID {parentPid}) died unexpectedly. Event Viewer:\n{details}");

        // Loop check.
        List<DateTime> timestamps;
        // A missing, unreadable or malformed history file, or JSON null, all start the count from
        // an empty list.
        try {
            timestamps = File.Exists(historyFile)
                ? JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(historyFile)) ?? new()
                : new();
        } catch { timestamps = new(); }

        var cutoff = DateTime.UtcNow - window;
        // The window slides: with restarts at 10:00, 10:02 and 10:04 and a crash at 10:06, the
        // cutoff of 10:01 leaves two, so the relaunch goes ahead.
        timestamps.RemoveAll(t => t < cutoff);

        if (timestamps.Count >= maxRestarts) {
            LogCrash($"giving up — {timestamps.Count} restarts within {window.TotalMinutes:0} min");
            StartWindowsDesktopIfWeTurnedItOff();
            return 0;
        }

        // The restart is recorded before the relaunch is tried, so a missing executable or failed
        // start still counts; if the write fails, the restart is not remembered.
        timestamps.Add(DateTime.UtcNow);
        try {
            Directory.CreateDirectory(settingsDir);
            File.WriteAllText(historyFile, JsonSerializer.Serialize(timestamps));
        } catch { }

        // Relaunch.
        if (!File.Exists(parentExePath)) {
            LogCrash($"parent exe missing at '{parentExePath}' — not relaunching");
            StartWindowsDesktopIfWeTurnedItOff();
            return 0;
        }

        try {
            Process.Start(new ProcessStartInfo {
                FileName = parentExePath,
                Arguments = "--restarted",
                UseShellExecute = true,
            });
            // The count includes this restart, so #1 means no earlier restart in the window.
            LogCrash($"spawned recovery instance after native crash (restart #{timestamps.Count} in window)");
        } catch (Exception ex) {
            LogCrash($"relaunch failed: {ex.Message}");
            StartWindowsDesktopIfWeTurnedItOff();
        }

        return 0;
    }

    /// <summary>
    /// Searches the Application event log for .NET Runtime and Application Error entries about
    /// WelmeTor.exe, written from two minutes before the parent's exit on (newest first, at most
    /// the last 500 entries). Returns null when nothing matched, or a failure note when the log
    /// could not be read.
    /// </summary>
    internal static string FindNativeCrash(DateTime parentExitTimeUtc)
    {
        if (!OperatingSystem.IsWindows()) {
            return null;
        }
        try {
            using var log = new EventLog("Application");
            // TimeGenerated is in local time, so the UTC exit time is converted before the two
            // minutes are subtracted.
            var since = parentExitTimeUtc.ToLocalTime().AddMinutes(-2);
            var found = new List<string>();
            var count = log.Entries.Count;
            // Only the newest 500 entries are scanned: with 900 entries, indices 899 down to 400.
            var oldest = Math.Max(0, count - 500);
            for (var index = count - 1; index >= oldest; index--) {
                EventLogEntry entry;
                try {
                    // An entry that fails to load is skipped rather than ending the scan.
                    entry = log.Entries[index];
                } catch {
                    continue;
                }
                if (entry.TimeGenerated < since) {
                    break; // Descending, so everything after this is older.
                }
                if ((entry.Source == ".NET Runtime" || entry.Source == "Application Error")
                    && entry.Message.Contains("WelmeTor.exe", StringComparison.OrdinalIgnoreCase)) {
                    var message = entry.Message;
                    // Long messages are cut at 2048 characters so one entry cannot swell the log.
                    if (message.Length > 2048) {
                        message = message.Substring(0, 2048) + "...(truncated)";
                    }
                    // Every line of the message is indented two spaces under its header line.
                    var indented = "  " + message.Replace("\n", "\n  ").TrimEnd();
                    found.Add($"  [{entry.TimeGenerated:HH:mm:ss}] {entry.Source} (Event {entry.InstanceId}):\n{indented}");
                }
            }
            return found.Count > 0 ? string.Join("\n", found) : null;
        } catch (Exception ex) {
            return $"(failed to read Event Viewer: {ex.Message})";
        }
    }

    /// <summary>
    /// If the crashed instance had turned the Windows desktop off (as recorded in
    /// windows-desktop.json) and no taskbar is present, start Explorer again so the user is not
    /// left without a desktop.
    /// </summary>
    private static void StartWindowsDesktopIfWeTurnedItOff()
    {
        try {
            var settingsPath = Path.Combine(settingsDir, "windows-desktop.json");
            if (!File.Exists(settingsPath)) return;
            using var json = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // Only a JSON true counts; a missing property, false or the string "true" leave the
            // desktop alone.
            if (!json.RootElement.TryGetProperty("ended_by_welmetor", out var ended)
                || ended.ValueKind != JsonValueKind.True) {
                return;
            }
            // A window of class Shell_TrayWnd means the taskbar is up, so no second shell is
            // started.
            if (ShellNative.FindWindow("Shell_TrayWnd", null) != nint.Zero) {
                LogCrash("the Windows desktop is already on; nothing to start");
                return;
            }
            Process.Start(new ProcessStartInfo {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                UseShellExecute = true,
            });
            LogCrash("WelmeTor had turned the Windows desktop off and is not coming back: Explorer started");
        } catch (Exception ex) {
            LogCrash($"could not start Explorer: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends one local-time stamped line to app.log, creating the folder first; any failure is
    /// swallowed so logging never stops the watchdog.
    /// </summary>
    private static void LogCrash(string message)
    {
        try
        {
            Directory.CreateDirectory(settingsDir);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Watchdog: {message}\n";
            File.AppendAllText(watchdogLogPath, line);
        }
        catch { }
    }
}
