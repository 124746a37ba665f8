/*
 * Finds the launch monitor's executable by running a chain of error-tolerant probes and returns
 * its path, process name and the probe that found it. Resolve is the only public entry point. It
 * owns the cached result and the time of the last probe run. It passes one shared list through the
 * probes, and each probe appends what it tried and saw. The install-root and registry probes share
 * the same exe enumeration and ranking helpers to choose one executable inside a folder.
 */
using System.Diagnostics;
using Microsoft.Win32;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>
/// Where the Jallelia launch monitor is installed on this machine, and which executable inside it
/// is the launch monitor itself.
/// </summary>
public sealed record JalleliaInstallInfo(string ExePath, string ProcessName, string DetectedBy);

/// <summary>
/// Discovery strategy, in order: the default install path, a per-drive candidate scan, an
/// uninstall-registry probe, and a running-process probe. The result is cached and re-checked
/// periodically, so a monitor installed later is still found.
/// </summary>
public sealed class JalleliaInstallLocator
{
    private const string LogSource = "LaunchMonitor";
    private const string JalleliaDefaultPath = @"C:\Jallelia\Launcher\JalleliaLauncher.exe";

    /// <summary>
    /// Holds the last discovery result; null means the last run missed, which selects the shorter
    /// recheck interval.
    /// </summary>
    private JalleliaInstallInfo? _install;
    /// <summary>
    /// Starting at MinValue makes the first Resolve call probe at once, since the elapsed time then
    /// exceeds either interval.
    /// </summary>
    private DateTime _lastDiscoveryUtc = DateTime.MinValue;
    private bool _loggedOnce;

    // Negative results are re-checked on a much shorter clock than positive ones, so a
    // monitor installed mid-session after a miss is still found without waiting out the full
    // interval.
    private static readonly TimeSpan ResolvedRecheckInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UnresolvedRecheckInterval = TimeSpan.FromMinutes(5);

    /// <summary>Resolve the install, preferring the cached answer while it is still valid.</summary>
    public JalleliaInstallInfo? Resolve()
    {
        var minInterval = _install is not null ? ResolvedRecheckInterval : UnresolvedRecheckInterval;
        // A cached hit is reused only while its file still exists; if the exe disappears, the next
        // call probes again immediately.
        if (_install is not null
            && SafeFileExists(_install.ExePath)
            && DateTime.UtcNow - _lastDiscoveryUtc < minInterval)
        {
            return _install;
        }
        // After a miss, calls within five minutes return null without rescanning drives, registry
        // and processes.
        if (_install is null && DateTime.UtcNow - _lastDiscoveryUtc < minInterval) return null;

        // Stamped before probing, so a run that finds nothing still starts the quiet period.
        _lastDiscoveryUtc = DateTime.UtcNow;
        var probed = new List<string>();
        // The ?? chain stops at the first probe that returns a result, so later probes neither run
        // nor add entries to the probed list.
        var found = ProbeDefaultPath(probed)
            ?? ProbeCandidateRoots(probed)
            ?? ProbeUninstallRegistry(probed)
            ?? ProbeRunningProcesses(probed);

        // Log only on first decision and on change, not on every refresh.
        var changed = (found?.ExePath ?? "none") != (_install?.ExePath ?? "none");
        // The "none" sentinel makes a miss after a miss count as unchanged, while a hit turning
        // into a miss, or one path replacing another, is logged.
        if (!_loggedOnce || changed)
        {
            JalleliaLog.Info(LogSource, found is null
                ? "No launch monitor detected. Probed: " + string.Join("; ", probed)
                : $"Resolved Jallelia at {found.ExePath} via {found.DetectedBy}. Probed: {string.Join("; ", probed)}");
        }
        _loggedOnce = true;
        // A miss overwrites an earlier hit, so the next call uses the five-minute interval.
        _install = found;
        return found;
    }

    private static JalleliaInstallInfo? ProbeDefaultPath(List<string> probed)
    {
        if (SafeFileExists(JalleliaDefaultPath))
        {
            probed.Add(@"default:C:\Jallelia\Launcher\JalleliaLauncher.exe=hit");
            return new JalleliaInstallInfo(JalleliaDefaultPath, "JalleliaLauncher", "default-path");
        }
        // A miss entry carries the diagnosis, e.g.
        // "default:<path>=miss(parentDir=True,dir=False,open=<exception type>)".
        probed.Add($"default:{JalleliaDefaultPath}=miss({DescribeMiss(JalleliaDefaultPath)})");
        return null;
    }

