using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Display;
using WelmeTor.Services.Video;
using WelmeTor.Windows;

namespace WelmeTor;

public partial class App : Application
{
    public RoundGuestRegistry RoundGuests { get; } = new();

    private static readonly string LogPath = Path.Combine(AppConfigurationService.SettingsDir, "app.log");

    private static readonly string CleanExitFlagPath =
        Path.Combine(AppConfigurationService.SettingsDir, "clean-exit.flag");

    private static readonly object LogLock = new();
    private const long MaxLogSize = 512 * 1024; // 512KB

    private Mutex? _singleInstanceMutex;
    private const string RestartedFlag = "--restarted";

    private string[] _startupArgs = Array.Empty<string>();
    private static readonly TimeSpan RestartMutexWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The reason this launch is a relaunch, or null for a normal launch. Parsed once
    /// at startup. A bare --restarted counts as a crash relaunch.
    /// </summary>
    public string? RestartReason { get; private set; }

    private string? _relaunchReasonOnExit;

    /// <summary>
    /// Parses the relaunch marker passed to a recovery instance: "--restarted" alone is
    /// a crash recovery, "--restarted=&lt;reason&gt;" names the reason. Null when the
    /// marker is absent.
    /// </summary>
    private static string? ParseRestartReason(string[] args)
    {
        if (args.Length != 1) return null;
        if (args[0] == RestartedFlag) return "crash";
        if (args[0].StartsWith($"{RestartedFlag}=", StringComparison.Ordinal))
        {
            var reason = args[0][(RestartedFlag.Length + 1)..];
            return reason.Length > 0 ? reason : "crash";
        }
        return null;
    }

    /// <summary>
    /// Asks the exit sequence to launch a fresh instance as its very last step,
    /// carrying the reason.
    /// </summary>
    public void RequestRelaunchOnExit(string reason) => _relaunchReasonOnExit = reason;

    /// <summary>Returns the value following the named option, or null when absent.</summary>
    private static string? TryGetOption(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    private const int SM_DIGITIZER = 94;
    private const int SM_MAXIMUMTOUCHES = 95;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);
    private const int MaxRestartsPerWindow = 3;
    private static readonly string RestartHistoryPath =
        Path.Combine(AppConfigurationService.SettingsDir, "restart-history.json");
    private static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(5);
    public SubscriptionService? SubscriptionService { get; set; }
    public CourseRenderCoordinator? CourseRenderer { get; private set; }
    public WelmeTor.Models.AppConfiguration? CurrentSettings { get; set; }
    public DisplayChangeMonitor? DisplayMonitor { get; private set; }

    /// <summary>
    /// Clear the last-known cloud settings + subscription (call on unpair so the
    /// next render doesn't ship stale cloud config).
    /// </summary>
    public void ClearCloudState()
    {
        CurrentSettings = null;
        if (SubscriptionService != null)
            SubscriptionService.LastSettingsHash = null;
    }

    public bool IsSubscriptionLicensed => SubscriptionService?.IsSubscriptionLicensed ?? false;

