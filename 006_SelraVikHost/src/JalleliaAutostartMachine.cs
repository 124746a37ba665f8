using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SelraVik.Host;

/// <summary>
/// The launcher's autostart on this machine, as the update service (SYSTEM) sees it: logon tasks
/// that run the launcher, Run entries (machine and every loaded user hive) and Startup-folder
/// shortcuts (all users and every profile). <see cref="Remove"/> takes all of them away;
/// <see cref="Restore"/> registers WelmeTor's own logon task for the trusted launcher path.
/// </summary>
public sealed class JalleliaAutostartMachine
{
    /// <summary>The task folder and name WelmeTor registers its own logon task under.</summary>
    public const string WelmeTorTaskName = @"WelmeTor\Jallelia Launcher";

    private const string LauncherExe = "JalleliaLauncher.exe";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private static readonly XNamespace TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private readonly Action<string> _log;
    private readonly string _tasksDir;
    private readonly IReadOnlyList<string> _startupDirs;
    private readonly Func<string, bool> _schtasks;

    public JalleliaAutostartMachine(Action<string> log)
        : this(log,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks"),
            StartupFolders(), RunSchtasks)
    {
    }

    internal JalleliaAutostartMachine(Action<string> log, string tasksDir, IReadOnlyList<string> startupDirs,
        Func<string, bool> schtasks)
    {
        _log = log;
        _tasksDir = tasksDir;
        _startupDirs = startupDirs;
        _schtasks = schtasks;
    }

    /// <summary>One launcher logon task: its path under the task folder, kind and user.</summary>
    internal sealed record LauncherTask(string Name, JalleliaAutostartTaskKind Kind, string? User);

    public JalleliaAutostartReport Status()
    {
        var tasks = FindTasks();
        // A task WelmeTor did not register is the one to report.
        var task = tasks.OrderByDescending(t => t.Kind switch
        {
            JalleliaAutostartTaskKind.Elevated => 3,
            JalleliaAutostartTaskKind.Other => 2,
            _ => 1,
        }).FirstOrDefault();
        return new JalleliaAutostartReport(task?.Kind ?? JalleliaAutostartTaskKind.Absent, task?.User,
            RunValues().Count, Shortcuts().Count);
    }

    /// <summary>Removes every launcher logon task, Run entry and Startup shortcut, then reports what is left.</summary>
    public JalleliaAutostartReport Remove()
    {
        foreach (var task in FindTasks())
            _log(_schtasks($"/Delete /TN \"{task.Name}\" /F")
                ? $"deleted task {task.Name} ({task.Kind})"
                : $"could not delete task {task.Name}");
        foreach (var (key, sub, name) in RunValues())
        {
            try
            {
                using var run = key.OpenSubKey(sub, writable: true);
                run?.DeleteValue(name, throwOnMissingValue: false);
                _log($"deleted Run entry {key.Name}\\{sub}\\{name}");
            }
            catch (Exception ex) { _log($"could not delete Run entry {name}: {ex.Message}"); }
        }
        foreach (var link in Shortcuts())
        {
            try { File.Delete(link); _log("deleted Startup shortcut " + link); }
            catch (Exception ex) { _log($"could not delete {link}: {ex.Message}"); }
        }
        return Status();
    }

    /// <summary>
    /// Registers WelmeTor's logon task for the trusted launcher, run as the user who logs on. Null
    /// with <paramref name="error"/> when there is no trusted launcher or the task can't be registered.
    /// </summary>
    public JalleliaAutostartReport? Restore(out string? error)
    {
        var launcher = ResolveTrustedLauncherPath(out error);
        if (launcher is null) return null;
        var xmlPath = Path.Combine(Path.GetTempPath(), $"welmetor-jallelia-task-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(xmlPath, TaskXml(launcher).ToString(), Encoding.Unicode);
            if (!_schtasks($"/Create /TN \"{WelmeTorTaskName}\" /XML \"{xmlPath}\" /F"))
            {
                error = "the logon task could not be registered";
                return null;
            }
            _log($"registered task {WelmeTorTaskName} for {launcher}");
        }
        finally { try { File.Delete(xmlPath); } catch { } }
        return Status();
    }

