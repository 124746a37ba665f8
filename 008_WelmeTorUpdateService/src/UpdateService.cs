using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using SelraVik.Host;

namespace WelmeTor.UpdateService;

/// <summary>
/// Locks down a directory the service relies on being tamper-proof. Only SYSTEM and
/// Administrators may write there, because anyone who could write there could replace
/// a file between the hash check and the installer run. SYSTEM and Administrators get
/// full control, with Administrators as the owner. Everyone else is stripped: only
/// explicit rules apply and inheritance is broken. If the directory can't be locked
/// down, the caller aborts the install.
/// </summary>
internal static class SecuredDirectory
{
    public static void Ensure(string path)
    {
        try
        {
            SecurityIdentifier system = new(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

            var security = new DirectorySecurity();
            security.SetOwner(admins);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(
                system, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                admins, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

            DirectoryInfo dir = new(path);
            if (dir.Exists) dir.SetAccessControl(security);
            else dir.Create(security);
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"could not secure {path} ({ex.Message}) - aborting to avoid installing from an unprotected directory");
            throw new IOException($"directory could not be secured: {ex.Message}", ex);
        }
    }
}

internal static class ServiceLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "WelmeTor", "update-service.log");

    private const long MaxBytes = 1_000_000;

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                FileInfo info = new(LogPath);
                if (info.Exists && info.Length > MaxBytes)
                {
                    string old = LogPath + ".old";
                    File.Delete(old);
                    File.Move(LogPath, old);
                }
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the service */ }
    }
}

/// <summary>
/// The gate PIN records kept in HKLM\SOFTWARE\WelmeTor.
/// There are two slots, staff and admin. Each slot has its own set of values: a hash,
/// a salt and the time of the last change.
/// </summary>
internal static class StaffPinStore
{
    private const string KeyPath = @"SOFTWARE\WelmeTor";

    public enum Slot { Staff, Admin }

    private static (string Hash, string Salt, string Updated) ValueNames(Slot slot) => $"{slot}PinHash"is var h
        ? (h, $"{slot}PinSalt", $"{slot}PinUpdatedAt")
        : default;

    private static string Label(Slot slot) => slot switch { Slot.Staff => "staff PIN", _ => "admin PIN" };

    public static string Set(string[] args, Slot slot)
    {
        var (hashName, saltName, updatedName) = ValueNames(slot);
        string label = Label(slot);
        // args: [0] verb, [1] base64 hash, [2] base64 salt, [3] UTC timestamp
        if (args.Length != 4) return $"ERROR SET{slot.ToString().ToUpperInvariant()}PIN expects hash, salt, updated_at";
        byte[] hash, salt;
        try
        {
            hash = Convert.FromBase64String(args[1]);
            salt = Convert.FromBase64String(args[2]);
        }
        catch (FormatException) { return "ERROR invalid base64"; }
        if (hash.Length != 32 || salt.Length != 16) return "ERROR unexpected hash/salt length";
        if (!DateTimeOffset.TryParse(args[3], null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset stamp))
            return "ERROR invalid updated_at";

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.CreateSubKey(KeyPath, true)!;
            key.SetValue(hashName, Convert.ToBase64String(hash), RegistryValueKind.String);
            key.SetValue(saltName, Convert.ToBase64String(salt), RegistryValueKind.String);
            key.SetValue(updatedName, stamp.UtcDateTime.ToString("O"), RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            ServiceLog.Write(label + " write failed - " + ex.Message);
            return "ERROR registry write failed";
        }
        ServiceLog.Write($"{label} cache written (rotated {stamp.UtcDateTime:yyyy-MM-dd HH:mm}Z)");
        return "OK";
    }

