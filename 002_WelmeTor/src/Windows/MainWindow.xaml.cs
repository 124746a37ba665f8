/*
 * Sets up the main window and connects its services to each other and to the UI. The constructor
 * first builds the launcher-health, launch-monitor, lifecycle, app-window and app-mode services,
 * then the XAML controls, tray and video recording. It then subscribes handlers to heartbeat,
 * booking and update events, and starts the heartbeat last. Services that need the app's
 * subscription service or course renderer are created only when those exist; handlers reach them
 * through null-conditional calls. Most services get lambdas that read fields when called rather
 * than copies, so a field assigned later in the constructor is still seen.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services.DiskUsage;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Jallelia;
using WelmeTor.Services.Video;
using WelmeTor.Services.Sharing;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Windows;
using WelmeTor.Dialogs;
using CourseTools.Core;
using SelraVik.Host;
using RenriVex.Host;
using Forms = System.Windows.Forms;
namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    private ConsoleWindowState _consoleState = new();

    private readonly Dictionary<string, SourceStatusKind> _healthRecording = [];
    /// <summary>
    /// Created without a dispatcher argument, so it ticks on the thread that constructs the window,
    /// every 5 seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _healthTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    private readonly GlobalHotkeyService _hotkeyService = new();
    private readonly VideoRecordingManager _videoManager = new();
    private readonly SubscriptionSettingsService _subscriptionSettings = new();
    private readonly LicenseHeartbeatService _heartbeat = new();
    /// <summary>
    /// Volatile, so a thread reading the array reference gets the most recently assigned array.
    /// </summary>
    private volatile IRoundService[] _roundServices = [];
    private readonly HashSet<SimulatorType> _detectedPlatforms = [];
    private readonly RuntimeLossTracker _runtimeLoss = new();
    private readonly SponsoredHoleService _sponsoredHoleService = new();
    private readonly BookingService _bookingService = new();

    private readonly BuildWorkerTelemetry _buildWorkerTelemetry = new();
    private readonly BookingSyncTelemetry _bookingSyncTelemetry = new("birrdi");
    private readonly Dictionary<IRoundService, Action<ShotTriggerContext>> _triggerHandlers = [];
    private IReadOnlyList<string> _sessionCarriedNames = [];
    /// <summary>
    /// Volatile for the same reason as the round services array: other threads read the latest
    /// assigned reference.
    /// </summary>
    private volatile (IRoundService Service, RoundUploadService Upload)[] _roundUploads = [];
    private readonly List<RoundPlayersDialog> _roundPlayersDialogs = [];
    private readonly AppUpdateService _updateService = new();
    private readonly PracticeSelectionService _practiceSelection = new();
    private readonly UsbDeviceInventoryService _usbInventory = new();
    private readonly JalleliaInstallLocator _jalleliaLocator = new();
    /// <summary>
    /// Field initializers run before the constructor body, so these saved values are already loaded
    /// before any service below is built.
    /// </summary>
    private LetInAhead _letInAhead = LoadLetInAhead();
    private readonly List<string> _letInIds = LoadLetInIds();
    private readonly AppStartRecords _startRecords = new();
    private BayUnlockIds _unlockIds = LoadUnlockIds();
    private readonly HotkeyStateReport _hotkeyState = new();
    private readonly HashSet<IRoundService> _uploadServicesWired = [];
    private readonly Dictionary<IRoundService, Action> _licenseWireHandlers = [];
    private readonly GsProPlayersScreenService _gsproPlayersScreen = new();
    public MainWindow()
    {
        // Version reads go through SimulatorStatusReads keyed by "jallelia.version:" plus the
        // install path, so different paths never share a key.
        _jalleliaHealth = new JalleliaHealthReader(
            _jalleliaLocator, readVersion: path => SimulatorStatusReads.Read(
                "jallelia.version:" + path, () => JalleliaInstalledVersion.Read(path)));
        // The launch monitor shares the same locator and health reader instances rather than
        // building its own.
        _launchMonitor = new LaunchMonitorService(_jalleliaLocator, _jalleliaHealth);
        // Booking options are passed as a delegate, so the lifecycle sees the options current at
        // each call, not a snapshot from construction.
        _jalleliaLifecycle = new JalleliaLifecycleService(
            _jalleliaLocator, () => CurrentBookingOptions());
        // The player sync is passed as a lambda because the field may still be null here; each
        // call reads whatever the field holds by then.
        _appLifecycle = new BayAppLifecycleService(() => _playerSync, _jalleliaLifecycle,
            () => CurrentBookingOptions(), () => _videoManager.IsCaptureInFlight);
        // isRunning treats "gspro" specially: false while no player sync exists, otherwise its
        // GsproRunning flag. Any other app name, such as "jallelia", reports whether the launcher
        // is running.
        _appWindows = new AppWindowService(
            // a window the staff asked for goes through the lifecycle service
            onWindowDown: (app, start, pin, reason, actionId, choiceId, passId) => _appLifecycle.RequestByStaff(
                AppSoftwareId(app), start, pin, reason, actionId, choiceId, passId),
            isRunning: app => app == "gspro"
                ? _playerSync?.GsproRunning ?? false
                : _jalleliaLifecycle.LauncherRunning,
            isBusy: app => _appLifecycle.ActionState(AppSoftwareId(app)).InFlight,
            currentBookingId: () => _bookingService.CurrentBooking?.Id,
            serverNow: BookingService.ServerNowUtc);
        _appMode = new AppModeService(BookingService.ServerNowUtc, line => App.Log("AppMode", line));
        // Yields the mode's app only when it is a JalleliaLauncherApp; any other value, or no
        // mode, gives null.
        _jalleliaLifecycle.ModeApp = () => _appModeJalleliaApp is JalleliaLauncherApp app ? app : null;
        _jalleliaLifecycle.DefaultModeApp = () => _appMode.DefaultAnyThread?.Jallelia;
        _appWindows.OwnChoice = () => _appMode.Unacknowledged;
        // Rebuilt on every call from the mode in force and the current window entries for the
        // given day.
        _jalleliaLifecycle.ModeWindows = today => AppModeWindowRules.JalleliaFor(_appMode.InForceAnyThread, ModeWindowEntries(), today);
        _jalleliaLifecycle.Started = app =>
        {
            // A start counts as alone only while no launch-monitor stand-down is held; both start
            // records carry this flag.
            var alone = !LaunchMonitorStandDown.Held;
            _startRecords.Started("launcher", StartsUnder("launcher", _appMode.InForceAnyThread, alone));
            // The launcher start is always recorded. The view start is recorded only when this app
            // runs the view; otherwise any earlier view record is dropped so it cannot outlive the
            // launcher start.
            if (JalleliaLifecyclePolicy.RunsView(app))
                _startRecords.Started("view", StartsUnder("view", _appMode.InForceAnyThread, alone));
            else _startRecords.Forget("view");
        };
        _appWindows.RestartForSettings = AppRestartForSettings;
        _appMode.Chosen += (choice, pin) =>
        {
            // The chosen event goes to the outbox with the pin attribution added to the choice
            // context.
            BayEventOutbox.Emit("app_mode.chosen", bookingId: choice.BookingId,
                context: ManagedPinRules.Attribute(pin, AppModeRules.ChosenContext(choice)));
            // the same answer arriving again runs the window work at once
            if (choice.SameMode && !_entryModeOpening) _appWindows.Tick();
        };
        // Caches the mode's app for ModeApp above, and ticks the window service at once while a
        // choice is unacknowledged, unless entry mode is opening.
        _appMode.Changed += (_, mode) =>
        {
            _appModeJalleliaApp = mode?.Jallelia;
            if (_appMode.Unacknowledged is not null && !_entryModeOpening) _appWindows.Tick();
            // When the mode is cleared while the launcher is kept Running on another app than the
            // mode's, a staff start is requested: start true, no pin, reason "app_answer", no
            // action or choice id, and a fresh Guid as pass id, so each such request is distinct.
            if (mode is null && _appWindows.KeepState("jallelia").Kind == AppKeepKind.Running
                && _jalleliaLifecycle.OnAnotherAppThanTheMode is not null)
                _appLifecycle.RequestByStaff("jallelia_launcher", true, null, "app_answer", null, null,
                    Guid.NewGuid().ToString());
        };
        // Changed only fires on later changes, so the cached app is seeded from the mode already
        // in force.
        _appModeJalleliaApp = _appMode.InForce?.Jallelia;
        _appWindows.EndedBookingId = () => _bookingService.EndedBookingId;
        _appWindows.AheadBookingId = () => _aheadBookingId;
        _launchMonitor.AutostartProvider = _jalleliaLifecycle.BuildAutostartBlock;
        _launchMonitor.WindowsProvider = _jalleliaLifecycle.Windows.BuildBlock;
        // The keep-running service asks for window state by id: "gspro" maps to "gspro", and every
        // other id maps to "jallelia".
        _keepRunning = new WelmeTor.Services.BayAppKeepRunningService(
            _appLifecycle, () => _playerSync, _jalleliaLifecycle, () => ((App)Application.Current).CurrentSettings,
            appWindow: id => _appWindows.KeepState(id == "gspro" ? "gspro" : "jallelia"));
        _appWindows.KeepOff = WelmeTor.Services.AppKeepOffSetting.IsOn;
        _launchMonitor.RelaunchProvider = _keepRunning.ReportJallelia;
        // Started only after the relaunch provider is set on the launch monitor.
        _keepRunning.Start();
        _oneCopy = new WelmeTor.Services.GsproOneCopyService(
            OneCopyEnabled, () => _appLifecycle.ActionState("gspro").InFlight,
            () => _activeLockWindow is not null,
            () => _bookingService.CurrentBooking?.Id,
            () => _gsProConnectReset);
        // Notices are queued onto the UI dispatcher with BeginInvoke, so the raising thread does
        // not wait for the UI.
        _oneCopy.NoticeRequested += () => Dispatcher.BeginInvoke(ShowOneCopyNotice);
        _oneCopy.ConnectionLostNoticeRequested
            += () => Dispatcher.BeginInvoke(ShowConnectionLostNotice);
        _oneCopy.Start();
        // Displays count as settling for 15 seconds after the last raw display event. An event 10
        // s ago gives true, one 20 s ago gives false, and no monitor or no event gives false.
        _jalleliaLifecycle.Windows.DisplaysSettling = () =>
            ((App)Application.Current).DisplayMonitor?.LastRawEventUtc is { } last
            && DateTime.UtcNow - last < TimeSpan.FromSeconds(15);
        _jalleliaLifecycle.StartWindowKeeper();
        // Must come before any access to SetupTab, StatusText or the other XAML elements, which
        // are null until it runs.
        InitializeComponent();
        InitializeConsoleShell();
        SetupTrayIcon();
        LastCaptureService.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // The tray item is enabled only while a last capture exists; the update runs on the
            // dispatcher because the static event may be raised from any thread.
            if (_trayViewLastItem is not null)
                _trayViewLastItem.Enabled = LastCaptureService.Current is not null;
        });
        SetupTab.Video.ToggleRecording = _videoManager.Toggle;
        SetupTab.Video.VideoManager    = _videoManager;
        SetupTab.IsRecording           = () => _videoManager.IsRecording;
        _videoManager.StatusChanged += OnRecordingStatusChanged;
        if (((App)Application.Current).DisplayMonitor is { } displayMonitor)
            _videoManager.AttachDisplayMonitor(displayMonitor);
        _tabs =
        [
            SetupTab,
            ConfigTab,
            BookingsTab
        ];
        LoadSettings();
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
        // One-shot: the tick stops the timer before resetting the indicator, so the status returns
        // to ready 3 seconds after each start.
        _statusResetTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _statusResetTimer.Tick += (_, _) =>
        {
            _statusResetTimer.Stop();
            StatusIndicator.Fill = BrushLimeGreen;
            StatusText.Text = "Ready to capture.";
        };
        _heartbeat.SettingsReceived += payload =>
        {
            ApplyCloudSettingsThenEnforceSimLock(payload);
        };
        _heartbeat.HeartbeatSuccess += () =>
        {
            AccountTab.UpdateLastSyncTime(DateTime.Now);
            AccountTab.RefreshUI();
            ConfigTab.RefreshEnrollment();
            _healthLastSyncUtc = DateTime.UtcNow;
            RefreshConsoleHeader();

            // Only a lock window that is already loaded gets its identity refreshed.
            if (_activeLockWindow is { IsLoaded: true } sidebarRefresh)
                sidebarRefresh.UpdateIdentity(BookingLockWindow.ResolveIdentity());

            if (_playerSync is not null)
            {
                var (active, courseName, customerEmail, lastSyncAt) = _playerSync.GetStatusSummary();
                AccountTab.UpdateGsproStatus(active, courseName, customerEmail, lastSyncAt);
            }

            // Held uploads are replayed only while the plan gate is not paused; the task is not
            // awaited.
            if (!PlanGateService.IsPaused(out _))
                _ = ReplayHeldUploadsAsync();
            EnforceSimLockState();
            // Reconciliation runs on the thread pool so the heartbeat handler returns without
            // waiting for it.
            _ = Task.Run(() => _jalleliaLifecycle.ReconcileAsync());
        };
        PlanGateService.StateChanged += OnPlanGateStateChanged;
        _heartbeat.SponsoredHolesVersionReceived += version =>
        {
            _sponsoredHoleService.OnVersionChanged(version);
        };
        _heartbeat.HandicapStrokesVersionReceived += version => _handicapStrokes?.OnHeartbeatVersion(version);
        _heartbeat.BookingsReceived += CurrentBooking_Changed;
        _extensionPrompt = new BookingExtensionService(
            () => _activeLockWindow is not null,
            () => _heartbeat.TriggerImmediate());
        // The booking service asks the extension prompt, per booking id, whether an open extension
        // holds off re-locking.
        _bookingService.ExtensionHold = bookingId => _extensionPrompt.HoldsRelock(bookingId);
        _heartbeat.PlanReceived += plan => AccountTab.UpdatePlan(plan);
        // May be null. Diagnostics, disk cleanup, the build worker and booking sync are then not
        // created, and later handlers use null-conditional calls on their fields.
        var subscriptionForDiagnostics = ((App)Application.Current).SubscriptionService;
        if (subscriptionForDiagnostics != null)
        {
            _remoteDiagnostics = new RemoteDiagnosticsService(
                subscriptionForDiagnostics,
                () => ((App)Application.Current).CurrentSettings,
                PerformProcessCommandAsync,
                () => _videoManager.IsRecording,
                async reapply =>
                {
                    // When reapply is asked, settings are applied on the UI thread before the
                    // source is read. Until the projector control is assigned further down, this
                    // returns "web".
                    if (reapply)
                        await Dispatcher.InvokeAsync(() => _projectorControl?.ApplySettings());
                    return _projectorControl?.ConfigSource ?? "web";
                });
        }
        // Subscribed even without a subscription service; the null-conditional call makes the
        // event a no-op then.
        _heartbeat.RemoteDiagnosticsReceived += payload => _remoteDiagnostics?.OnHeartbeat(payload);
        _heartbeat.RemoteLockStateReceived += OnRemoteLockStateReceived;
        _heartbeat.ProjectorOverrideReceived += info => _projectorControl?.ApplyOverride(info);
        _heartbeat.ProjectorDesiredReceived += json => _projectorControl?.ApplyDesired(json);
        _heartbeat.AppModeReceived += json => _appMode.ApplyBlock(json);
        _heartbeat.AppDesiredReceived += json =>
        {
            _appWindows.ApplyDesired(json);
            // The bay-use check is queued only for a non-null desired block.
            if (json != null)
                Dispatcher.BeginInvoke(ObserveBayUse);
        };
        _bookingService.BookingActivated += OnBookingActivated;
        _bookingService.BookingDeactivated += OnBookingDeactivated;
        _bookingService.BookingUpdated += OnBookingUpdated;
        _bookingService.BookingPending += OnBookingPending;
        _bookingService.ContinuationGapHeld += (held, until) => App.Log("Booking",
            $"id={held.Id} ended with its party's next booking to come" +
            $" (session_end={BookingContinuationRules.SessionEnd(held):HH:mm:ss}Z) - held through the gap until {until:HH:mm:ss}Z");
        _bookingService.ExtensionHeld += held => App.Log("BookingLock",
            $"Booking id={held.Id} reached end_at with an extension request open" +
            " — re-lock held until the request settles (bounded by its TTL)");
        _bookingService.BookingContinued += OnBookingContinued;
        BayEventOutbox.EventsAccepted += ids =>
            Dispatcher.BeginInvoke(() =>
            {
                _bookingService.BayEventsAccepted(ids);
            });
        // A multicast event calls handlers in subscription order, so each tick takes a due held
        // booking, then a due ahead booking, then enforces the sim lock state.
        _bookingService.Ticked += TakeHeldBookingIfDue;
        _bookingService.Ticked += TakeAheadBookingIfDue;
        _bookingService.Ticked += EnforceSimLockState;
        // The bay counts as busy from the last shot time, an active or upcoming booking, an
        // in-flight capture or upload, or booking sync draining.
        _bayActivity = new BayActivityGate(
            BookingService.ServerNowUtc,
            () => _lastShot?.AtUtc,
            () => _bookingService.CurrentBooking != null,
            () => _bookingService.UpcomingBookings?.Select(b => b.StartAt),
            () => _videoManager.IsCaptureInFlight,
            () => ApiSharingService.HasUploadInFlight,
            () => _bookingSync?.IsDraining ?? false);
        if (subscriptionForDiagnostics != null)
        {
            // Cleanup reads its settings on each call and asks the gate for a reason the bay is
            // fully busy.
            _diskCleanup = new WelmeTor.Services.DiskUsage.DiskCleanupService(
                () => ((App)Application.Current).CurrentSettings?.DiskCleanup,
                () => _bayActivity.BusyReason(BayBusyTier.Full));
            subscriptionForDiagnostics.DiskUsageProvider = _diskCleanup.BuildBlock;
            _heartbeat.HeartbeatSuccess += () => _diskCleanup.OnTick();
            if (_remoteDiagnostics != null)
                _remoteDiagnostics.DiskCleanupPerformer = _diskCleanup.PerformRequestAsync;
        }
        var renderer = ((App)Application.Current).CourseRenderer;
        if (subscriptionForDiagnostics != null && renderer != null)
        {
            // Built only when both the subscription service and the course renderer exist; bay
            // activity and recording stand-down are read per call.
            _worker = new WorkerService(
                subscriptionForDiagnostics,
                renderer, () => _bayActivity.IsBusy(BayBusyTier.Full),
                () => RecordingStandDown.Held);
            subscriptionForDiagnostics.BuildWorkerProvider = _buildWorkerTelemetry.BuildBlock;
            _heartbeat.BuildWorkerReceived += ad => _worker.OnAdvertisement(ad);
            // a booking pulls the bay off anything mid-build
            _bookingService.BookingActivated += _ => _worker.Relinquish("booking activated");
            _bookingService.BookingPending += _ => _worker.Relinquish("booking pending");
        }
        if (subscriptionForDiagnostics != null)
        {
            _bookingSync = new BookingSyncService(subscriptionForDiagnostics, _bookingSyncTelemetry);
            subscriptionForDiagnostics.BookingSyncProvider = _bookingSyncTelemetry.BuildBlock;
            _heartbeat.BookingSyncReceived += ad =>
            {
                _bookingSync.OnAdvertisement(ad);
                BookingsTab.UpdateBookingSync();
            };
            _heartbeat.BookingSyncRelayReceived += _bookingSync.OnRelayRequest;
            // State changes arrive through BeginInvoke so the bookings tab is updated on the UI
            // thread.
            _bookingSync.StateChanged += () => Dispatcher.BeginInvoke(() => BookingsTab.UpdateBookingSync());
            BookingsTab.BookingSync = _bookingSync;
        }
        // Capture counts as pending while the video manager has one in flight or the auto trigger
        // holds one. Build, round and launch-monitor reassessment go through null-conditional
        // calls, so they are skipped when those objects are absent.
        _recordingStandDown = new RecordingStandDownCoordinator(Dispatcher, _videoManager, () => _roundServices,
            () => _videoManager.IsCaptureInFlight || (_autoTrigger?.HasCapturePending ?? false),
            relinquishBuild: reason => _worker?.Relinquish(reason),
            reassessAbandoned: () => ((App)Application.Current).CourseRenderer?.AbandonRoundAskedWork(),
            reassessLaunchMonitor: () => _jalleliaIngest?.Reevaluate());
        // Both are loaded from storage; per the log lines, a saved unlock state is applied on the
        // first heartbeat and a decided lock command is not decided again.
        _lockSessionToRestore = LockSessionStore.Load();
        _lockCommandLedger = LockCommandLedger.Load();
        if (_lockCommandLedger is not null)
            App.Log("BookingLock", $"Lock command {_lockCommandLedger.RequestId} was decided before the restart " +
                $"({_lockCommandLedger.Outcome}, {_lockCommandLedger.DecidedAt}) — not decided again while it is still delivered");
        StandDownService.Changed += OnStandDownChanged;
        if (_lockSessionToRestore is not null)
            App.Log("BookingLock",
                $"Saved unlock state from before the restart (written {_lockSessionToRestore.SavedAt}) " +
                $"— applying on the first heartbeat");
        // Unlock and hold state are read through lambdas, so each projector decision uses the
        // values current at that moment.
        _projectorControl = new ProjectorControlService(_bookingService)
        {
            UnlockStands = () => UnlockStands,
            BayHeld = () => HoldInForce
        };
        AccountTab.ProjectorStatus.Attach(_projectorControl);
        AccountTab.BayWindows.Attach(() => StaffTiles.InOrder.Select(provider => provider.Read()).ToList());
        // Applied once at startup; later changes arrive through the override and desired heartbeat
        // events.
        _projectorControl.ApplySettings();
        // Without a subscription service the scheduler gets no command service, and notices are
        // shown through the dispatcher.
        _updateScheduler = new AutoUpdateScheduler(
            _updateService, _bayActivity,
            subscriptionForDiagnostics != null ? new UpdateCommandService(subscriptionForDiagnostics) : null,
            () => BookingService.ServerNowUtc(),
            onNotice: message => Dispatcher.BeginInvoke(() => Notify("WelmeTor", message)),
            relinquishBuilds: reason => _worker?.Relinquish(reason));
        _heartbeat.AutoUpdateReceived += ad => _updateScheduler.OnPolicy(ad);
        _heartbeat.UpdateCommandReceived += cmd => _updateScheduler.OnCommand(cmd);
        // Two handlers on one event: the update service records the result first, then the
        // scheduler gets the requirement with the latest version, or null without a subscription
        // service.
        _heartbeat.UpdateStatusReceived += _updateService.OnHeartbeatResult;
        _heartbeat.UpdateStatusReceived += requires =>
            _updateScheduler.OnRequiresUpdate(requires, subscriptionForDiagnostics?.LatestAppVersion);
        _heartbeat.HeartbeatSuccess += () => _updateScheduler.OnTick();
        // Vendor updates use the same activity gate and the same server clock as app updates, and
        // also relinquish worker builds.
        _vendorUpdates = new VendorUpdateCoordinator(
            _bayActivity,
            subscriptionForDiagnostics is null ? null : new VendorUpdateCommandService(subscriptionForDiagnostics),
            () => BookingService.ServerNowUtc(),
            DetectedVendorProducts,
            () => ((App)Application.Current).CurrentSettings?.Gspro?.Track,
            VendorProgramRunning,
            StopVendorProgramsAsync,
            AfterVendorApplyAsync,
            reason => _worker?.Relinquish(reason));
        _heartbeat.VendorAutoUpdateReceived += policy => _vendorUpdates.OnPolicy(policy);
        _heartbeat.VendorUpdateCommandReceived += command => _vendorUpdates.OnCommand(command);
        _heartbeat.HeartbeatSuccess += () => _vendorUpdates.OnTick();
        // a player download that could not finish earlier is retried when the heartbeat comes back
        _heartbeat.HeartbeatSuccess += () =>
        {
            if (_playerSync is not null)
                _ = Task.Run(() => _playerSync.RetryPendingActiveFolder());
        };
        if (subscriptionForDiagnostics != null)
            subscriptionForDiagnostics.VendorUpdatesProvider = _vendorUpdates.BuildBlock;

        _updateService.UpdateReady += OnUpdateReady;
        // Invoke is synchronous, so the update service waits until ExitApplication has run on the
        // UI thread.
        _updateService.InstallStarting += () =>
            Dispatcher.Invoke(ExitApplication);
        _updateService.StateChanged += state =>
            Dispatcher.Invoke(() => AccountTab.OnUpdateStateChanged(state));
        // Started only after every heartbeat handler above is attached.
        _heartbeat.Start();
        var app = (App)Application.Current;
        if (app.SubscriptionService != null)
        {
            app.SubscriptionService.LicenseStatusChanged += OnLicenseStatusChanged;
        }
        AccountTab.OnCloudSettingsNeeded = () => _heartbeat.TriggerImmediate();
        ConfigTab.OnSyncNowRequested = () => _heartbeat.TriggerImmediate();
        AccountTab.OnCheckForUpdateRequested = () => _heartbeat.TriggerImmediate();
        // Both update paths report the request with the console principal before starting the
        // update.
        AccountTab.OnUpdateRequested = () => { ReportUpdateRequested("console", _consolePrincipal); _updateService.LaunchUpdate(); };
        AccountTab.OnDownloadAndInstallRequested = () =>
        { ReportUpdateRequested("console", _consolePrincipal); _ = _updateService.DownloadAndInstallAsync(); };
        AccountTab.InstallsWhenDownloaded = () => _updateService.InstallsWhenDownloaded;
        AccountTab.IsUpdateScheduled = () => _updateScheduler?.IsArmed ?? false;
        AccountTab.UpdateFailureText = () => _updateService.FailureText;
        // Run last, once settings are loaded and every service exists.
        UpdateSettingsMode();
        UpdateCaptureEnabled();
    }
}
