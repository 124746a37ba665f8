using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GspTools.Core.Services;

namespace GspTools.Core.Configuration;


/// <summary>
/// Well-known file and directory locations around a GSPro install. Pure path logic -
/// nothing here analyses what is there, apart from choosing which scene log is current
/// and which course folder is in use.
/// </summary>
public static class GsProPaths
{
    public const string LocalDataRelativeToProfile = "AppData\\LocalLow\\GSPro";
    public const string PlayerLogFileName = "Player.log";
    public const string OutputLogFileName = "output_log.txt";

    /// <summary>Unity major version from which the player writes Player.log rather than output_log.txt.</summary>
    internal const int UnityPlayerLogMajorCutover = 2019;

    /// <summary>Prefix of the line GSPro's log writes for the course folder it loaded.</summary>
    public const string CourseFolderLogPrefix = "Course Folder ";

    public const string DefaultInstallDirectory = "C:\\GSProV1\\Core\\GSP";
    public const string LauncherDirectory = "C:\\GSProV1";
    public static readonly string CoreDirectory = Path.Combine(LauncherDirectory, "Core");

    private static volatile string? _lastSceneLogDecision;
    private static readonly object UnityMajorLock = new();
    private static int? _unityMajor;
    private static int _unityMajorPid = -1;
    private static readonly object CourseFolderLock = new();
    private static (DateTime Read, string? Logged, string? Setting) _courseFolderEvidence;

    /// <summary>
    /// GSPro's persistence and logging root under LocalLow. NOT %LOCALAPPDATA%: GSPro is
    /// a Unity player and writes under LocalLow. Every data path below hangs off
    /// <see cref="GetSettingsDirectory"/>.
    /// </summary>
    public static string GetSettingsDirectory()
    {
        string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // ApplicationData is Roaming (...\AppData\Roaming); LocalLow is one level over, at
        // ...\AppData\LocalLow.
        return Path.Combine(roamingAppData, "..", "LocalLow", "GSPro", "GSPro");
    }

    public static string GetSettingsPath() => Path.Combine(GetSettingsDirectory(), "Settings.vgs");
    public static string GetDatabasePath() => Path.Combine(GetSettingsDirectory(), "GSPro.db");
    public static string GetDataPanelsPath() => Path.Combine(GetSettingsDirectory(), "dpsV2x3.gss");

    /// <summary>GSPro's saved club profiles folder.</summary>
    public static string GetProfilesDirectory(string? baseDir = null)
        => Path.Combine(baseDir ?? GetSettingsDirectory(), "profiles");

    /// <summary>GSP's club-member sync dat file.</summary>
    public static string GetClubSyncDatPath() => Path.Combine(GetSettingsDirectory(), "SGTClubMemberSync.dat");

    /// <summary>GSPro's current-round dat file.</summary>
    public static string GetCurrentRoundDatPath() => Path.Combine(GetSettingsDirectory(), "currentRound.dat");

    /// <summary>The Unity player log under the local-data root.</summary>
    public static string GetPlayerLogPath() => Path.Combine(GetSettingsDirectory(), PlayerLogFileName);

    /// <summary>
    /// One-line record of which log won the last <see cref="GetSceneLogPath"/> call and
    /// why. Metadata only - it names the winning file and its reason, never any log
    /// content. Null until the first call.
    /// </summary>
    public static string? LastSceneLogDecision => _lastSceneLogDecision;

    /// <summary>
    /// The simulator's current game-scene log: Player.log or output_log.txt, chosen by
    /// <see cref="ChooseSceneLog"/> from what is on disk, the running player's Unity
    /// version and, failing that, the files' last write times. Null when neither exists.
    /// </summary>
    public static string? GetSceneLogPath()
    {
        string settingsDirectory = GetSettingsDirectory();
        string playerLog = Path.Combine(settingsDirectory, PlayerLogFileName);
        string outputLog = Path.Combine(settingsDirectory, OutputLogFileName);
        bool playerLogExists = File.Exists(playerLog);
        bool outputLogExists = File.Exists(outputLog);

        var (choice, reason) = ChooseSceneLog(
            playerLogExists, outputLogExists, GetRunningUnityMajor(),
            playerLogExists ? TryGetLastWriteUtc(playerLog) : null,
            outputLogExists ? TryGetLastWriteUtc(outputLog) : null);

        string? path = choice switch
        {
            SceneLogChoice.PlayerLog => playerLog,
            SceneLogChoice.OutputLog => outputLog,
            _ => null
        };
        _lastSceneLogDecision = (path == null ? "none" : Path.GetFileName(path)) + " (" + reason + ")";
        return path;
    }

    /// <summary>Outcome of <see cref="ChooseSceneLog"/>: which file holds scene activity for the runtime in play.</summary>
    public enum SceneLogChoice { None, PlayerLog, OutputLog }