    /// <summary>True if this instance was automatically restarted after a crash.</summary>
    public bool WasAutoRestarted { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _startupArgs = e.Args;

        RestartReason = ParseRestartReason(e.Args);
        var isRestarted = RestartReason != null;
        WasAutoRestarted = RestartReason == "crash";

        // Single-instance guard — only a normal launch or a relaunch is exclusive; the
        // command-line utilities run to completion and shut down without it.
        if ((e.Args.Length == 0 || isRestarted) && !AcquireSingleInstanceMutex(isRestarted))
        {
            Shutdown();
            return;
        }

        // Catch unhandled UI-thread exceptions
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Catch unhandled non-UI exceptions
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        // Catch unobserved task exceptions
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Catch WinForms thread exceptions
        System.Windows.Forms.Application.ThreadException += OnWinFormsThreadException;

        // Wire up Selravik logging
        SelraVik.Core.JalleliaLog.Info = Log;
        SelraVik.Core.JalleliaLog.Error = LogError;

        // Configure the bundled ffmpeg binary location
        {
            var ffmpegDir = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            if (Directory.Exists(ffmpegDir))
            {
                FFMpegCore.GlobalFFOptions.Configure(options =>
                {
                    options.BinaryFolder = ffmpegDir;
                });
            }
        }

        // Handle --remove-pin: remove pin and exit
        if (e.Args.Length == 1 && e.Args[0] == "--remove-pin")
        {
            PinService.RemovePin();
            Shutdown();
            return;
        }

        // Handle --delete-credentials: clear encrypted subscription token
        if (e.Args.Length == 1 && e.Args[0] == "--delete-credentials")
        {
            try { CredentialVaultService.DeleteSubscriptionToken(); } catch { }
            Shutdown();
            return;
        }

        // Handle --delete-settings: clear all settings for fresh start
        if (e.Args.Length == 1 && e.Args[0] == "--delete-settings")
        {
            try
            {
                var settingsDir = AppConfigurationService.SettingsDir;
                if (Directory.Exists(settingsDir))
                    Directory.Delete(settingsDir, recursive: true);
            }
            catch { }
            Shutdown();
            return;
        }

        // Handle --quit: close all running instances and exit
        if (e.Args.Length == 1 && e.Args[0] == "--quit")
        {
            // An installer about to reinstall the app is a planned, expected
            // termination — not a crash — so leave a note the shutdown record
            // can read.
            CrashReporter.MarkTerminatedByInstaller();
            CloseRunningInstances();
            WindowsDesktopService.RestoreAfterQuit(onBayMonitor: null);
            Shutdown();
            return;
        }

        // Handle --activate "<key>" / --remove-serial: the elevated serial-licence steps
        // LicenseService and the About tab start; the exit code tells them the outcome.
        if (e.Args.Length == 2 && e.Args[0] == "--activate")
        {
            Shutdown(LicenseService.Activate(e.Args[1]) ? 0 : 1);
            return;
        }
        if (e.Args.Length == 1 && e.Args[0] == "--remove-serial")
        {
            LicenseService.RemoveSerial();
            Shutdown();
            return;
        }

        // Handle --cleanup-dialog: show the cleanup dialog and exit
        if (e.Args.Length == 1 && e.Args[0] == "--cleanup-dialog")
        {
            ShowCleanupDialog();
            Shutdown();
            return;
        }

        // Log build identity for production diagnostics
        LogBuildIdentity();
        LogTouchCapabilities();

        // Initialize subscription service and check status
        var subscriptionService = new SubscriptionService();
        if (subscriptionService.HasStoredToken())
        {
            subscriptionService.LoadStoredToken();
            var subStatus = await subscriptionService.CheckStatusAsync();
            subscriptionService.IsLicensed = subStatus.Licensed;
            if (!subStatus.Licensed)
                Log("Startup", $"Not licensed: {subStatus.Error ?? "no bay assigned"}");
        }
        SubscriptionService = subscriptionService;

        // Load the user's log-verbosity selection from settings.
        LogFilter.LoadPersisted();

        // Configure the outbox now that the subscription service exists.
        BayEventOutbox.Configure(subscriptionService);

        // The outbox's disk file is loaded after LogFilter and after Configure.
        BayEventOutbox.LoadPersisted();

        // Feed the crash reporter for app-run launches: record this startup and the
        // restart reason (--restarted is a relaunch; no flag is a user launch).
        if (IsAppRunMode(e.Args))
        {
             CrashReporter.OnAppStartup(RestartReason, subscriptionService);
        }

        CourseRenderer = new CourseRenderCoordinator(subscriptionService);
        CourseRenderCoordinator.SweepCacheDirAtStartup();

        // Handle --upload-renders "<dir>": render the missing courses and upload the
        // batch, then exit without opening the main window.
        var uploadDir = TryGetOption(e.Args, "--upload-renders");
        if (uploadDir != null)
        {
            CourseRenderBatchUploader.TryAttachConsole();
            if (!subscriptionService.HasStoredToken())
            {
                Log("CourseRender", "--upload-renders needs an enrolled computer — enrol this desktop first");
                Shutdown();
                return;
            }

            var rendersUploader = new CourseRenderBatchUploader(CourseRenderer);
            await rendersUploader.RunAsync(uploadDir,
                TryGetOption(e.Args, "--source") ?? "x-golf",
                TryGetOption(e.Args, "--courses"));
            Shutdown();
            return;
        }

        // Display-change detection, owned by the App so exit disposal has exactly
        // one owner. Built before the main window.
        DisplayMonitor = new DisplayChangeMonitor();

        StandDownService.Load();

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;

        // Force WPF to create the main window's HWND now, before it is shown.
        new WindowInteropHelper(mainWindow).EnsureHandle();

        // Clean up crash flag on normal startup
        if (!isRestarted)
        {
            try
            {
                if (File.Exists(CleanExitFlagPath))
                    File.Delete(CleanExitFlagPath);
            }
            catch { }
        }

        // Launch watchdog process (cleans up orphan processes if this one crashes)
        LaunchWatchdog();
    }