    /// <summary>Removes the slot's values from the registry.</summary>
    public static string Clear(Slot slot)
    {
        var (hashName, saltName, updatedName) = ValueNames(slot);
        string label = Label(slot);
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(KeyPath, true);
            if (key is not null)
            {
                key.DeleteValue(hashName, false);
                key.DeleteValue(saltName, false);
                key.DeleteValue(updatedName, false);
            }
        }
        catch (Exception ex)
        {
            ServiceLog.Write(label + " clear failed - " + ex.Message);
            return "ERROR registry write failed";
        }
        ServiceLog.Write(label + " cache cleared");
        return "OK";
    }
}

/// <summary>
/// The service's three jallelia autostart verbs: <c>status</c>, <c>remove</c> and <c>restore</c>.
/// One <see cref="JalleliaAutostartMachine"/> is created per call.
/// </summary>
internal static class JalleliaAutostartVerbs
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string Status() => Run("status", m => m.Status());
    public static string Remove() => Run("remove", m => m.Remove());

    public static string Restore() => Run("restore", m =>
    {
        JalleliaAutostartReport? r = m.Restore(out string? error);
        return r ?? throw new InvalidOperationException(error ?? "restore failed");
    });

    private static string Run(string verb, Func<JalleliaAutostartMachine, JalleliaAutostartReport> action)
    {
        try
        {
            var machine = new JalleliaAutostartMachine(msg => ServiceLog.Write("jallelia autostart: " + msg));
            JalleliaAutostartReport report = action(machine);
            if (!string.Equals(verb, "status", StringComparison.Ordinal))
                ServiceLog.Write($"jallelia autostart {verb}: task={report.Task} run={report.RunEntries} startup={report.StartupShortcuts}");
            return "OK " + System.Text.Json.JsonSerializer.Serialize(new
            {
                task = report.Task switch
                {
                    JalleliaAutostartTaskKind.WelmeTor => "welmetor",
                    JalleliaAutostartTaskKind.Elevated => "elevated",
                    JalleliaAutostartTaskKind.Other => "other",
                    _ => "absent",
                },
                task_user = report.TaskUser,
                run_entries = report.RunEntries,
                startup_shortcuts = report.StartupShortcuts,
            }, Json);
        }
        catch (Exception ex)
        {
            ServiceLog.Write("jallelia autostart " + verb + " failed - " + ex.Message);
            return "ERROR " + ex.Message.ReplaceLineEndings(" ");
        }
    }
}

/// <summary>
/// Serialized worker state machine:
/// IDLE &lt;-&gt; DOWNLOADING -&gt; READY -&gt; INSTALLING -&gt; IDLE/FAILED.
/// A failed download goes back to DOWNLOADING when it is retried. An install request
/// made while a download is running becomes "install as soon as it's ready". An
/// install request in any other state first starts the download.
/// After a successful install, the restarted service relaunches the app from the
/// marker file written before the installer ran.
/// </summary>
internal sealed class UpdateEngine
{
    private enum EngineState { Idle, Downloading, Ready, Installing, Failed }

    private const string DownloadUrl = "https://downloads.vendor.example/downloads/WelmeTor-Setup.exe";
    private const string HashUrl = "https://downloads.vendor.example/downloads/WelmeTor-Setup.exe.sha256";