    /// <summary>
    /// Which log to trust, given what is on disk and (when known) the Unity version that
    /// built the player. Precedence:
    ///   1. Only Player.log exists → Player.log.
    ///   2. Only output_log.txt exists → output_log.txt.
    ///   3. Neither exists → none.
    ///   4. Both exist and the Unity major is known: below 2019 → output_log.txt,
    ///      otherwise → Player.log.
    ///   5. Runtime unknown → output_log.txt only when both write times are known and it
    ///      is strictly newer; otherwise Player.log.
    /// Returns the choice together with its reason.
    /// </summary>
    internal static (SceneLogChoice Choice, string Reason) ChooseSceneLog(
        bool playerLogExists, bool outputLogExists,
        int? unityMajor, DateTime? playerLogMtimeUtc, DateTime? outputLogMtimeUtc)
    {
        if (playerLogExists && !outputLogExists)
            return (SceneLogChoice.PlayerLog, "only Player.log exists");
        if (!playerLogExists && outputLogExists)
            return (SceneLogChoice.OutputLog, "only output_log.txt exists");
        if (!playerLogExists && !outputLogExists)
            return (SceneLogChoice.None, "no scene log yet");

        if (unityMajor is { } major)
        {
            if (major < UnityPlayerLogMajorCutover)
                return (SceneLogChoice.OutputLog, $"Unity {major} runtime");
            return (SceneLogChoice.PlayerLog, $"Unity {major} runtime");
        }

        if (playerLogMtimeUtc.HasValue && outputLogMtimeUtc.HasValue
            && !(playerLogMtimeUtc.Value >= outputLogMtimeUtc.Value))
            return (SceneLogChoice.OutputLog, "Unity version unknown; output_log.txt written more recently");

        return (SceneLogChoice.PlayerLog, "Unity version unknown; Player.log written more recently");
    }

    /// <summary>
    /// Unity major version (e.g. 2019, 2022) of the most recently started GSPro process,
    /// read from UnityPlayer.dll's file version beside its executable. Cached per process
    /// id; when no GSPro is running or the read fails, the last cached value is returned.
    /// </summary>
    internal static int? GetRunningUnityMajor()
    {
        try
        {
            string? installDirectory = null;
            int pid;
            var processes = Process.GetProcessesByName("GSPro");
            try
            {
                if (processes.Length == 0)
                {
                    lock (UnityMajorLock) return _unityMajor;
                }

                var newest = processes[0];
                var newestKey = LaunchOrderKey(newest);
                for (int i = 1; i < processes.Length; i++)
                {
                    var key = LaunchOrderKey(processes[i]);
                    if (key.CompareTo(newestKey) > 0)
                    {
                        newest = processes[i];
                        newestKey = key;
                    }
                }

                pid = newest.Id;
                lock (UnityMajorLock)
                {
                    if (pid == _unityMajorPid) return _unityMajor;
                }
                installDirectory = Path.GetDirectoryName(newest.MainModule?.FileName);
            }
            finally
            {
                foreach (var process in processes)
                    process.Dispose();
            }

            int? major = null;
            if (installDirectory != null)
            {
                var playerDll = Path.Combine(installDirectory, "UnityPlayer.dll");
                if (File.Exists(playerDll))
                    major = ParseUnityMajor(FileVersionInfo.GetVersionInfo(playerDll).FileVersion);
            }

            lock (UnityMajorLock)
            {
                if (major.HasValue)
                {
                    _unityMajorPid = pid;
                    _unityMajor = major;
                }
                return _unityMajor;
            }
        }
        catch
        {
            lock (UnityMajorLock) return _unityMajor;
        }
    }

    private static (DateTime StartTime, int Id) LaunchOrderKey(Process process)
    {
        try { return (process.StartTime, process.Id); }
        catch { return (DateTime.MinValue, process.Id); }
    }

    /// <summary>
    /// The leading year of a Unity file version ("2019.4.40.10055" → 2019). Null when the
    /// text is empty, has no leading number, or the number is below 2017.
    /// </summary>
    internal static int? ParseUnityMajor(string? version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        int dot = version.IndexOf('.');
        if (dot <= 0) return null;
        if (!int.TryParse(version.AsSpan(0, dot), out var major)) return null;
        if (major < 2017) return null;
        return major;
    }

