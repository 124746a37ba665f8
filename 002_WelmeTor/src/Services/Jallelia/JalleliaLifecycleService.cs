using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using WelmeTor.Models;
using WelmeTor.Services.Display;
using SelraVik.Core;
using SelraVik.Host;

namespace WelmeTor.Services.Jallelia;

/// <summary>The WelmeTor-owned half of the Jallelia integration: WelmeTor keeps
/// the launcher running while Managed, converges its settings and window placement,
/// and removes Jallelia's autostart on a managed bay.</summary>
public sealed class JalleliaLifecycleService
{
    private const string LogSource = "JalleliaLifecycle";
    private const string DefaultLauncherPath = @"C:\Jallelia\Launcher\JalleliaLauncher.exe";
    private readonly JalleliaInstallLocator _locator;
    private readonly Func<BookingOptions> _bookingOptions;
    public JalleliaWindowApplier Windows { get; } = new();
    // What each window's first start measured - see JalleliaStartMeasurement.
    private readonly JalleliaStartMeasurementStore _startMeasured = new(null);
    private readonly JalleliaLauncherController _launcher = new(null);
    private readonly JalleliaViewController _view = new(null);
    private readonly JalleliaLeftoverController _leftovers = new(null);
    // One mutation at a time: start, stop and reconcile must not interleave.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _startedLock = new();
    private static readonly TimeSpan StatusInterval = TimeSpan.FromMinutes(5);

    private readonly HoldNotice _standDownNotice = new();

    private static readonly TimeSpan ServiceVerbTimeout = TimeSpan.FromSeconds(60);
    private DateTime _lastServiceCheckUtc = DateTime.MinValue;
    private string _lastLoggedMode;
    private string _lastLoggedApp;

    // GSPro bounce window: when the launcher was stopped for a bounce, remember when
    // so the relaunch half can start it again.
    private DateTime? _stoppedForBounceAtUtc;

    public JalleliaLifecycleService(JalleliaInstallLocator locator, Func<BookingOptions> bookingOptions)
    {
        _locator = locator;
        _bookingOptions = bookingOptions;
        WindowKeeper = new JalleliaWindowKeeper(
            ActiveWindowChoice,
            () => JalleliaWindowRules.ActiveWindow(WindowsNow())?.KeepWindow ?? true,
            () => StoodDown,
            CheckLauncherScreen);
        WindowKeeper.StartSettled = MeasureLauncherStart;
        Windows.LiveProvider = () => WindowKeeper.Live;
        Windows.Measured = _startMeasured.For;
    }

    /// <summary>True when an Jallelia install is found.</summary>
    public bool Installed => _locator.Resolve() != null;

    /// <summary>The restart mode from the live booking options; logs only when it changes.</summary>
    private JalleliaRestartMode Mode
    {
        get
        {
            string configured = _bookingOptions()?.Jallelia?.RestartMode;
            JalleliaRestartMode mode = JalleliaLifecyclePolicy.ParseRestartMode(configured, out bool known);
            string description = known ? $"{mode}" : $"{mode} (unknown value '{configured}')";

            if (description != _lastLoggedMode)
            {
                App.Log(LogSource, "Booking.Jallelia.RestartMode = " + description);
                _lastLoggedMode = description;
            }

            return mode;
        }
    }

    /// <summary>The launcher process is owned by this service.</summary>
    public bool LauncherRunning
    {
        get
        {
            lock (_startedLock)
            {
                bool running = _launcher.IsRunning();
                if (!running)
                    _startedOn = null;
                return running;
            }
        }
    }

    /// <summary>The app the running launcher was started into, or null when this
    /// service did not start it.</summary>
    private volatile object _startedOn;

    public string StartedOnApp => _startedOn is JalleliaLauncherApp app ? app.ToString() : null;

    /// <summary>Raised after the launcher is actually started, with the app it was
    /// started with.</summary>
    public Action<JalleliaLauncherApp> Started { get; set; }

    /// <summary>The app named by the mode in force, when it names one.</summary>
    public Func<JalleliaLauncherApp?> ModeApp { get; set; }

    /// <summary>The app the install prefers when the mode names none.</summary>
    public Func<JalleliaLauncherApp?> DefaultModeApp { get; set; }