    // Everything this service acts on (the downloaded installer and the relaunch
    // marker) lives in a directory that only SYSTEM and Administrators can write.
    // Its ACL is (re)applied before every download and every install.
    private static readonly string UpdatesDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "WelmeTor", "Updates");
    private static readonly string SetupPath = Path.Combine(UpdatesDir, "WelmeTor-Setup.exe");
    private static readonly string LegacyMsiPath = Path.Combine(UpdatesDir, "WelmeTor-update.msi");
    private static readonly string RelaunchMarkerPath = Path.Combine(UpdatesDir, "relaunch-after-install.flag");

    private readonly object _gate = new();
    private EngineState _state = EngineState.Idle;
    private string _failMessage = "";
    private bool _installAfterDownload;

    public string GetStatus()
    {
        lock (_gate) return GetStatusLocked();
    }

    public bool IsInstalling
    {
        get { lock (_gate) return _state == EngineState.Installing; }
    }

    private string GetStatusLocked() => _state switch
    {
        EngineState.Idle => "IDLE",
        EngineState.Downloading => "DOWNLOADING",
        EngineState.Ready => "READY",
        EngineState.Installing => "INSTALLING",
        _ => "FAILED " + _failMessage,
    };

    /// <summary>CHECK / RETRY: does nothing while a download or an install is already
    /// running. Otherwise it starts a new download.</summary>
    public string RequestDownload()
    {
        lock (_gate)
        {
            if (_state is EngineState.Downloading or EngineState.Installing)
                return GetStatusLocked();
            _state = EngineState.Downloading;
            _installAfterDownload = false;
            _ = Task.Run(DownloadAsync);
            return GetStatusLocked();
        }
    }

    /// <summary>INSTALL: installs a setup that is already downloaded. Otherwise it starts
    /// or joins the download, and the install follows once the setup is ready.</summary>
    public string RequestInstall()
    {
        lock (_gate)
        {
            switch (_state)
            {
                case EngineState.Installing:
                    return GetStatusLocked();
                case EngineState.Downloading:
                    _installAfterDownload = true;
                    return GetStatusLocked();
                case EngineState.Ready when File.Exists(SetupPath):
                    return StartInstallLocked();
                default:
                    _state = EngineState.Downloading;
                    _installAfterDownload = true;
                    _ = Task.Run(DownloadAsync);
                    return GetStatusLocked();
            }
        }
    }

    private async Task DownloadAsync()
    {
        string temp = SetupPath + ".tmp";
        try
        {
            EnsureSecuredDirectory();
            TryDelete(LegacyMsiPath);
            ServiceLog.Write($"downloading {DownloadUrl}");
            using HttpClient client = new() { Timeout = TimeSpan.FromMinutes(10) };
            using (HttpResponseMessage response = await client.GetAsync(
                DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? expected = response.Content.Headers.ContentLength;
                await using (Stream source = await response.Content.ReadAsStreamAsync())
                await using (FileStream dest = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    await source.CopyToAsync(dest);
                long actual = new FileInfo(temp).Length;
                if (expected is { } expectedLength && actual != expectedLength)
                    throw new IOException($"truncated download ({actual} of {expectedLength} bytes)");
            }
            if (!await IsWindowsExecutableAsync(temp))
                throw new InvalidOperationException(
                    "downloaded file is not a Windows executable (a web page in place of the installer?)");
            await VerifyHashAsync(client, temp);
            File.Move(temp, SetupPath, overwrite: true);
            ServiceLog.Write($"download complete ({new FileInfo(SetupPath).Length} bytes)");
            lock (_gate)
            {
                _state = EngineState.Ready;
                if (_installAfterDownload)
                {
                    _installAfterDownload = false;
                    StartInstallLocked();
                }
            }
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"download failed - {ex.GetType().Name}: {ex.Message}");
            TryDelete(temp);
            lock (_gate)
            {
                _state = EngineState.Failed;
                _failMessage = $"{ex.GetType().Name}: {ex.Message}";
                _installAfterDownload = false;
            }
        }
    }

    private static async Task<bool> IsWindowsExecutableAsync(string filePath)
    {
        byte[] header = new byte[2];
        await using FileStream stream = File.OpenRead(filePath);
        int read = await stream.ReadAtLeastAsync(header, 2, throwOnEndOfStream: false);
        return read == 2 && header[0] == (byte)'M' && header[1] == (byte)'Z';
    }

    /// <summary>Best-effort: the check is skipped when the hash file is missing or
    /// garbled, or when the server can't be reached.
    /// A readable hash file that says something different is a hard fail.</summary>
    private static async Task VerifyHashAsync(HttpClient client, string filePath)
    {
        string expected;
        try
        {
            using HttpResponseMessage response = await client.GetAsync(HashUrl);
            if (!response.IsSuccessStatusCode)
            {
                ServiceLog.Write($"hash file unavailable (HTTP {(int)response.StatusCode}) - skipping integrity check");
                return;
            }
            string text = await response.Content.ReadAsStringAsync();
            expected = text.Trim().Split(' ')[0].ToLowerInvariant();
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"hash fetch failed ({ex.Message}) - skipping integrity check");
            return;
        }

        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
        {
            ServiceLog.Write("hash file content is not a SHA-256 hex digest - skipping integrity check");
            return;
        }

        await using FileStream stream = File.OpenRead(filePath);
        string actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream)).ToLowerInvariant();
        if (actual != expected)
            throw new InvalidOperationException($"SHA-256 mismatch (expected {expected}, got {actual})");
        ServiceLog.Write("SHA-256 verified");
    }

    private string StartInstallLocked()
    {
        try
        {
            EnsureSecuredDirectory();
            // Written before the installer runs. It tells the relaunched service that
            // this service started the update. The timestamp lets the service ignore a
            // stale marker.
            File.WriteAllText(RelaunchMarkerPath, DateTime.UtcNow.ToString("o"));
            ProcessStartInfo psi = new()
            {
                FileName = SetupPath,
                // LaunchApp=0: the installer must not start the app itself. The update
                // service decides whether WelmeTor starts after an update.
                Arguments = "/quiet /norestart LaunchApp=0",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process process = Process.Start(psi)
                ?? throw new InvalidOperationException("installer failed to start");
            ServiceLog.Write($"installer started (pid {process.Id}); on success it stops this service and the new one relaunches the app");
            _state = EngineState.Installing;
            _ = Task.Run(() => WatchInstall(process));
            return GetStatusLocked();
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"install launch failed - {ex.GetType().Name}: {ex.Message}");
            TryDelete(RelaunchMarkerPath);
            _state = EngineState.Failed;
            _failMessage = $"{ex.GetType().Name}: {ex.Message}";
            return GetStatusLocked();
        }
    }

    private void WatchInstall(Process process)
    {
        try
        {
            using (process)
            {
                process.WaitForExit();
                ServiceLog.Write($"installer exited with code {process.ExitCode}");
                if (process.ExitCode is 0 or 1641 or 3010)
                {
                    // If the service is still running after a successful install, drop
                    // to IDLE rather than sitting in INSTALLING forever.
                    lock (_gate) _state = EngineState.Idle;
                    return;
                }
                TryDelete(RelaunchMarkerPath);
                lock (_gate)
                {
                    _state = EngineState.Failed;
                    _failMessage = $"installer exit code {process.ExitCode}";
                }
            }
        }
        catch
        {
            // WaitForExit can't realistically fail here; nothing else to do.
        }
    }

    /// <summary>Runs at service startup. If the marker from an install is present,
    /// removes it together with the downloaded setup files. If the marker is recent,
    /// it also launches WelmeTor.exe in the active user session, if there is one.
    /// A stale marker or no user session means no launch.</summary>
    public void HandlePendingRelaunch()
    {
        try
        {
            if (!File.Exists(RelaunchMarkerPath)) return;
            TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(RelaunchMarkerPath);
            TryDelete(RelaunchMarkerPath);
            TryDelete(SetupPath);
            TryDelete(LegacyMsiPath);
            if (age > TimeSpan.FromMinutes(30))
            {
                ServiceLog.Write($"relaunch marker is stale ({age.TotalMinutes:F0} min) - not relaunching");
                return;
            }

            string exe = Path.Combine(AppContext.BaseDirectory, "WelmeTor.exe");
            if (!File.Exists(exe))
            {
                ServiceLog.Write("WelmeTor.exe not found next to the service - not relaunching");
                return;
            }
            bool launched = UserSessionLauncher.LaunchInActiveSession(exe);
            ServiceLog.Write(launched
                ? "relaunched WelmeTor in the active user session"
                : "no active user session (or launch failed) - the Startup shortcut will start WelmeTor at next logon");
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"relaunch check failed - {ex.Message}");
        }
    }

    private static void EnsureSecuredDirectory() => SecuredDirectory.Ensure(UpdatesDir);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort */ }
    }
}
