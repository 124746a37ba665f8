/*
 * Startup, tray and exit logic for the main window, plus the bay's unlock bookkeeping.
 * OnSourceInitialized runs once the window has a native handle. It resumes interrupted update
 * work, clears what dead sessions left behind, reloads saved state, then builds the capture
 * intakes, overlay controllers, timers and heartbeat providers that the rest of the window uses.
 * ExitApplication tears that work down in a fixed order, blocking on async disposals through
 * BlockOnTeardown. NoteSessionEnding and RestartApplication share its _isExiting guard. The lock
 * helpers read and clear a shared set of unlock fields (staff grant, booking unlock, remote
 * unlock, grace), and PersistLockSession writes a snapshot of them whenever an unlock session
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WelmeTor.Models;
using Microsoft.Web.WebView2.Wpf;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Threading;
using WelmeTor.Dialogs;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using WinForms = System.Windows.Forms;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using WelmeTor.Services;
using System.Net.Http.Json;
using WelmeTor.Services.Video;
using WelmeTor.Services.Jallelia;
using WelmeTor.Services.ZaltaRia;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Services.Network;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Interop;
using System.Threading.Tasks;
using DrawingIcon = System.Drawing.Icon;
using SysSize = System.Drawing.Size;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs after the window's HWND exists, which the HwndSource hook further down needs. The
    /// cleanup steps come before anything that starts recording or capture intake.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs before the update scheduler and vendor updates resume below.
        WelmeTor.Services.AppUpdateService.CleanupOldDownloads();

        // Finish update work that was interrupted by the last restart.
        _updateScheduler?.ResumeAfterRestart();
        _vendorUpdates?.ResumeAfterRestart();

        // Before anything arms a new recording: kill ffmpeg processes a
        // crashed session left behind, so their segments aren't held locked.
        WelmeTor.Services.Video.FfmpegOrphanCleanup.KillOrphans();

        // Remnant recording folders from dead sessions.
        VideoRecordingManager.CleanupOrphanedTempFolders();

        // Persisted stores (cached assets, share spool, last capture, last shot) are reloaded
        // before hotkeys and video recording are armed a few lines later.
        WelmeTor.Services.CachedAssetStore.SweepAtStartup();
        WelmeTor.Services.Sharing.Api.ApiSharingService.RestoreQueueFromSpool();
        LastCaptureService.LoadPersisted();
        _lastShot = WelmeTor.Services.LastShotStore.Load();
        RegisterHotkeysFromSettings();
        _videoManager.StartIfEnabled();
        var settings = AppConfigurationService.GetSettings();
        // The returned task is not awaited, so startup carries on while it runs.
        _sponsoredHoleService.InitializeAsync();
        // The auto-trigger gets this window's Dispatcher and the settings snapshot read just
        // above; later settings changes are not pushed through this call.
        _autoTrigger = new AutoTriggerService(_videoManager, Dispatcher);
        _autoTrigger.ApplySettings(settings.AutoTrigger);
        // Rounds upload through whichever simulator resolver is currently active.
        _autoTrigger.RoundUploadResolver = ResolveActiveRoundUpload;
        // A specific round service can ask for its own uploader.
        _autoTrigger.RoundUploadForService = ResolveRoundUploadFor;
        // The first probe runs with initial: true; the 30-second timer below repeats it with
        // initial: false, so a simulator started after the app is still picked up.
        StartRoundServicesForDetectedPlatforms(initial: true);

        // A DispatcherTimer on this window's Dispatcher ticks on the UI thread at Background
        // priority, so the handler can touch window state without marshaling.
        _simulatorReprobeTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _simulatorReprobeTimer.Tick += (_, _) => StartRoundServicesForDetectedPlatforms(initial: false);
        _simulatorReprobeTimer.Start();

        // Re-check the runtime every minute.
        _runtimeCheckTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(60),
        };
        // CheckRuntime returns immediately once exiting has begun, so a tick that lands during
        // shutdown does nothing.
        _runtimeCheckTimer.Tick += (_, _) => CheckRuntime();
        _runtimeCheckTimer.Start();

        // Jallelia ball identification intake.
        _jalleliaIngest = new JalleliaIngestService(
            artifactOptionsProvider: () => ((App)Application.Current).CurrentSettings?.Artifacts
                                           ?? new ArtifactOptions(),
            locate: () => _jalleliaLocator.Resolve()?.ExePath,
            clock: () => DateTime.UtcNow,
            // How long the configured post-roll runs past the shot.
            postRollLeadProvider: () => TimeSpan.FromSeconds((((App)Application.Current).CurrentSettings
                                              ?.AutoTrigger ?? new AutoTriggerOptions()).PostRollSeconds));
        // The ingest is started before it is handed to the auto-trigger, so the trigger never sees
        // an unstarted intake.
        _jalleliaIngest.Start();
        if (_autoTrigger != null) _autoTrigger.JalleliaIngest = _jalleliaIngest;

        // ZaltaRia capture intake from its spool folder.
        _zaltariaCaptures = new ZaltaRiaCaptureCollector(
            artifactOptionsProvider: () => ((App)Application.Current).CurrentSettings?.Artifacts
                                           ?? new ArtifactOptions(),
            spoolRootProvider: ResolveZaltaRiaSpoolRoot,
            clock: () => DateTime.UtcNow);
        // Built the same way as the Jallelia intake: live settings providers, a spool-root
        // resolver, and a UTC clock.
        _zaltariaCaptures.Start();
        if (_autoTrigger != null) _autoTrigger.ZaltaRiaCaptures = _zaltariaCaptures;

        // Guest-monitor chips and their actions.
        var app = (App)Application.Current;
        // Callbacks are bundled into one actions object, so the overlay controller never
        // references this window directly; toggles use ?. and do nothing while their target is
        // null.
        _guestOverlay = new GuestOverlayController(new GuestOverlayActions(
                OnScreenshotHotkeyPressed,
                OnVideoHotkeyPressed,
                s => OpenLastCapture(s),
                s => ShowScorecard(s),
                () => OpenRoundPlayersDialog(),
                RestartGspConnect,
                GetGuestOverlayMenuState,
                ToggleGspConnectWindow: () => _gspConnect?.Toggle(),
            ToggleJalleliaWindow: () => _jalleliaLifecycle.WindowKeeper.Toggle(),
            BringGsproToFront: () => _gsproForeground?.BringToFrontNow(),
                OpenStaff: s => OpenStaffDoor(s, "chip menu"),
                SwitchMode: s => OpenModePicker(s),
                RestartApps: s => OpenRestartCard(s)),
            app.DisplayMonitor);

        // Practice mode: the coordinator turns the putting toggle into
        // GSPro key presses; the chips follow the practice selection.
        _puttingMode = new PuttingModeCoordinator(
            action => (action == PuttingModeAction.EnterPutting
                ? GsProKeySender.EnterPuttingMode()
                : GsProKeySender.LeavePuttingMode()) == GsProKeySender.SendResult.Sent,
            message => Dispatcher.BeginInvoke(
                () => NoticeToast.Show("Putting mode", message)));

        // The chips read the current practice slots through a provider; with no practice session
        // they get an empty collection instead of null.
        _practiceSelection.Changed += OnPracticeSelectionChanged;
        _practiceChips = new PracticeChipsController(
            _practiceSelection, _guestOverlay, app.DisplayMonitor,
            slots: () => _practiceSession?.CurrentSlots ?? [],
            onEdit: () => OpenRoundPlayersDialog());

        // Reconcile once now that every controller is armed.
        UpdateGuestOverlayVisibility();

        // Heartbeat blocks fed by this window.
        if (app.SubscriptionService is { } subscription)
        {
        // Every provider, and the taskbar and desktop services, are created only when the app has
        // a subscription service. Without one, _taskbarAutoHide and _windowsDesktop stay null,
        // which is why later code reaches them through ?.
        subscription.UsbDevicesProvider = _usbInventory.BuildBlock;
        subscription.LastDisplayEventProvider =
            () => ((App)Application.Current).DisplayMonitor?.LastRawEventUtc;
        subscription.LaunchMonitorProvider = _launchMonitor.BuildBlock;
        _taskbarAutoHide = new TaskbarAutoHideService();
        _taskbarAutoHide.SetDesired(app.CurrentSettings?.Kiosk.TaskbarAutoHide);
        _taskbarAutoHide.Start();
        // The desktop service takes the server clock and the stand-down state as delegates, so it
        // evaluates them when it runs rather than at construction.
        _windowsDesktop = new WindowsDesktopService(
            BookingService.ServerNowUtc, () => StandDownService.Standing);
        _windowsDesktop.SetOption(app.CurrentSettings?.Kiosk.DesktopOff);
        _windowsDesktop.Start();
        // Wired after both services exist; the taskbar service asks whether the desktop service
        // turned the desktop off, and reports false while that service is null.
        _taskbarAutoHide.DesktopIsOff = () => _windowsDesktop?.EndedByUs ?? false;
        // Any stand-down change makes the desktop service reconsider its state; the heartbeat can
        // also deliver a desktop window as JSON.
        StandDownService.Changed += _ => _windowsDesktop?.Reconsider();
        _heartbeat.DesktopWindowReceived += json => _windowsDesktop?.ApplyDelivered(json);
        subscription.KioskProvider = BuildKioskBlock;
        RegisterBaySoftwareProvider();
        subscription.VideoEncodersProvider = WelmeTor.Services.Video.HardwareEncoderProbe.BuildVideoEncodersBlock;
        subscription.HardwareProvider = HardwareInventory.BuildBlock;
        subscription.NetworkProvider = () => NetworkInventory.BuildBlock(ConfiguredNetworkHosts());
        // The projector block is only registered when projector control was created.
        if (_projectorControl is not null)
        {
            subscription.ProjectorStateProvider = _projectorControl.BuildBlock;
        }

        subscription.HotkeyStateProvider = _hotkeyState.BuildBlock;
        }

        // FromHwnd needs the handle that OnSourceInitialized guarantees. The hook is added before
        // the USB inventory starts, so device-change messages reach DeviceChangeHook from the
        // first scan on.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)
            ?.AddHook(DeviceChangeHook);
        _usbInventory.Start();
        // Only a licensed subscription sends a heartbeat right away; otherwise none is triggered
        // here.
        if (app.IsSubscriptionLicensed)
        {
            _heartbeat.TriggerImmediate();
        }

        // Staff are told about the recovery only when the app marked this launch as an automatic
        // restart.
        if (app.WasAutoRestarted)
        {
            Notify("WelmeTor", "Recovered from an unexpected error. Recording resumed.");
        }
    }

    /// <summary>
    /// Menu items are kept in fields so other code can enable or show them. Labels and visibility
    /// are refreshed in the Opening handler each time the menu is about to show.
    /// </summary>
    private void SetupTrayIcon()
    {
        _notifyIcon = new WinForms.NotifyIcon
        {
            Text = "WelmeTor",
            Visible = true
        };
        // Prefer the dedicated tray icon, falling back to the app icon.
        var lightBarIcon = Path.Combine(AppContext.BaseDirectory, "WelmeTor-tray.ico");
        var appIcon = Path.Combine(AppContext.BaseDirectory, "WelmeTor.ico");
        // Example: with no tray icon file, the app icon is used; if that file is also absent, the
        // branch below falls back to the stock application icon.
        var iconPath = File.Exists(lightBarIcon) ? lightBarIcon : appIcon;

        // Asking the icon file for SmallIconSize picks the frame that matches the current tray
        // icon size.
        var trayIconSize = WinForms.SystemInformation.SmallIconSize;
        _notifyIcon.Icon = File.Exists(iconPath)
            ? new DrawingIcon(iconPath, trayIconSize)
            : System.Drawing.SystemIcons.Application;

        // Restore our HWND as the long-lived menu can lose foreground activation.
        var menu = new WinForms.ContextMenuStrip();
        menu.Opening += (_, _) =>
        {
            // Reading Handle creates the menu's native window if needed; a zero handle skips the
            // foreground call.
            var hwnd = menu.Handle;
            if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
            if (_trayStaffItem is not null)
            {
                // The == true check treats a missing subscription service as not enrolled, which
                // gives the "Open console" label.
                _trayStaffItem.Text = ((App)Application.Current).SubscriptionService?.IsSubscriptionEnrolled == true
                    ? "Staff…"
                    : "Open console";
            }

            if (_trayConnectWindowItem is not null)
            {
                var connect = _gspConnect;
                // The Connect item is shown only while that app is running, and takes its label
                // from the same toggle the chip menu uses.
                _trayConnectWindowItem.Visible = connect is not null && connect.IsConnectRunning;
                if (connect is not null) _trayConnectWindowItem.Text = connect.ToggleLabel;
            }
            if (_trayJalleliaWindowItem is not null)
            {
                var toggleLabel = _jalleliaLifecycle.WindowKeeper.ToggleLabel;
                // A null toggle label means there is no launcher window to toggle, so the item is
                // hidden.
                _trayJalleliaWindowItem.Visible = toggleLabel != null;
                if (toggleLabel != null) _trayJalleliaWindowItem.Text = toggleLabel;
            }
        };
        _trayScreenshotItem = menu.Items.Add("Take Screenshot", null, (_, _) => OnScreenshotHotkeyPressed());
        _trayVideoItem = menu.Items.Add("Capture Video Clip", null, (_, _) => OnVideoHotkeyPressed());
        _trayViewLastItem = menu.Items.Add("View Last Shot", null, (_, _) => OpenLastCapture());
        // View Last Shot, View Scorecard and Check In start disabled, and Restart GSPro Connect
        // starts hidden.
        _trayViewLastItem.Enabled = false;
        _trayScorecardItem = menu.Items.Add("View Scorecard", null, (_, _) => ShowScorecard());
        _trayScorecardItem.Enabled = false;
        _trayIdentifyPlayersItem = menu.Items.Add("Check In", null, (_, _) => OpenRoundPlayersDialog());
        _trayIdentifyPlayersItem.Enabled = false;
        _trayRestartConnectItem = menu.Items.Add("Restart GSPro Connect", null, (_, _) => RestartGspConnect());
        _trayRestartConnectItem.Visible = false;
        // Staff's own way back to the window, the twin of the guest chip menu's.
        _trayConnectWindowItem = menu.Items.Add("Show GSPro Connect", null, (_, _) => _gspConnect?.Toggle());
        _trayConnectWindowItem.Visible = false;
        _trayJalleliaWindowItem = menu.Items.Add("Show Jallelia Launcher", null, (_, _) => _jalleliaLifecycle.WindowKeeper.Toggle());
        _trayJalleliaWindowItem.Visible = false;
        // WinForms turns an item whose text is "-" into a separator.
        menu.Items.Add("-");
        _trayStaffItem = menu.Items.Add("Staff…", null, (_, _) => OpenStaffDoor(null, "tray"));

        _notifyIcon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// A null principal grants everything, because both checks fall back to true. Example: a
    /// principal holding only Unenroll hides Bookings, Setup and Log, but keeps Config visible with
    /// unenroll-only access.
    /// </summary>
    private void ApplyConsolePermissions(PinPrincipal? principal)
    {
        _consolePrincipal = principal;
        var holdsConsole = principal?.Holds(PinPermission.Console) ?? true;
        var holdsUnenroll = principal?.Holds(PinPermission.Unenroll) ?? true;

        BookingsTabItem.Visibility = holdsConsole ? Visibility.Visible : Visibility.Collapsed;
        SetupTabItem.Visibility = holdsConsole ? Visibility.Visible : Visibility.Collapsed;
        ConfigTabItem.Visibility = holdsConsole || holdsUnenroll ? Visibility.Visible : Visibility.Collapsed;
        LogTabItem.Visibility = holdsConsole ? Visibility.Visible : Visibility.Collapsed;
        AccountTab.ConsolePrincipal = principal;
        ConfigTab.SetAccess(holdsConsole, holdsUnenroll);

        ConsoleWhoText.Text = principal is not null ? $"Signed in as {principal.Name}" : "";
        ConsoleWhoPanel.Visibility = principal is not null ? Visibility.Visible : Visibility.Collapsed;

        // If the tab that was selected has just been collapsed, selection moves to the Status tab
        // so a hidden tab is never left showing.
        if (MainTabControl.SelectedItem is TabItem { Visibility: not Visibility.Visible })
            MainTabControl.SelectedItem = StatusTabItem;

        RefreshConsoleHeader();
    }

    private void OnUpdateReady()
    {
        // Invoke runs on the UI thread and blocks the calling thread until the notice has been
        // raised. Example: LatestAppVersion "v" gives "Update v is ready…"; a null or empty
        // version gives "An update is ready…".
        Dispatcher.Invoke(() =>
        {
            // A scheduled update already told staff about itself.
            if (_updateScheduler?.IsArmed == true) return;
            Notify("WelmeTor",
                $"{(((App)Application.Current).SubscriptionService?.LatestAppVersion is { Length: > 0 } v ? $"Update {v}" : "An update")} is ready to install. Staff can install it from Staff controls.");
        });
    }

    // Blocks on an async teardown with no synchronization context, so its
    // continuations don't need the dispatcher being blocked.
    private static void BlockOnTeardown(string what, Func<ValueTask> start)
    {
        // The caller's context is saved and always restored in finally, so the dispatcher's
        // context is back after the teardown even if it throws.
        var savedContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            // GetResult rethrows the teardown's exception; it is caught and logged so one failed
            // teardown does not stop the rest of the exit sequence.
            start().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            App.Log("Exit", $"{what} teardown failed: {ex.Message}");
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(savedContext);
        }
    }

    /// <summary>
    /// Exits the app: stops the timers and background work this window started, lets the share
    /// spool and the capture intake finish, takes the tray icon down and shuts the application
    /// down (finishing without the dispatcher when Shutdown throws).
    /// </summary>
    private void ExitApplication()
    {
        // _isExiting is shared with NoteSessionEnding and RestartApplication, and makes each of
        // them run once. Once NoteSessionEnding has run, this method returns here without doing
        // anything.
        if (_isExiting) return;
        _isExiting = true;
        _closing = true;
        App.LogAlways("Exit", "exiting");
        _heartbeat.Stop();
        _bookingService.Stop();
        _healthTimer.Stop();
        _statusResetTimer.Stop();
        _simulatorReprobeTimer?.Stop();
        _runtimeCheckTimer?.Stop();
        _aheadTakeTimer?.Stop();
        CloseStaffControls("the app is exiting");
        // An open lock window is force-closed with the actor "app_exit" and the reference is
        // cleared.
        if (_activeLockWindow is { } standing)
        {
            standing.TeardownActor = "app_exit";
            standing.ForceClose();
            _activeLockWindow = null;
        }
        foreach (var round in _roundServices) round.Stop();
        _hotkeyService.Dispose();
        _videoManager.StopAndCleanup();
        _keepRunning?.Dispose();
        _oneCopy?.Dispose();
        _taskbarAutoHide?.Dispose();
        _projectorControl?.Dispose();
        // The blocking teardowns run one after another on this thread: both intakes first, then
        // the share spool wait, then the outbox flush.
        if (_jalleliaIngest is { } ingest) BlockOnTeardown("Jallelia intake", ingest.DisposeAsync);
        if (_zaltariaCaptures is { } captures) BlockOnTeardown("ZaltaRia intake", captures.DisposeAsync);
        WelmeTor.Services.Sharing.Api.ApiSharingService.NoteDeferredQueueAtExit();
        BlockOnTeardown("share spool", WaitForShareSpoolOnExit);
        WelmeTor.Services.BayEventOutbox.FlushToDisk();
        // The icon is hidden before it is disposed, so it is removed from the notification area at
        // once.
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        try
        {
            // If Shutdown throws, the app exits through ExitWithoutDispatcher with that exception
            // instead.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ((App)Application.Current).ExitWithoutDispatcher(ex);
        }
    }

    /// <summary>
    /// A shorter exit path: it sets the exit flags, stops the heartbeat, bookings and simulator
    /// reprobe, and persists the share queue and event outbox. Because _isExiting is now set, later
    /// calls to ExitApplication, RestartApplication, CheckRuntime and PersistLockSession return
    /// early.
    /// </summary>
    internal void NoteSessionEnding()
    {
        if (_isExiting) return;
        _isExiting = true;
        _closing = true;
        _heartbeat.Stop();
        _bookingService.Stop();
        _simulatorReprobeTimer?.Stop();
        WelmeTor.Services.Sharing.Api.ApiSharingService.NoteDeferredQueueAtExit();
        WelmeTor.Services.BayEventOutbox.FlushToDisk();
    }

    private void RestartApplication(string reason)
    {
        // Checked before asking for a relaunch, so no relaunch is requested once an exit is
        // already under way.
        if (_isExiting) return;
        App.LogAlways("Exit", $"restart requested ({reason}) — exiting to relaunch");
        ((App)Application.Current).RequestRelaunchOnExit(reason);
        ExitApplication();
    }

    // Watches for a runtime replaced under the running process; the verdict
    // logic lives in the runtime-loss observer.
    private void CheckRuntime()
    {
        if (_isExiting) return;
        try
        {
            // Checks the assemblies behind object and WPF's Window, then passes both results to
            // the runtime-loss observer for a verdict.
            var line = new[]
            {
                WelmeTor.Services.RuntimeIntegrity.Check(typeof(object)),
                WelmeTor.Services.RuntimeIntegrity.Check(typeof(System.Windows.Window)),
            };
            var verdict = _runtimeLoss.Observe(line);
            // Logs only when the verdict changes, so an unchanged verdict every minute stays out
            // of the log.
            if (verdict != _lastRuntimeVerdict)
            {
                App.LogAlways("Runtime", $"{line[0]}; {line[1]} - {verdict.ToString().ToLowerInvariant()}");
                _lastRuntimeVerdict = verdict;
            }
            if (verdict != WelmeTor.Services.RuntimeVerdict.Restart) return;
            // The relaunch waits while the bay is busy.
            var reason = _bayActivity.BusyReason(WelmeTor.Services.BayBusyTier.Minimal);
            if (reason != null)
            {
                if (reason != _runtimeRestartHeldFor) App.LogAlways("Runtime", $"restart held: {reason}");
                _runtimeRestartHeldFor = reason;
                return;
            }
            RestartApplication("runtime_replaced");
        }
        catch (Exception ex) { App.LogAlways("Runtime", $"check failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    // The booking unlock holds only for the same booking and the same PIN;
    // a PIN issued after the unlock is adopted without re-locking.
    private bool UnlockMemoHolds(BookingInfo booking)
    {
        // A different booking id always fails. Example: unlocked booking 7 with no PIN, now seen
        // with PIN "4821": the held PIN is empty, so "4821" is adopted and true is returned. Held
        // "1234" against "5678" returns false. Two null PINs compare as "" == "" and hold.
        if (_unlockedBookingId != booking.Id) return false;
        var heldPin = _unlockedBookingPin ?? "";
        var bookingPin = booking.BookingPin ?? "";
        if (heldPin == bookingPin) return true;
        if (heldPin.Length > 0) return false;
        _unlockedBookingPin = booking.BookingPin;
        App.Log("BookingLock", $"Booking PIN minted after the bay was already unlocked (id={booking.Id}) — installing without re-locking");
        return true;
    }

    /// <summary>
    /// True while a staff grant stands, or a remote unlock has not yet expired by the server clock.
    /// </summary>
    private bool UnlockStands =>
        _simLockUnlockGrant
        || (_remoteUnlockExpiresUtc is { } remoteUntil && BookingService.ServerNowUtc() < remoteUntil);

    /// <summary>
    /// True for a staff-choice grant that has an expiry and does not yield, or for a remote unlock
    /// that is not tied to a booking.
    /// </summary>
    private bool SupersedingUnlock =>
        (_simLockUnlockGrant && _simLockGrantKind == GrantExpiryKind.StaffChoice
                             && _simLockGrantExpiresUtc.HasValue && !_simLockGrantYields)
        || (_remoteUnlockExpiresUtc.HasValue && !_remoteUnlockUntilBooking);

    /// <summary>
    /// A remote lock binds only while it is undismissed, not yet expired by the server clock, and
    /// not covered by a SimLock stand-down.
    /// </summary>
    private bool HoldInForce =>
        _remoteLock is { } hold
        && !_remoteLockDismissed
        && BookingService.ServerNowUtc() < hold.ExpiresAtUtc
        && !StandDownService.Covers(StandDownKey.SimLock);

    private void RevokeUnlockGrants(string cause, bool windowStood = false, bool? projector = null)
    {
        // The session counts as having stood if a staff grant was active or the caller says a
        // window stood. It is read before ClearStaffGrant resets the grant flag.
        var stood = _simLockUnlockGrant || windowStood;
        // This handles a let-in scheduled for its time; ClearStaffGrant handles the other let-in
        // kind (AtItsTime false).
        if (_letInAhead is { AtItsTime: true } letIn)
        {
            App.Log("BookingLock", $"The let-in arranged for booking {letIn.BookingId} is cancelled: {cause}");
            SetLetInAhead(null);
        }
        ClearStaffGrant();
        _unlockedBookingId = null;
        _unlockedBookingPin = null;
        _relockGraceUntil = null;
        _remoteUnlockThroughBooking = false;
        _remoteUnlockThroughActionId = null;
        EndUnlockSession(cause, stood, projector);
    }

    private void ClearStaffGrant(bool bookingTookBay = false)
    {
        // The reason passed on depends on whether a booking took the bay or the staff unlock
        // simply ended.
        EndOwnUnlockId(bookingTookBay ? "a booking took the bay" : "the staff unlock is over at the bay", bookingTookBay);
        if (_letInAhead is { AtItsTime: false } letIn)
        {
            EntryEndedAtBay(letIn.LetInId, bookingTookBay);
            SetLetInAhead(null);
        }
        _simLockGrantUnderBookingId = null;
        _simLockUnlockGrant = false;
        _simLockGrantExpiresUtc = null;
        _simLockGrantKind = GrantExpiryKind.None;
        _simLockGrantYields = false;
    }

    // The unlock standing right now, as reported in lock events.
    private (string Title, DateTime? Until)? DescribeStandingUnlock()
    {
        // The first match wins, in this order: lock window up (nothing), remote window, staff
        // grant, booking unlock, then a relock grace that has not yet passed. Example: a remote
        // window and a staff grant together are reported as "remote_window".
        if (_activeLockWindow is not null) return null;
        if (_remoteUnlockExpiresUtc is { } remoteUntil) return ("remote_window", remoteUntil);
        if (_simLockUnlockGrant)
        {
            return (_simLockGrantKind == GrantExpiryKind.ManualPin ? "manual_pin" : "staff_unlock", _simLockGrantExpiresUtc);
        }
        if (_unlockedBookingId.HasValue) return ("booking_unlock", null);
        if (_relockGraceUntil is { } graceUntil && BookingService.ServerNowUtc() < graceUntil)
        {
            return ("lock_after", graceUntil);
        }
        return null;
    }

    private static Dictionary<string, object>? LockEventContext(
        (string, DateTime?)? ended,
        string? purpose = null,
        RemoteLockActions? actions = null,
        string? actionId = null,
        string? mode = null)
    {
        // Only values that are present get a key. Example: ended ("staff_unlock", null) with no
        // other arguments gives just "ended", plus whatever WithActionId adds for the action id.
        var context = new Dictionary<string, object>();
        if (mode != null) context["mode"] = mode;
        var normalizedPurpose = StaffUnlockOptionsRules.NormalizePurpose(purpose);
        if (normalizedPurpose != null) context["purpose"] = normalizedPurpose;
        if (actions?.Projector is { } projector) context["projector"] = projector;
        if (actions?.Simulator is { } simulator) context["simulator"] = simulator;
        if (actions?.LaunchMonitor is { } launchMonitor) context["launch_monitor"] = launchMonitor;
        if (ended is { } endedUnlock)
        {
            context["ended"] = endedUnlock.Item1;
            if (endedUnlock.Item2 is { } endedExpires)
            {
                context["ended_expires_at"] = WireTime.Iso(endedExpires);
            }
        }
        HeartbeatBlockRules.WithActionId(context, actionId);
        // An empty context comes back as null rather than as an empty dictionary.
        return context.Count > 0 ? context : null;
    }

    private void EndUnlockSession(string cause, bool stood, bool? projector = null)
    {
        // Pending and session use options and the admit-next-booking state are always cleared;
        // logging and the projector are touched only when an unlock actually stood.
        _pendingUseOptions = null;
        _lockSessionUseOptions = null;
        _admitNextBookingBy = null;
        _admitNextBookingActionId = null;
        if (stood)
        {
            App.Log("BookingLock", $"Unlock ended ({cause})");
            _projectorControl?.OnUnlockEnded(cause, projector);
        }
        PersistLockSession();
    }

    private void PersistLockSession()
    {
        // No snapshot is written once exiting has begun, which leaves the last one written before
        // exit in place.
        if (_isExiting) return;
        // A saved session still waiting to be restored must not be overwritten.
        if (_lockSessionToRestore is not null && !_lockSessionRestoreDone) return;
        // The projector is told whether an unlock stands only after any saved session has been
        // restored.
        if (_lockSessionRestoreDone)
        {
            _projectorControl?.NoteUnlockStands(UnlockStands);
        }

        // While a lock window is up, the unlock fields are written as null or false, so a restored
        // session cannot bring back an unlock the lock window had replaced.
        var noLockWindow = _activeLockWindow is null;
        var staffGrant = noLockWindow && _simLockUnlockGrant;
        string? grantKind = !staffGrant
            ? null
            : _simLockGrantKind switch
            {
                GrantExpiryKind.ManualPin => "manual_pin",
                GrantExpiryKind.StaffChoice => "staff_choice",
                _ => null,
            };

        // The booking PIN is stored only as a hash. A dismissed remote lock is recorded by its
        // UpdatedAtUtc. _lockSessionWritten is passed by ref, so the store can update it.
        LockSessionStore.Write(new LockSessionRecord(
                WireTime.Iso(BookingService.ServerNowUtc()),
                _activeBooking?.Id,
                noLockWindow ? _unlockedBookingId : null,
                noLockWindow && _unlockedBookingId.HasValue ? LockSessionRecord.HashPin(_unlockedBookingPin) : null,
                staffGrant,
                staffGrant && _simLockGrantExpiresUtc is { } grantUntil ? WireTime.Iso(grantUntil) : null,
                grantKind,
                noLockWindow ? _admitNextBookingBy : null,
                noLockWindow && _relockGraceUntil is { } graceUntil ? WireTime.Iso(graceUntil) : null,
                staffGrant ? _lockSessionUseOptions : null,
                _remoteLockDismissed && _remoteLock?.UpdatedAtUtc is { } dismissedAt ? WireTime.Iso(dismissedAt) : null,
                staffGrant && _simLockGrantYields,
                noLockWindow && _admitNextBookingBy != null ? _admitNextBookingActionId : null),
            ref _lockSessionWritten);
    }
}