    /// <summary>Describe why a path was not found, for the probe log.</summary>
    private static string DescribeMiss(string path)
    {
        var probes = new List<string>();
        try
        {
            // Is the install merely absent, or do its parent directories exist?
            var dir = Path.GetDirectoryName(path);
            // For the default path, dir is C:\Jallelia\Launcher and parentDir is C:\Jallelia,
            // which separates a missing install from a missing launcher folder.
            var parentDir = dir is null ? null : Path.GetDirectoryName(dir);
            if (parentDir is not null) probes.Add($"parentDir={SafeDirectoryExists(parentDir)}");
            if (dir is not null) probes.Add($"dir={SafeDirectoryExists(dir)}");
        }
        catch (Exception ex)
        {
            probes.Add("dirProbe=" + ex.GetType().Name);
        }
        try
        {
            // Whether the file can still be opened although the existence check said no.
            using var fs = File.Open(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The "(!)" flags an open that succeeded although the existence check reported the
            // file missing.
            probes.Add("open=ok(!)");
        }
        catch (Exception ex)
        {
            probes.Add("open=" + ex.GetType().Name);
        }
        // The entries are comma-joined so the whole diagnosis stays inside one entry of the
        // semicolon-joined probe log.
        return string.Join(",", probes);
    }

    private static JalleliaInstallInfo? ProbeCandidateRoots(List<string> probed)
    {
        foreach (var root in CandidateRoots())
        {
            // Each root is checked for a Jallelia folder directly below it, e.g. C:\ gives
            // C:\Jallelia.
            var candidate = Path.Combine(root, "Jallelia");
            probed.Add("root:" + candidate);
            if (!SafeDirectoryExists(candidate)) continue;
            var exe = FindBestExe(candidate);
            // The process name is the exe's file name without extension, e.g. JalleliaLauncher.exe
            // gives JalleliaLauncher.
            if (exe is not null)
                return new JalleliaInstallInfo(exe, Path.GetFileNameWithoutExtension(exe)!, "install-root");
        }
        return null;
    }

    private static IEnumerable<string> CandidateRoots()
    {
        var roots = new List<string>();
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData,
        })
        {
            var path = SafeFolderPath(folder);
            // GetFolderPath returns an empty string for a folder absent on this system, so empty
            // paths are dropped as well as null ones.
            if (!string.IsNullOrEmpty(path)) roots.Add(path);
        }
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed drives that report ready are added, and a drive that throws is
                    // passed over on its own.
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                        roots.Add(drive.RootDirectory.FullName);
                }
                catch { /* ignore unready volumes */ }
            }
        }
        catch { /* ignore */ }
        // Distinct keeps first occurrences in order, so special folders stay ahead of drive roots
        // and a case-only duplicate is searched once.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static JalleliaInstallInfo? ProbeUninstallRegistry(List<string> probed)
    {
        (RegistryKey Root, string Sub)[] surfaces =
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        probed.Add(@"registry:uninstall");
        foreach (var (root, sub) in surfaces)
        {
            try
            {
                using var key = root.OpenSubKey(sub);
                if (key is null) continue;
                foreach (var name in key.GetSubKeyNames())
                {
                    // An error reading one entry skips only that entry; an error opening the
                    // uninstall key skips that whole location.
                    try
                    {
                        using var item = key.OpenSubKey(name);
                        if (item is null) continue;
                        var displayName = item.GetValue("DisplayName") as string ?? "";
                        var publisher = item.GetValue("Publisher") as string ?? "";
                        // An entry matches when "jallelia" appears anywhere in its display name or
                        // publisher, ignoring case; missing values compare as empty strings.
                        if (displayName.IndexOf("jallelia", StringComparison.OrdinalIgnoreCase) < 0
                            && publisher.IndexOf("jallelia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // InstallLocation is tried first, and a location with no executables falls
                        // through to the icon check.
                        if (item.GetValue("InstallLocation") is string location && SafeDirectoryExists(location))
                        {
                            var exe = FindBestExe(location);
                            if (exe is not null)
                                return new JalleliaInstallInfo(exe, Path.GetFileNameWithoutExtension(exe)!,
                                    "registry-install-location");
                        }
                        if (item.GetValue("DisplayIcon") is string icon)
                        {
                            // DisplayIcon can hold quotes and an icon index, e.g. "C:\App\x.exe",0
                            // yields C:\App\x.exe, which is accepted only if it ends in .exe and
                            // exists.
                            var pathOnly = icon.Split(',')[0].Trim('"', ' ');
                            if (pathOnly.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && SafeFileExists(pathOnly))
                                return new JalleliaInstallInfo(pathOnly, Path.GetFileNameWithoutExtension(pathOnly)!,
                                    "registry-display-icon");
                        }
                    }
                    catch { /* ignore per-key errors */ }
                }
            }
            catch { /* ignore */ }
        }
        return null;
    }

    private static JalleliaInstallInfo? ProbeRunningProcesses(List<string> probed)
    {
        probed.Add("processes:module-path");
        Process[]? processes = null;
        try { processes = Process.GetProcesses(); } catch { return null; }
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) continue;
                    // Any module path containing \Jallelia matches, and the first matching process
                    // in enumeration order wins.
                    if (path.IndexOf("\\Jallelia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    return new JalleliaInstallInfo(path, Path.GetFileNameWithoutExtension(path)!, "running-process");
                }
                catch { /* can't read module paths for system processes */ }
            }
        }
        finally
        {
            // The finally disposes every Process object, including when a match returns early from
            // inside the loop.
            foreach (var p in processes) try { p.Dispose(); } catch { }
        }
        return null;
    }

    /// <summary>Pick the launcher exe out of an install folder.</summary>
    private static string? FindBestExe(string root)
    {
        List<string> exes;
        // Take(500) stops the lazy walk once 500 executables are found; depth 3 covers the root
        // plus three levels of subfolders.
        try { exes = EnumerateExes(root, depth: 3).Take(500).ToList(); }
        catch { return null; }
        return PickBestExe(exes);
    }

    /// <summary>
    /// Prefers <c>JalleliaLauncher.exe</c>, then any exe with "launcher" in its name, then any exe
    /// whose name starts with "jallelia", and otherwise the first exe found.
    /// </summary>
    internal static string? PickBestExe(System.Collections.Generic.IReadOnlyList<string> exes)
    {
        if (exes.Count == 0) return null;
        // Each rule scans the whole list, so an exact JalleliaLauncher.exe wins even when listed
        // last; [Updater.exe, AppLauncher.exe, JalleliaTool.exe] gives AppLauncher.exe by the
        // second rule.
        return exes.FirstOrDefault(e => Path.GetFileName(e).Equals("JalleliaLauncher.exe", StringComparison.OrdinalIgnoreCase))
            ?? exes.FirstOrDefault(e => Path.GetFileName(e).Contains("launcher", StringComparison.OrdinalIgnoreCase))
            ?? exes.FirstOrDefault(e => Path.GetFileName(e).StartsWith("jallelia", StringComparison.OrdinalIgnoreCase))
            ?? exes[0];
    }

    /// <summary>
    /// A folder's files come before its subfolders, visited depth-first; depth 0 returns that
    /// folder's files only.
    /// </summary>
    private static IEnumerable<string> EnumerateExes(string dir, int depth)
    {
        string[] files;
        // Listings are read into arrays first because C# forbids yield return inside a try block
        // that has a catch; an unreadable folder yields nothing rather than failing the walk.
        try { files = Directory.GetFiles(dir, "*.exe"); } catch { yield break; }
        foreach (var f in files) yield return f;
        if (depth <= 0) yield break;
        string[] subs;
        // If subfolders cannot be listed, the files already yielded stand and only this branch
        // ends.
        try { subs = Directory.GetDirectories(dir); } catch { yield break; }
        foreach (var sub in subs)
            foreach (var f in EnumerateExes(sub, depth - 1)) yield return f;
    }

    /// <summary>
    /// These wrappers turn any exception into null or false, so one bad path never aborts a probe.
    /// </summary>
    private static string? SafeFolderPath(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); } catch { return null; }
    }

    private static bool SafeFileExists(string path)
    {
        try { return File.Exists(path); } catch { return false; }
    }

    private static bool SafeDirectoryExists(string path)
    {
        try { return Directory.Exists(path); } catch { return false; }
    }
}