    /// <summary>What the next launcher start would run. Evaluated on every start, so a
    /// setting change needs only the next start to take effect.</summary>
    private JalleliaLauncherApp LaunchApp
    {
        get
        {
            if (ModeApp?.Invoke() is { } fromMode)
            {
                string fromModeDescription = $"{fromMode} (from the mode in force)";

                if (fromModeDescription != _lastLoggedApp)
                {
                    App.Log(LogSource, "Jallelia app = " + fromModeDescription);
                    _lastLoggedApp = fromModeDescription;
                }

                return fromMode;
            }

            JalleliaLauncherApp preferred = JalleliaLifecyclePolicy.AppWhereNoModeNamesOne(
                DefaultModeApp?.Invoke(), _bookingOptions()?.Jallelia?.App, out string source);
            string description = $"{preferred} (from {source})";

            if (description != _lastLoggedApp)
            {
                App.Log(LogSource, "Jallelia app = " + description);
                _lastLoggedApp = description;
            }

            return preferred;
        }
    }

    /// <summary>True when the next launcher start runs VIEW.</summary>
    public bool NextStartRunsView => JalleliaLifecyclePolicy.RunsView(LaunchApp);

    /// <summary>Installed and the effective mode keeps the launcher up.</summary>
    public bool Managed => Installed && Mode == JalleliaRestartMode.WithGspro;

    /// <summary>True when the next launcher start brings up the app GSPro's connector
    /// feeds from.</summary>
    public bool FeedsThirdPartyConnector => LaunchApp == default(JalleliaLauncherApp);

    /// <summary>What is running instead of the app the mode wants, and the wanted app;
    /// null when nothing is on another app.</summary>
    public (string Running, JalleliaLauncherApp Wanted)? OnAnotherAppThanTheMode
    {
        get
        {
            JalleliaLauncherApp? startedOn = _startedOn is JalleliaLauncherApp app ? app : null;
            JalleliaLauncherApp? fromMode = ModeApp?.Invoke();
            JalleliaLauncherApp? wanted = fromMode;

            if (!wanted.HasValue && startedOn.HasValue)
                wanted = JalleliaLifecyclePolicy.AppWhereNoModeNamesOne(
                    DefaultModeApp?.Invoke(), _bookingOptions()?.Jallelia?.App, out _);

            if (!wanted.HasValue)
                return null;

            bool viewRunning = _view.IsRunning();

            if (!JalleliaLifecyclePolicy.OnAnotherApp(wanted, LauncherRunning, startedOn, viewRunning, fromMode.HasValue))
                return null;

            if (fromMode.HasValue && viewRunning && !JalleliaLifecyclePolicy.RunsView(wanted.Value))
                return ("VIEW (its process is running; the mode does not run it)", wanted.Value);

            string running = startedOn?.ToString()
                ?? (viewRunning
                    ? "VIEW (its process is running; not started by WelmeTor)"
                    : "an app that is not VIEW (not started by WelmeTor)");

            return (running, wanted.Value);
        }
    }