    /// <summary>
    /// The launcher at a machine-wide location: the default install path, else the install
    /// location in the machine's uninstall records. Per-user records and running processes are
    /// not trusted. Null with <paramref name="problem"/> when neither has the launcher.
    /// </summary>
    public static string? ResolveTrustedLauncherPath(out string? problem)
    {
        problem = null;
        var fallback = JalleliaProduct.Launcher.ExePath(JalleliaProduct.DefaultInstallRoot);
        if (File.Exists(fallback)) return fallback;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var item = uninstall.OpenSubKey(name);
                    if (item?.GetValue("DisplayName") is not string display
                        || !display.Contains("Jallelia", StringComparison.OrdinalIgnoreCase)
                        || item.GetValue("InstallLocation") is not string location) continue;
                    foreach (var candidate in new[] { Path.Combine(location, LauncherExe), JalleliaProduct.Launcher.ExePath(location) })
                        if (File.Exists(candidate)) return candidate;
                }
            }
            catch { /* no registry here */ }
        }
        problem = $"no launcher at {fallback} or in the machine's uninstall records";
        return null;
    }

    internal List<LauncherTask> FindTasks()
    {
        var tasks = new List<LauncherTask>();
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(_tasksDir, "*", SearchOption.AllDirectories).ToList(); }
        catch { return tasks; }
        foreach (var file in files)
        {
            try
            {
                var name = Path.GetRelativePath(_tasksDir, file);
                if (ReadTask(name, XDocument.Load(file)) is { } task) tasks.Add(task);
            }
            catch { /* not a task document */ }
        }
        return tasks;
    }

    /// <summary>A task that runs the launcher at logon or boot, or null for any other task.</summary>
    internal static LauncherTask? ReadTask(string name, XDocument doc)
    {
        var root = doc.Root;
        if (root is null) return null;
        var runsLauncher = root.Descendants(TaskNs + "Exec").Elements(TaskNs + "Command")
            .Any(c => IsLauncherCommand(c.Value));
        var atLogon = root.Descendants(TaskNs + "LogonTrigger").Any() || root.Descendants(TaskNs + "BootTrigger").Any();
        if (!runsLauncher || !atLogon) return null;
        var principal = root.Descendants(TaskNs + "Principal").FirstOrDefault();
        var user = principal?.Element(TaskNs + "UserId")?.Value ?? principal?.Element(TaskNs + "GroupId")?.Value;
        var kind = name.Replace('/', '\\').StartsWith(@"WelmeTor\", StringComparison.OrdinalIgnoreCase)
            ? JalleliaAutostartTaskKind.WelmeTor
            : principal?.Element(TaskNs + "RunLevel")?.Value == "HighestAvailable"
                ? JalleliaAutostartTaskKind.Elevated
                : JalleliaAutostartTaskKind.Other;
        return new LauncherTask(name, kind, user);
    }

    /// <summary>Whether a command line runs the launcher exe.</summary>
    internal static bool IsLauncherCommand(string? command) =>
        command is not null
        && Environment.ExpandEnvironmentVariables(command).Contains(LauncherExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a shortcut's bytes name the launcher exe (ANSI or UTF-16 path).</summary>
    internal static bool LinkPointsAtLauncher(byte[] bytes) =>
        Contains(bytes, Encoding.ASCII.GetBytes(LauncherExe.ToLowerInvariant()))
        || Contains(bytes, Encoding.Unicode.GetBytes(LauncherExe.ToLowerInvariant()));

    internal static XDocument TaskXml(string launcher) => new(
        new XElement(TaskNs + "Task", new XAttribute("version", "1.2"),
            new XElement(TaskNs + "RegistrationInfo",
                new XElement(TaskNs + "Author", "WelmeTor"),
                new XElement(TaskNs + "Description", "Starts the Jallelia launcher at logon.")),
            new XElement(TaskNs + "Triggers", new XElement(TaskNs + "LogonTrigger", new XElement(TaskNs + "Enabled", "true"))),
            new XElement(TaskNs + "Principals",
                new XElement(TaskNs + "Principal", new XAttribute("id", "Author"),
                    new XElement(TaskNs + "GroupId", "S-1-5-32-545"),
                    new XElement(TaskNs + "RunLevel", "LeastPrivilege"))),
            new XElement(TaskNs + "Settings",
                new XElement(TaskNs + "DisallowStartIfOnBatteries", "false"),
                new XElement(TaskNs + "ExecutionTimeLimit", "PT0S")),
            new XElement(TaskNs + "Actions", new XAttribute("Context", "Author"),
                new XElement(TaskNs + "Exec",
                    new XElement(TaskNs + "Command", launcher),
                    new XElement(TaskNs + "WorkingDirectory", Path.GetDirectoryName(launcher) ?? "")))));

    private List<string> Shortcuts()
    {
        var links = new List<string>();
        foreach (var dir in _startupDirs)
        {
            try
            {
                foreach (var link in Directory.EnumerateFiles(dir, "*.lnk"))
                    if (LinkPointsAtLauncher(File.ReadAllBytes(link))) links.Add(link);
            }
            catch { /* missing or unreadable folder */ }
        }
        return links;
    }

    private static List<(RegistryKey Key, string Sub, string Name)> RunValues()
    {
        var found = new List<(RegistryKey, string, string)>();
        if (!OperatingSystem.IsWindows()) return found;
        var roots = new List<(RegistryKey, string)>
        {
            (Registry.LocalMachine, RunKey),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        };
        try
        {
            foreach (var sid in Registry.Users.GetSubKeyNames().Where(s => !s.EndsWith("_Classes", StringComparison.Ordinal)))
                roots.Add((Registry.Users, sid + "\\" + RunKey));
        }
        catch { /* users hive unreadable */ }
        foreach (var (key, sub) in roots)
        {
            try
            {
                using var run = key.OpenSubKey(sub);
                if (run is null) continue;
                foreach (var name in run.GetValueNames())
                    if (IsLauncherCommand(run.GetValue(name) as string)) found.Add((key, sub, name));
            }
            catch { /* unreadable key */ }
        }
        return found;
    }

    private static IReadOnlyList<string> StartupFolders()
    {
        var dirs = new List<string>();
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        if (common.Length > 0) dirs.Add(common);
        var users = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "", "Users");
        try
        {
            foreach (var profile in Directory.EnumerateDirectories(users))
                dirs.Add(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
        }
        catch { /* no profiles folder */ }
        return dirs;
    }

    private static bool RunSchtasks(string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p is null) return false;
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            return p.WaitForExit(30_000) && p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static bool Contains(byte[] haystack, byte[] needle)
    {
        for (var i = 0; i + needle.Length <= haystack.Length; i++)
        {
            var j = 0;
            while (j < needle.Length && ToLower(haystack[i + j]) == needle[j]) j++;
            if (j == needle.Length) return true;
        }
        return false;
    }

    private static byte ToLower(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b;
}