    private static void LaunchWatchdog()
    {
        try
        {
            var watchdogPath = Path.Combine(AppContext.BaseDirectory, "WelmeTor.Watchdog.exe");
            if (!File.Exists(watchdogPath))
            {
                Log("Watchdog", $"binary not found at '{watchdogPath}' — skipping");
                return;
            }

            var processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath))
            {
                Log("Watchdog", "Environment.ProcessPath empty — skipping");
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = watchdogPath,
                Arguments = $"{Environment.ProcessId} \"{processPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception ex)
        {
            Log("Watchdog", $"launch failed: {ex.Message}");
        }
    }

    private static void WriteCleanExitFlag()
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(CleanExitFlagPath, string.Empty);
        }
        catch
        {
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash(e.Exception, "DispatcherUnhandledException");
        e.Handled = true;

        MessageBox.Show(
            $"An unexpected error occurred. Details have been logged to:\n{LogPath}",
            "WelmeTor Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    // Set once the exit sequence has finished; an exception after that is not
    // treated as a crash.
    private volatile bool _exitComplete;
    private bool _exitFinished;

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (_exitComplete)
        {
            var what = e.ExceptionObject is Exception post
                ? $"{post.GetType().Name}: {post.Message}"
                : "a non-exception object";
            LogAlways("Exit", $"exception after the exit completed, not a crash, no restart ({what}) - ending the process directly");
            try { Process.GetCurrentProcess().Kill(); } catch { }
            return;
        }

        // Log the crash, record it for the crash reporter, then try to relaunch.
        if (e.ExceptionObject is Exception ex)
        {
            LogCrash(ex, "AppDomainUnhandledException");
            CrashReporter.RecordManagedCrash(ex, "AppDomainUnhandledException");
        }

        TryAutoRestart(_startupArgs);
    }

    private void OnWinFormsThreadException(object? sender, System.Threading.ThreadExceptionEventArgs e)
    {
        LogCrash(e.Exception, "WinFormsThreadException");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogCrash(e.Exception, "UnobservedTaskException");
        e.SetObserved();
    }

    private static void LogCrash(Exception ex, string source)
    {
        Log(source, ex.ToString());
    }

    /// <summary>Verbose log line — filtered by the user's log-verbosity selection.</summary>
    public static void Log(string source, string message)
    {
        if (!LogFilter.IsEnabled(source)) return;
        WriteLog(source, message);
    }

    /// <summary>Error/crash log line — always written, no filtering.</summary>
    public static void LogError(string source, string message) => WriteLog(source, message);

    /// <summary>
    /// Lifecycle log line — always written, regardless of the verbosity selection.
    /// </summary>
    public static void LogAlways(string source, string message) => WriteLog(source, message);

    /// <summary>
    /// Identifies the build in the log, once per launch, so a report can be matched
    /// to the build that wrote it.
    /// </summary>
    private static void LogBuildIdentity()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        var mode = "release";
        string stamp;
        try
        {
            var stampPath = Path.Combine(AppContext.BaseDirectory, "build-info.txt");
            stamp = File.Exists(stampPath)
                ? string.Join(' ', File.ReadAllLines(stampPath).Select(l => l.Trim()).Where(l => l.Length > 0))
                : "build-info.txt absent (dev build)";
        }
        catch (Exception ex)
        {
            stamp = $"build-info.txt unreadable: {ex.Message}";
        }

        LogAlways("Startup", $"WelmeTor {version} ({mode}) — {stamp}");

        // The restart cause, once per relaunch: "command" is a remote restart command,
        // anything else is a relaunch after a previous instance's exit.
        if (Current is App app && app.RestartReason is { } reason)
            LogAlways("Startup", reason == "command"
                ? "relaunched by remote restart command"
                : $"relaunched after a previous instance's exit (reason: {reason})");
    }

    /// <summary>
    /// What input this PC offers, logged once per launch: the OS digitizer flags say
    /// what Windows exposes, and WPF's tablet collection confirms it from the app's side.
    /// </summary>
    private static void LogTouchCapabilities()
    {
        try
        {
            var flags = GetSystemMetrics(SM_DIGITIZER);
            var touches = GetSystemMetrics(SM_MAXIMUMTOUCHES);

            string wpfDevices;
            try
            {
                var tablet = Tablet.TabletDevices;
                wpfDevices = tablet.Count == 0
                    ? "none"
                    : string.Join(", ", tablet.Cast<TabletDevice>().Select(t => t.Type.ToString()));
            }
            catch (Exception ex)
            {
                wpfDevices = $"unavailable ({ex.Message})";
            }

            LogAlways("Startup",
                $"Touch: OS digitizer flags 0x{flags:X} (0 = touchscreen absent or presenting as a mouse), " +
                $"max touches {touches}, WPF tablet devices: {wpfDevices}");
        }
        catch
        {
            // Diagnostics only — never block startup on this.
        }
    }

    private static void WriteLog(string source, string message)
    {
        lock (LogLock)
        {
            try
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);

                // Rotate if too large
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogSize)
                {
                    var lines = File.ReadAllLines(LogPath);
                    var keepFrom = lines.Length / 2;
                    try { File.WriteAllLines(LogPath + ".1", lines[..keepFrom]); }
                    catch { }
                    File.WriteAllLines(LogPath, lines[keepFrom..]);
                }

                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {message}\n";
                File.AppendAllText(LogPath, entry);
            }
            catch
            {
                // Logging itself failed — nothing we can do
            }
        }
    }

    private static void CloseRunningInstances()
    {
        var currentPid = Environment.ProcessId;

        // Kill watchdog processes first so they can't restart us
        foreach (var wd in Process.GetProcessesByName("WelmeTor.Watchdog"))
        {
            try
            {
                wd.Kill();
                wd.WaitForExit(2000);
            }
            catch { }
        }

        foreach (var process in Process.GetProcessesByName("WelmeTor"))
        {
            if (process.Id == currentPid) continue;
            try
            {
                process.Kill();
                // Give the OS time to release the binary before the installer writes it.
                process.WaitForExit(5000);
            }
            catch { }
        }

        // Kill any ffmpeg helper processes left behind by the closed instances.
        FfmpegOrphanCleanup.KillOrphans();
    }

    private bool AcquireSingleInstanceMutex(bool isRestarted)
    {
        // Released by FinishExit at the end of the exit sequence.
        var mutex = new Mutex(true, "WelmeTor_SingleInstance", out bool createdNew);
        if (createdNew)
        {
            _singleInstanceMutex = mutex;
            return true;
        }

        if (!isRestarted)
        {
            mutex.Dispose();
            return false;
        }

        // A relaunched instance usually starts while the previous one is still exiting,
        // so wait for it to release the mutex rather than quitting — a genuinely hung
        // instance exhausts the wait and this one exits at the end of it.
        var waited = Stopwatch.StartNew();
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(RestartMutexWait);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (!acquired)
        {
            mutex.Dispose();
            LogError("AutoRestart",
                $"previous instance still holds the single-instance mutex after {waited.Elapsed.TotalSeconds:0.0}s — this relaunch exits");
            return false;
        }

        _singleInstanceMutex = mutex;
        LogAlways("AutoRestart",
            $"previous instance released the single-instance mutex after {waited.Elapsed.TotalSeconds:0.0}s");
        return true;
    }

    private static void TryAutoRestart(string[] currentArgs)
    {
        try
        {
            if (!IsAppRunMode(currentArgs))
                return;

            var history = LoadRestartHistory();
            var cutoff = DateTime.UtcNow - RestartWindow;
            history.RemoveAll(t => t < cutoff);

            if (history.Count >= MaxRestartsPerWindow)
            {
                Log("AutoRestart", $"giving up — {history.Count} restarts within {RestartWindow.TotalMinutes:0} min");
                return;
            }

            history.Add(DateTime.UtcNow);
            SaveRestartHistory(history);

            if (SpawnRestartedInstance("crash"))
                Log("AutoRestart", $"spawned recovery instance (restart #{history.Count} in window)");
        }
        catch (Exception ex)
        {
            Log("AutoRestart", $"failed: {ex.Message}");
        }
    }

    private static bool SpawnRestartedInstance(string reason)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            Log("AutoRestart", "Environment.ProcessPath was empty — cannot relaunch");
            return false;
        }

        // Leave the clean-exit flag for the next instance before relaunching.
        WriteCleanExitFlag();

        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            // Bare flag = crash recovery relaunch; any other reason is appended.
            Arguments = reason == "crash" ? RestartedFlag : $"{RestartedFlag}={reason}",
            UseShellExecute = true
        });
        return true;
    }

    private static List<DateTime> LoadRestartHistory()
    {
        try
        {
            if (!File.Exists(RestartHistoryPath))
                return new List<DateTime>();

            var json = File.ReadAllText(RestartHistoryPath);
            return System.Text.Json.JsonSerializer.Deserialize<List<DateTime>>(json) ?? new List<DateTime>();
        }
        catch
        {
            return new List<DateTime>();
        }
    }

    private static void SaveRestartHistory(List<DateTime> history)
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            var json = System.Text.Json.JsonSerializer.Serialize(history);
            File.WriteAllText(RestartHistoryPath, json);
        }
        catch
        {
            // Non-critical — local file cache
        }
    }

    private static bool IsAppRunMode(string[] args)
    {
        // The relaunch forms — bare --restarted and the labelled ones — are ordinary
        // app-run launches for lifecycle purposes.
        return args.Length == 0 || ParseRestartReason(args) != null;
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (e.Cancel || !IsAppRunMode(_startupArgs)) return;

        LogAlways("Exit",
            $"Windows is ending the session ({e.ReasonSessionEnding}) — " +
            "clean exit recorded now; the process may be ended before the shutdown runs");
        WriteCleanExitFlag();
        CrashReporter.RecordSessionEnding(
            e.ReasonSessionEnding == ReasonSessionEnding.Logoff ? "logoff" : "shutdown");

        // Let the main window know the session is ending.
        try { (MainWindow as WelmeTor.Windows.MainWindow)?.NoteSessionEnding(); }
        catch (Exception ex) { Log("Exit", $"session-ending notice to the window failed: {ex.Message}"); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FinishExit();
        base.OnExit(e);
    }

    /// <summary>
    /// Finishes the exit when Application.Shutdown has thrown: runs the exit cleanup,
    /// then ends the process directly.
    /// </summary>
    internal void ExitWithoutDispatcher(Exception cause)
    {
        LogAlways("Exit", $"Application.Shutdown threw {cause.GetType().Name} - finishing the exit without it");
        FinishExit();
        LogAlways("Exit", "ending the process directly (the runtime's own unload fails the same way)");
        Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Runs the exit cleanup once: clean-exit flag and session marker, display monitor,
    /// single-instance mutex, then a requested relaunch.
    /// </summary>
    private void FinishExit()
    {
        if (_exitFinished) return;
        _exitFinished = true;

        if (IsAppRunMode(_startupArgs))
        {
            ExitStep("clean-exit flag", WriteCleanExitFlag);
            ExitStep("session marker", CrashReporter.OnCleanExit);
        }

        ExitStep("display monitor", () =>
        {
            DisplayMonitor?.Dispose();
            DisplayMonitor = null;
        });

        ExitStep("single-instance mutex", () =>
        {
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        });

        // A requested relaunch waits until the mutex is free and the clean-exit flag is
        // written, so the replacement finds its predecessor fully gone.
        var reason = _relaunchReasonOnExit;
        if (reason != null && IsAppRunMode(_startupArgs))
        {
            try
            {
                if (SpawnRestartedInstance(reason))
                    Log("AutoRestart", $"spawned replacement instance ({reason})");
            }
            catch (Exception ex)
            {
                LogAlways("AutoRestart", $"relaunch ({reason}) failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        _exitComplete = true;
    }

    /// <summary>
    /// Runs one piece of exit cleanup and logs whatever it throws, so each step runs
    /// regardless of the others.
    /// </summary>
    private static void ExitStep(string what, Action step)
    {
        try { step(); }
        catch (Exception ex) { LogAlways("Exit", $"{what} failed at exit: {ex.GetType().Name}: {ex.Message}"); }
    }

    private static void ShowCleanupDialog() => new CleanupDialog().ShowDialog();
}