    /// <summary>Explicit operator action: bring the launcher up even when the
    /// effective mode is None.</summary>
    public async Task<string> StartForUseAsync()
    {
        if (HeldForVendorApply) return "held_for_update";
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _stoppedForBounceAtUtc = null;
            if (_launcher.IsRunning())
                return "already_running";
            return StartLauncherLocked("bay in use") ? "started" : "not_found";
        }
        finally { _gate.Release(); }
    }

    /// <summary>Idle-hold hook: stop the launcher and VIEW when there are no active users.</summary>
    public async Task<JalleliaStopResult> StopForIdleAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _stoppedForBounceAtUtc = null;
            string launcherOutcome = await StopLockedAsync("jallelia_launcher",
                _launcher.IsRunning, _launcher.StopAsync).ConfigureAwait(false);
            string viewOutcome = await StopLockedAsync("jallelia_view",
                _view.IsRunning, _view.StopAsync).ConfigureAwait(false);

            return new JalleliaStopResult(
                JalleliaLifecyclePolicy.CombineStopOutcomes(launcherOutcome, viewOutcome), viewOutcome);
        }
        finally { _gate.Release(); }
    }

    /// <summary>True while any Jallelia program is running, as far as WelmeTor can
    /// see - the launcher, VIEW, or a leftover.</summary>
    public bool AnyProgramRunning => _launcher.IsRunning() || _view.IsRunning() || _leftovers.Running().Count > 0;

    /// <summary>Stop VIEW, the launcher and any leftover still running.</summary>
    public async Task<JalleliaStopResult> StopEverythingAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _stoppedForBounceAtUtc = null;
            string launcherOutcome = await StopLockedAsync("jallelia_launcher",
                _launcher.IsRunning, _launcher.StopAsync).ConfigureAwait(false);
            string viewOutcome = await StopLockedAsync("jallelia_view",
                _view.IsRunning, _view.StopAsync).ConfigureAwait(false);
            string outcome = JalleliaLifecyclePolicy.CombineStopOutcomes(launcherOutcome, viewOutcome);

            // Both tools gone - sweep what else is left running (JalleliaLeftoverController).
            var leftoversEnded = await _leftovers.StopAsync().ConfigureAwait(false);

            if (leftoversEnded.Count > 0)
            {
                var stillAfterward = _leftovers.Running();
                App.Log(LogSource, "restart: ended " + string.Join(", ", leftoversEnded) + " after the launcher and VIEW"
                    + (stillAfterward.Count > 0 ? "; still listed: " + string.Join(", ", stillAfterward) : ""));
                outcome = JalleliaLifecyclePolicy.CombineStopOutcomes(
                    outcome, stillAfterward.Count > 0 ? "stop_failed" : "stopped");
            }

            return new JalleliaStopResult(outcome, viewOutcome);
        }
        finally { _gate.Release(); }
    }

    /// <summary>One stop under the gate; "not_running" when nothing was running, and a
    /// process that survives its own stop is "stop_failed".</summary>
    private static async Task<string> StopLockedAsync(string productId, Func<bool> running, Func<CancellationToken, Task<bool>> stop)
    {
        if (!running())
            return "not_running";
        WelmeTorStops.Record(productId);
        await stop(CancellationToken.None).ConfigureAwait(false);
        return running() ? "stop_failed" : "stopped";
    }

    /// <summary>True while a vendor install owns the bay.</summary>
    public bool HeldForVendorApply { get; private set; }

    /// <summary>Stops the launcher and VIEW before a vendor install touches the disk,
    /// and holds further starts until <see cref="AfterVendorApply"/>.</summary>
    public async Task StopForVendorApplyAsync()
    {
        HeldForVendorApply = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_launcher.IsRunning())
            {
                App.Log(LogSource, "vendor install: stopping the Jallelia launcher");
                WelmeTorStops.Record("jallelia_launcher");
                await _launcher.StopAsync().ConfigureAwait(false);
            }

            if (_view.IsRunning())
            {
                App.Log(LogSource, "vendor install: stopping Jallelia VIEW");
                WelmeTorStops.Record("jallelia_view");
                await _view.StopAsync().ConfigureAwait(false);
            }

            _stoppedForBounceAtUtc = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Releases the vendor-install hold and repairs the install records,
    /// unless Jallelia start and stop is stood down.</summary>
    public void AfterVendorApply(string why)
    {
        HeldForVendorApply = false;

        if (StoodDown)
        {
            App.Log(LogSource, why + ": install records not repaired - Jallelia start and stop is stood down");
            return;
        }

        ReconcileInstallRecords(why);
    }

    // ── control ──

    private bool StartLauncherLocked(string why)
    {
        if (HeldForVendorApply) { App.Log(LogSource, why + ": launcher start held - a vendor install is in progress"); return false; }

        string path = LauncherPath();
        if (path == null) {
            App.LogError(LogSource, why + ": Jallelia launcher not found, not started");
            return false;
        }
        ConvergeWindows();
        if (!StoodDown) ReconcileInstallRecords(why);

        JalleliaLauncherApp app = LaunchApp;
        bool started;
        lock (_startedLock)
        {
            started = _launcher.Start(path, app);
            if (started) _startedOn = app;
        }
        if (started) Started?.Invoke(app);
        App.Log(LogSource, $"{why}: launcher {(started ? "started" : "already running")} ({app})");
        return true;
    }

    /// <summary>
    /// Converges the launcher's window placement, the install records and (on a
    /// managed bay) the third-party toggles, then checks Jallelia's autostart state
    /// through the update service and removes it on a managed bay. Forced calls skip
    /// the 5-minute interval gate. Skipped while another verb holds the gate.
    /// </summary>
    public async Task ReconcileAsync(bool force = false)
    {
        if (!Installed)
            return;

        StartWindowKeeper();

        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            bool managed = Managed;
            // Evaluated once, under the gate, and used by every branch below.
            bool stoodDown = StoodDown;

            switch (_standDownNotice.Observe(stoodDown, "settings"))
            {
                case HoldEdge.Began:
                    App.LogAlways(LogSource,
                        "Jallelia start and stop is stood down: the launcher's window placement, toggles and install records are not written, and its autostart is left as found, until the stand-down ends");
                    break;
                case HoldEdge.Ended:
                    App.LogAlways(LogSource,
                        "Jallelia start and stop is no longer stood down: the launcher's window placement, toggles, install records and autostart converge again");
                    _lastServiceCheckUtc = DateTime.MinValue; // stood-down ticks left it stale
                    break;
            }

            if (!stoodDown)
            {
                ConvergeWindows();
                ReconcileInstallRecords("reconcile");

                if (managed)
                    EnforceUserToggles();
            }

            if (force || _snapshot is null
                || DateTime.UtcNow - _lastServiceCheckUtc >= StatusInterval)
            {
                JalleliaAutostartSnapshot snapshot = _snapshot = await ReadSnapshotAsync(
                    "JALLELIA_AUTOSTART_STATUS").ConfigureAwait(false);

                // On a managed bay the autostart is removed - unless the stand-down holds it.
                bool autostart = JalleliaLifecyclePolicy.AutostartPresent(snapshot);
                switch (_standDownNotice.Observe(managed && stoodDown && autostart, "autostart"))
                {
                    case HoldEdge.Began:
                        App.LogAlways(LogSource,
                            $"Jallelia autostart present on a managed bay (task={snapshot.Task}, user={snapshot.TaskUser}, run={snapshot.RunEntries}, startup={snapshot.StartupShortcuts}) - left as found: Jallelia start and stop is stood down");
                        break;
                    case HoldEdge.Ended:
                        App.LogAlways(LogSource, stoodDown
                            ? "Jallelia autostart: nothing is left for the stand-down to hold (it is gone, or the bay is no longer managed)"
                            : "Jallelia autostart is no longer held by a stand-down: its removal carries on");
                        break;
                }

                if (JalleliaLifecyclePolicy.ShouldRemoveAutostart(managed, stoodDown, snapshot))
                {
                    App.Log(LogSource,
                        $"Jallelia autostart present on a managed bay (task={snapshot.Task}, user={snapshot.TaskUser}, run={snapshot.RunEntries}, startup={snapshot.StartupShortcuts}) - removing");
                    snapshot = await ReadSnapshotAsync("JALLELIA_AUTOSTART_REMOVE").ConfigureAwait(false);
                    _snapshot = snapshot;
                }
            }
            else if (_snapshot is not null)
            {
                // Between autostart probes, the settings still track the live registry.
                _snapshot = _snapshot with
                {
                    OpenOnPcStart = ReadToggle("Setting_Preference_AutoStart"),
                    ThirdPartyAutoLaunch = ReadToggle("Setting_Software_ThirdParty_AutoStart"),
                    ThirdPartyAutoTerminate = ReadToggle("Setting_Software_ThirdParty_AutoClose"),
                    ThirdPartySoftware = ReadConnectorValue()
                };
            }

            if (JalleliaLifecyclePolicy.ShouldStartLauncher(managed && !stoodDown, _launcher.IsRunning(),
                    _stoppedForBounceAtUtc, DateTime.UtcNow))
            {
                StartLauncherLocked("launcher still down after a GSPro bounce");
                _stoppedForBounceAtUtc = null;
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, "reconcile failed: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    // ── install records ──

    /// <summary>Converges the install records (<see cref="JalleliaInstallRecords"/>,
    /// <see cref="JalleliaUpdateDeferral"/>) and the third-party connector value.
    /// Logs only when a write happens.</summary>
    public void ReconcileInstallRecords(string why)
    {
        try
        {
            string launcherPath = LauncherPath();
            if (launcherPath is null)
                return;

            string installRoot = JalleliaHealthReader.DeriveInstallRoot(launcherPath);

            foreach (var w in JalleliaInstallRecords.Reconcile(Registry.CurrentUser, installRoot)
                                  .Concat(JalleliaUpdateDeferral.Reconcile(Registry.CurrentUser)))
            {
                string recordLog = LogSource;
                App.LogAlways(recordLog, $"{why}: HKCU\\{w.KeyPath}\\{w.ValueName} was {w.Was ?? "absent"} - set {w.Now}");
            }

            // Third-party connector value - EnforceUserToggles only turns toggles off,
            // so writing the required value lives here.
            string software = ReadConnectorValue();

            if (JalleliaLifecyclePolicy.ConnectorValueToWrite(software, Managed) is { } required)
            {
                bool wrote = JalleliaLauncherSettings.WriteString(
                    Registry.CurrentUser, "Setting_Software_ThirdParty_Software", required);
                string connectorLog = LogSource;
                App.Log(connectorLog, $"{why}: Setting_Software_ThirdParty_Software was {(string.IsNullOrEmpty(software) ? "absent" : software)} - {(wrote ? "set" : "could not set")} {required}");
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, why + ": install-record reconcile failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns off any of Jallelia's third-party auto start/close and open-on-PC-start
    /// toggles that are on.
    /// </summary>
    private void EnforceUserToggles()
    {
        foreach (var name in new[] { "Setting_Software_ThirdParty_AutoStart", "Setting_Software_ThirdParty_AutoClose", "Setting_Preference_AutoStart" })
        {
            if (ReadToggle(name) != true)
                continue;

            bool ok = JalleliaLauncherSettings.Write(Registry.CurrentUser, name, false);
            App.Log(LogSource, $"{name} was on - {(ok ? "turned off" : "could not be turned off")}");
        }
    }

    // ── reads ──

    private static bool? ReadToggle(string name) =>
        JalleliaLauncherSettings.Read(Registry.CurrentUser, name);

    private static string ReadConnectorValue() =>
        JalleliaLauncherSettings.ReadString(Registry.CurrentUser, "Setting_Software_ThirdParty_Software");

    /// <summary>One autostart verb round-trip to the update service, plus the live
    /// registry settings.</summary>
    private async Task<JalleliaAutostartSnapshot> ReadSnapshotAsync(string verb)
    {
        _lastServiceCheckUtc = DateTime.UtcNow;
        string reply = await UpdateServiceClient.SendAsync(verb, 10000, ServiceVerbTimeout).ConfigureAwait(false);
        string task = null;
        string taskUser = null;
        string error = null;
        int? runEntries = null;
        int? startupShortcuts = null;

        if (reply != null && reply.StartsWith("OK ", StringComparison.Ordinal))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(reply.Substring(3));
                JsonElement root = doc.RootElement;
                task = root.GetProperty("task").GetString();
                taskUser = root.TryGetProperty("task_user", out JsonElement user) && user.ValueKind == JsonValueKind.String
                    ? user.GetString()
                    : null;
                runEntries = root.GetProperty("run_entries").GetInt32();
                startupShortcuts = root.GetProperty("startup_shortcuts").GetInt32();
            }
            catch (Exception ex)
            {
                error = "update_service_unavailable";
                App.LogError(LogSource, verb + ": unreadable reply (" + ex.Message + ")");
            }
        }
        else
        {
            error = "update_service_unavailable";
            App.LogError(LogSource, verb + ": " + (reply ?? "no reply from the update service"));
        }

        return new JalleliaAutostartSnapshot(task, taskUser, runEntries, startupShortcuts,
            ReadToggle("Setting_Preference_AutoStart"),
            ReadToggle("Setting_Software_ThirdParty_AutoStart"),
            ReadToggle("Setting_Software_ThirdParty_AutoClose"),
            ReadConnectorValue(), DateTime.UtcNow, error);
    }

    /// <summary>True while Jallelia start and stop is stood down.</summary>
    private static bool StoodDown => LaunchMonitorStandDown.Held;

    // ── actions ──

    /// <summary>Resolves the launcher executable: the install's recorded location when
    /// it names the launcher, else the default path when it exists.</summary>
    private string LauncherPath() =>
        _locator.Resolve()?.ExePath is { } path
            && Path.GetFileName(path).Equals("JalleliaLauncher.exe", StringComparison.OrdinalIgnoreCase)
                ? path
                : File.Exists(DefaultLauncherPath) ? DefaultLauncherPath : null;

    /// <summary>
    /// Stops the launcher ahead of a GSPro bounce on a managed bay, remembering when,
    /// so <see cref="StartBeforeGsproRelaunchAsync"/> can bring it back.
    /// </summary>
    public async Task StopForBounceAsync(CancellationToken ct)
    {
        if (!JalleliaLifecyclePolicy.BounceStopsLauncher(Managed, StoodDown))
            return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            App.Log(LogSource, "GSPro bounce: stopping the Jallelia launcher");
            WelmeTorStops.Record("jallelia_launcher");
            await _launcher.StopAsync(ct).ConfigureAwait(false);
            _stoppedForBounceAtUtc = DateTime.UtcNow;

        }
        finally { _gate.Release(); }
    }

    public async Task StartBeforeGsproRelaunchAsync(CancellationToken ct)
    {
        if (!JalleliaLifecyclePolicy.BounceStartsLauncher(Managed, StoodDown, _stoppedForBounceAtUtc.HasValue))
            return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            StartLauncherLocked("GSPro bounce");
            _stoppedForBounceAtUtc = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The portal's start/stop/restart buttons for the launcher.
    /// </summary>
    public async Task<ProcessCommandOutcome> PerformLauncherCommandAsync(string action)
    {
        if (!Installed)
            return new ProcessCommandOutcome(false, "No Jallelia install detected");

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            switch (action)
            {
                case "start":
                    return StartLauncherLocked("portal command")
                        ? new ProcessCommandOutcome(true)
                        : new ProcessCommandOutcome(false, "Jallelia launcher not found");

                case "stop":
                    WelmeTorStops.Record("jallelia_launcher");
                    await _launcher.StopAsync().ConfigureAwait(false);
                    return new ProcessCommandOutcome(true);

                case "restart":
                    WelmeTorStops.Record("jallelia_launcher");
                    await _launcher.StopAsync().ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    return StartLauncherLocked("portal restart")
                        ? new ProcessCommandOutcome(true)
                        : new ProcessCommandOutcome(false, "Jallelia launcher not found");

                default:
                    return new ProcessCommandOutcome(false, "Unknown action '" + action + "' for target 'jallelia'");
            }
        }
        finally { _stoppedForBounceAtUtc = null; _gate.Release(); }
    }

    /// <summary>
    /// The portal's stop button for VIEW.
    /// </summary>
    public async Task<ProcessCommandOutcome> PerformViewCommandAsync(string action)
    {
        if (!Installed)
            return new ProcessCommandOutcome(false, "No Jallelia install detected");

        if (action != "stop")
            return new ProcessCommandOutcome(false, "Unknown action '" + action + "' for target 'view'");

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            string outcome = await StopLockedAsync("jallelia_view", _view.IsRunning, _view.StopAsync).ConfigureAwait(false);
            App.Log(LogSource, $"portal command: VIEW stop: {outcome}");

            return outcome == "stop_failed"
                ? new ProcessCommandOutcome(false, "VIEW is still running 15 s after the kill")
                : new ProcessCommandOutcome(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The portal's remove/restore buttons for Jallelia's autostart, sent to
    /// the update service; a successful verb forces a reconcile.</summary>
    public async Task<ProcessCommandOutcome> PerformAutostartCommandAsync(string action)
    {
        if (!Installed)
            return new ProcessCommandOutcome(false, "No Jallelia install detected");

        string verb;
        switch (action)
        {
            case "remove":
                verb = "JALLELIA_AUTOSTART_REMOVE";
                break;

            case "restore":
                if (Managed)
                    return new ProcessCommandOutcome(false, "WelmeTor manages Jallelia on this bay; set Booking.Jallelia RestartMode to None first");
                verb = "JALLELIA_AUTOSTART_RESTORE";
                break;

            default:
                return new ProcessCommandOutcome(false, "Unknown action '" + action + "' for target 'jallelia_autostart'");
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            string reply = await UpdateServiceClient.SendAsync(verb, 10000, ServiceVerbTimeout).ConfigureAwait(false);
            App.Log(LogSource, "portal " + action + ": " + (reply ?? "no reply"));

            if (reply == null || reply.StartsWith("ERROR unknown command", StringComparison.Ordinal))
                return new ProcessCommandOutcome(false, "Update service unavailable");

            if (!reply.StartsWith("OK ", StringComparison.Ordinal))
                return new ProcessCommandOutcome(false, reply.StartsWith("ERROR ") ? reply.Substring(6) : reply);
        }
        finally
        {
            _gate.Release();
        }

        _lastServiceCheckUtc = DateTime.MinValue;
        await ReconcileAsync(true).ConfigureAwait(false);
        return new ProcessCommandOutcome(true);
    }

    // ── surfacing ──

    private JalleliaAutostartSnapshot _snapshot;
    // ── app selection ──

    public bool ViewRunning => _view.IsRunning();

    /// <summary>
    /// Whether Jallelia's VIEW window is showing.
    /// </summary>
    public bool ViewShowing => JalleliaViewWindow.IsShowing();

    // ── update-surviving autostart ──

    public (Dictionary<string, object?>? Block, string HashBasis) BuildAutostartBlock()
    {
        var s = _snapshot;
        if (s is null) return (null, "none");
        bool managed = Managed;
        return (JalleliaLifecyclePolicy.ToWire(managed, s), JalleliaLifecyclePolicy.ChangeHash(managed, s));
    }

    /// <summary>
    /// Keeps the launcher's window where the configured window rules put it.
    /// </summary>
    public JalleliaWindowKeeper WindowKeeper { get; }

    /// <summary>Starts the window keeper when Jallelia is installed.</summary>
    public void StartWindowKeeper()
    {
        if (Installed)
            WindowKeeper.Start();
    }

    private JalleliaWindowChoice? ActiveWindowChoice()
        => JalleliaWindowRules.Effective(JalleliaWindowRules.ActiveWindow(WindowsNow()), out _);

    /// <summary>Maps the stored window options to the set in force for the current
    /// mode. Null from headless callers.</summary>
    public Func<JalleliaWindowsOptions, JalleliaWindowsOptions> ModeWindows { get; set; }

    private JalleliaWindowsOptions WindowsNow()
    {
        var stored = _bookingOptions()?.Jallelia?.Windows;
        var modeWindows = ModeWindows;

        return modeWindows is null ? stored : modeWindows(stored);
    }

    private void ConvergeWindows()
    {
        if (StoodDown)
            return;

        Windows.Converge(WindowsNow(), _launcher.IsRunning());
    }

    // ── launcher start size ──

    private JalleliaScreenCheck CheckLauncherScreen(string windowMonitorDevice)
    {
        if (Windows.DisplaysSettling?.Invoke() == true)
            return null;

        var keep = JalleliaWindowRules.ActiveWindow(WindowsNow())?.Display;

        if (keep is null)
            return null;

        IReadOnlyList<LogicalDisplayInfo> topology = DisplayIdentityService.GetCurrentTopology();

        var target = DisplayPlacementResolver.ResolveIn(topology,
            keep.MonitorStableIds, keep.DeviceName, keep.MonitorFriendlyName, out string reason);

        if (target is null)
            return null;

        var window = topology.FirstOrDefault(t =>
            string.Equals(t.DeviceName, windowMonitorDevice, StringComparison.OrdinalIgnoreCase));

        if (window is null)
            return null;

        return new JalleliaScreenCheck(
            string.Equals(window.DeviceName, target.Display.DeviceName, StringComparison.OrdinalIgnoreCase),
            target.Display.Bounds);
    }

    /// <summary>Measures the launcher's start window against the stored window values,
    /// at the system scale and each display's live DPI scale, and saves the measurement
    /// when one fits.</summary>
    private void MeasureLauncherStart(JalleliaLauncherWindowGeometry geometry)
    {
        if (Windows.DisplaysSettling?.Invoke() == true)
            return;

        var stored = JalleliaWindowStore.ReadWindow(Registry.CurrentUser, "Setting_Window_");

        if (stored is null)
            return;

        var topology = DisplayIdentityService.GetCurrentTopology();

        double systemScale = DisplayPlacementResolver.LiveSystemScale();
        var scales = new List<double> { systemScale };

        foreach (var display in topology)
        {
            if (DisplayPlacementResolver.LiveDpi(display) is { } dpi)
                scales.Add(dpi / 96.0);
        }

        var measured = JalleliaWindowPlacement.MeasureStart(stored, geometry.Restore,
            topology.Select(static t => t.Bounds).ToList(), scales);

        if (measured is not null)
        {
            _startMeasured.Save(measured, systemScale);
            return;
        }

        App.Log("JalleliaWindows", $"launcher start not measured: stored ({stored.Left},{stored.Top}) {stored.State} against a window restoring to ({geometry.Restore.X},{geometry.Restore.Y}) {geometry.Restore.Width}x{geometry.Restore.Height} gives no scale this bay has");
    }
}