    private static DateTime? TryGetLastWriteUtc(string path)
    {
        try
        {
            var lastWrite = File.GetLastWriteTimeUtc(path);
            return lastWrite != DateTime.MinValue ? lastWrite : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The course folder GSPro is using, or null when none can be found.</summary>
    public static string? GetCourseFolderPath()
    {
        var (logged, setting) = CourseFolderEvidence();
        return ChooseCourseFolder(logged, setting, GetInstallDirectory(),
            AppDomain.CurrentDomain.BaseDirectory, Directory.Exists);
    }

    /// <summary>
    /// The course-folder search order, split from <see cref="GetCourseFolderPath"/> so it
    /// is testable without a live GSPro log. The folder GSPro's log records wins over the
    /// settings file's folder, which wins over (install)\Courses, then the well-known
    /// D:\Crs and C:\Crs, then a Courses folder three levels above
    /// <paramref name="baseDirectory"/>, then the default install's Courses folder.
    /// Only existing folders are returned; null when none exists.
    /// </summary>
    public static string? ChooseCourseFolder(string? logged, string? setting,
        string installDirectory, string baseDirectory, Func<string, bool> exists)
    {
        if (!string.IsNullOrWhiteSpace(logged) && exists(logged))
            return logged;
        if (!string.IsNullOrWhiteSpace(setting) && exists(setting))
            return setting;

        var localCourses = System.IO.Path.Combine(installDirectory, "Courses");
        if (exists(localCourses)) return localCourses;

        if (exists("D:\\Crs")) return "D:\\Crs";
        if (exists("C:\\Crs")) return "C:\\Crs";

        var siblingCourses = Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Courses"));
        if (exists(siblingCourses)) return siblingCourses;

        var defaultCourses = Path.Combine(DefaultInstallDirectory, "Courses");
        return exists(defaultCourses) ? defaultCourses : null;
    }

    /// <summary>
    /// The course folder as GSPro's own log records it ("Course Folder &lt;path&gt;") and
    /// as the settings file states it. Cached for one minute.
    /// </summary>
    private static (string? Logged, string? Setting) CourseFolderEvidence()
    {
        lock (CourseFolderLock)
        {
            if (DateTime.UtcNow - _courseFolderEvidence.Read < TimeSpan.FromMinutes(1))
                return (_courseFolderEvidence.Logged, _courseFolderEvidence.Setting);

            string? setting = null;
            try
            {
                var settingsPath = GetSettingsPath();
                if (File.Exists(settingsPath))
                    setting = new GspTools.Core.Serialization.SettingsSerializer()
                        .Load(settingsPath).Game_s?.CourseFolder;
            }
            catch { }

            string? logged = null;
            try
            {
                var logPath = GetSceneLogPath();
                if (logPath != null && File.Exists(logPath))
                {
                    using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    using var reader = new StreamReader(stream);
                    var lines = new List<string>();
                    while (reader.ReadLine() is { } line)
                        if (line.StartsWith(CourseFolderLogPrefix, StringComparison.Ordinal))
                            lines.Add(line);
                    logged = ParseCourseFolderLines(lines);
                }
            }
            catch { }

            _courseFolderEvidence = (DateTime.UtcNow, logged, setting);
            return (logged, setting);
        }
    }

    /// <summary>
    /// The folder named by the last line starting with <see cref="CourseFolderLogPrefix"/>,
    /// trimmed; null when there is none or it is empty. Exposed for tests.
    /// </summary>
    public static string? ParseCourseFolderLines(IEnumerable<string> lines)
    {
        string? logged = null;
        foreach (var line in lines)
            if (line.StartsWith(CourseFolderLogPrefix, StringComparison.Ordinal))
                logged = line[CourseFolderLogPrefix.Length..].Trim();
        return !string.IsNullOrEmpty(logged) ? logged : null;
    }

    /// <summary>True once GSPro has written a settings file — i.e. it has run at least once and can start.</summary>
    public static bool SettingsFileExists() => File.Exists(GetSettingsPath());

    public static string GetInstallDirectory()
    {
        string? activeFolder = null;
        try { activeFolder = new GspLauncherSettingsService(null, null, null).Read(null)?.ActiveFolder; }
        catch { } // never let a settings-file read failure break a process that only needed the path
        return GetInstallDirectory(CoreDirectory, activeFolder);
    }

    public static string GetInstallDirectory(string coreDirectory, string? activeFolder)
        => Path.Combine(coreDirectory, GspLauncherSettingsService.ResolveStartFolder(coreDirectory, activeFolder));

    /// <summary>GSPro.exe under <see cref="GetInstallDirectory()"/>.</summary>
    public static string GetExecutablePath() => Path.Combine(GetInstallDirectory(), "GSPro.exe");

    /// <summary>The launcher executable in the fixed distribution folder <see cref="LauncherDirectory"/>.</summary>
    public static string GetLauncherPath() => Path.Combine(LauncherDirectory, "GSPLauncher.exe");

    // Distribution / launcher state files live in the fixed distribution folder,
    // never relative to the start folder.
    public static string GetAppVersionFilePath() => Path.Combine(LauncherDirectory, "GSProV1.dat");
    public static string GetConnectVersionFilePath() => Path.Combine(LauncherDirectory, "GSProV1Connect.dat");
    public static string GetCoreVersionFilePath() => Path.Combine(LauncherDirectory, "GSProV1core.dat");

    /// <summary>GSPro Connect's executable, beside the default install folder.</summary>
    public static string GetConnectPath()
        => Path.GetFullPath(Path.Combine(DefaultInstallDirectory, "..", "GSPC", "GSPconnect.exe"));
}
