/*
 * Opens the round check-in dialogs on every monitor, builds the GSPro service chain, and registers
 * the bay-software and round services that feed the subscription service. OpenRoundPlayersDialog
 * works out the roster and creates one RoundCheckInSession that all dialogs in the set share.
 * Closing any dialog closes the whole set through OnRoundDialogClosed and
 * CloseRoundPlayersDialogs, and the _closingRoundPlayersDialogSet flag stops that from
 * re-entering. BuildGsProServices runs once and links the monitor, controller, connect, foreground
 * and player-sync services through delegates. Each shot trigger from a round service updates
 * _lastShot, which the bay-software provider reads every time it builds a block.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using GspTools.Host;
using QRCoder;
using WelmeTor.Dialogs;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Sharing.Api;
using RenriVex.Core;
using GspTools.Core.Services;
using GspTools.Core.Models;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Windows.Media.Animation;
using Media = System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Screen = System.Windows.Forms.Screen;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using SelraVik.Host;
using Button = System.Windows.Controls.Button;
using Binding = System.Windows.Data.Binding;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListView = System.Windows.Controls.ListView;
using StackPanel = System.Windows.Controls.StackPanel;
using Thickness = System.Windows.Thickness;
using TextWrapping = System.Windows.TextWrapping;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using RadioButton = System.Windows.Controls.RadioButton;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Keys = System.Windows.Forms.Keys;
using RegistryHive = Microsoft.Win32.RegistryHive;
using RegistryKey = Microsoft.Win32.RegistryKey;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Orientation = System.Windows.Controls.Orientation;
using RegistryView = Microsoft.Win32.RegistryView;
using Separator = System.Windows.Controls.Separator;
using Size = System.Windows.Size;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using RoutedPropertyChangedEventArgs = System.Windows.RoutedPropertyChangedEventArgs<object>;
using TextAlignment = System.Windows.TextAlignment;
using StringFormat = System.Drawing.StringFormat;
using Bitmap = System.Drawing.Bitmap;
using Exception = System.Exception;
using FontFamily = System.Windows.Media.FontFamily;
using GridViewColumn = System.Windows.Controls.GridViewColumn;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Brushes = System.Windows.Media.Brushes;

namespace WelmeTor.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Opens the Round Players dialog on every monitor over
    /// <paramref name="playerSlots"/>, the roster captured at the trigger.
    /// Null reopens over the practice session or round currently in progress
    /// (tray / hotkey replay); dialogs already open are updated instead.
    /// </summary>
    internal void OpenRoundPlayersDialog(IReadOnlyList<RoundPlayerSlot>? playerSlots = null)
    {
        // When there is no subscription service the method returns without opening anything or
        // notifying, because both the session and the dialogs need that service.
        if (Application.Current is not App app || app.SubscriptionService is null) return;

        // The roster comes from the first available source: the roster the caller passed, then the
        // slots of an active practice session, then the active round upload's slots, and otherwise
        // an empty list. For example, a tray replay (null) during practice uses the practice
        // slots.
        var slots = playerSlots
            ?? (_practiceSession is { IsActive: true } practiceActive ? practiceActive.CurrentSlots : null)
            ?? ResolveActiveRoundUpload()?.CurrentPlayerSlots ?? Array.Empty<RoundPlayerSlot>();
        // With an empty roster nothing opens and the user is asked to start a round.
        if (slots.Count == 0)
        {
            Notify("WelmeTor", "No round is in progress right now — start a round first.");
            return;
        }

        // A roster from the caller means an automatic trigger. A null call is a manual replay, and
        // when dialogs are already open it only refreshes them instead of rebuilding the set.
        var autoTriggered = playerSlots is not null;
        var hadOpenRoundPlayersDialogs = _roundPlayersDialogs.Any(d => d.IsLoaded);
        // Manual replay over an open set: the shared session gets the new roster, every loaded
        // dialog redraws it, and the first loaded dialog is brought to the front.
        if (!autoTriggered && hadOpenRoundPlayersDialogs)
        {
            _roundCheckInSession?.UpdateRoster(slots);
            foreach (var d in _roundPlayersDialogs.Where(d => d.IsLoaded))
                d.UpdatePlayers(slots);
            _roundPlayersDialogs.FirstOrDefault(d => d.IsLoaded)?.Activate();
            return;
        }
        // An automatic trigger that finds dialogs still open closes the old set first. That also
        // disposes the old check-in session before the new one is made.
        if (hadOpenRoundPlayersDialogs)
        {
            App.Log("RoundStart", "Closing stale players dialog set before opening new round popup");
            CloseRoundPlayersDialogs();
        }

        var isPractice = _practiceSession is { IsActive: true };
        Dictionary<int, SgtCandidate>? sgtCandidates = null;
        // The SGT lookup runs only for real rounds. If it throws, the error is logged and
        // sgtCandidates stays null, so the dialogs still open, just without SGT candidates.
        if (!isPractice)
        {
            try
            {
                sgtCandidates = ResolveSgtCandidates(slots);
                if (sgtCandidates.Count > 0)
                    App.Log("RoundStart", $"SGT check-in offered for {sgtCandidates.Count} slot(s): " +
                        string.Join(", ", sgtCandidates.Select(kv => $"slot{kv.Key}={kv.Value.SgtUsername}")));
            }
            catch (Exception ex) { App.Log("RoundStart", "SGT candidate lookup failed: " + ex.Message); }
        }

        // The provider captures the round's source id at opening. It returns null once the
        // practice session or upload points at a different round, so a late check-in never picks
        // up a later round's server id.
        Func<int?> resolveServerRoundId;
        if (isPractice)
        {
            var practiceSourceId = _practiceSession!.SourceRoundId;
            resolveServerRoundId = () =>
            {
                var practice = _practiceSession;
                if (practice is null || practice.SourceRoundId != practiceSourceId) return null;
                return practice.ServerRoundId;
            };
        }
        else
        {
            var upload = ResolveActiveRoundUpload();
            var sourceRoundId = upload?.SourceRoundId;
            // The upload is captured now, but ServerRoundId is read each time the provider is
            // called, not at opening.
            resolveServerRoundId = () => sourceRoundId is not null && upload is { } u && u.SourceRoundId == sourceRoundId
                ? u.ServerRoundId
                : null;
        }

        // Any previous session is disposed before it is replaced. The new session is the single
        // one that every dialog opened below shares.
        _roundCheckInSession?.Dispose();
        _roundCheckInSession = new RoundCheckInSession(
            app.RoundGuests,
            app.SubscriptionService,
            slots,
            isPractice,
            slotBase: 100,
            roundIdProvider: resolveServerRoundId);

        var screens = Screen.AllScreens;
        App.Log("RoundStart", $"Opening players dialog for {slots.Count} player(s) on {screens.Length} monitor(s)");

        if (!isPractice)
        {
            // Repeated names are only logged here; the log text records that the dialog shows the
            // warning and does not close itself.
            var sharedNames = SharedPlayerNames.Find(slots);
            if (sharedNames is { Count: > 0 })
                App.Log("RoundStart",
                    "Shared player name(s) — dialog shows the warning and will not close itself: " +
                    string.Join(", ", sharedNames.Select(s => $"\"{s.Name}\" x{s.Count}")));
        }

        // One dialog per monitor, all built over the same session, slots and candidates. The four
        // handlers hooked here are removed again in OnRoundDialogClosed.
        foreach (var screen in screens)
        {
            var dialog = new RoundPlayersDialog(
                app.RoundGuests,
                app.SubscriptionService,
                _roundCheckInSession,
                slots,
                isPractice,
                sgtCandidates);
            dialog.AutoCloseCancelledByUser += OnRoundDialogAutoCloseCancelled;
            dialog.ChangePlayersInGsProRequested += OnChangePlayersInGsProRequested;
            dialog.Closing += OnGuestWindowClosing;
            dialog.Closed += OnRoundDialogClosed;
            // Open flight runs from the matching monitor's chip footprint.
            if (ChipTargetOnScreen(screen) is var (openChip, openOrigin))
            {
                dialog.OpenFlightOrigin = openOrigin;
                dialog.OpenFlightLaunched = openChip.PlayLandingPulse;
            }
            _roundPlayersDialogs.Add(dialog);
            ShowRoundDialogOnScreen(dialog, screen);
        }
    }

    /// <summary>
    /// Centers the dialog on the given monitor and passes NotifyPlacementSettled as the callback
    /// for when placement settles.
    /// </summary>
    internal static void ShowRoundDialogOnScreen(RoundPlayersDialog dialog, Screen screen)
    {
        ScreenPlacement.ShowCenteredOnScreen(dialog, screen, dialog.NotifyPlacementSettled, "RoundStart");
    }

    // The chip on this monitor plus its icon footprint centre (physical
    // points) — the launch origin of the close flight.
    private (GuestOverlayIconWindow Chip, System.Drawing.Point IconCenter)? ChipTargetOnScreen(Screen screen)
    {
        // Returns null when there is no overlay, no chip on that monitor, or the chip's rectangle
        // is empty. The centre uses integer halves: a rect at Left 100, Width 51 gives x = 100 +
        // 25 = 125.
        var chip = _guestOverlay?.ChipOnScreen(screen);
        var rect = chip?.CurrentPhysicalRect() ?? System.Drawing.Rectangle.Empty;
        if (chip is null || rect.IsEmpty) return null;
        return (chip, new System.Drawing.Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2));
    }

    private void OnGuestWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Does nothing when another handler already cancelled the close or the window has no
        // handle yet. Otherwise it flies the window toward the chip on its own monitor and pulses
        // the chip when the flight lands.
        if (e.Cancel || sender is not Window window) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        if (ChipTargetOnScreen(Screen.FromHandle(hwnd)) is var (chip, target))
            WindowFlightAnimation.TryPlayMinimizeTo(window, target, () => chip.PlayLandingPulse());
    }

    private void OnRoundDialogClosed(object? sender, EventArgs e)
    {
        if (sender is RoundPlayersDialog dialog)
        {
            // Removes all four handlers hooked at opening, then drops the dialog from the tracked
            // set.
            dialog.Closed -= OnRoundDialogClosed;
            dialog.Closing -= OnGuestWindowClosing;
            dialog.AutoCloseCancelledByUser -= OnRoundDialogAutoCloseCancelled;
            dialog.ChangePlayersInGsProRequested -= OnChangePlayersInGsProRequested;
            _roundPlayersDialogs.Remove(dialog);
        }

        // Closing any single dialog closes the rest of the set. While CloseRoundPlayersDialogs is
        // running, the flag stops each Closed event from starting another pass.
        if (!_closingRoundPlayersDialogSet)
            CloseRoundPlayersDialogs();
    }

    private void OnChangePlayersInGsProRequested(object? sender, EventArgs e)
    {
        App.Log("RoundStart", "Fix players in GSPro pressed — closing check-in, opening Settings > PLAYERS");
        CloseRoundPlayersDialogs();
        // Runs off the UI thread. After a 400 ms delay it brings GSPro to the front through the
        // dispatcher, then opens GSPro's players screen. A failed outcome is logged and shown
        // through Notify, marshalled back to the UI thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(400)).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() => _gsproForeground?.BringToFrontNow());
            var outcome = await _gsproPlayersScreen.OpenAsync().ConfigureAwait(false);
            App.Log("RoundStart", "Fix players in GSPro: " + outcome.Detail);
            if (!outcome.Succeeded)
                Dispatcher.BeginInvoke(new Action(() =>
                    Notify("WelmeTor", "Couldn't open GSPro's player list: " + outcome.Detail + ".")));
        });
    }

    private void OnRoundDialogAutoCloseCancelled(object? sender, EventArgs e)
    {
        // Passes one dialog's cancelled auto-close on to every other loaded dialog, skipping the
        // sender itself.
        foreach (var dialog in _roundPlayersDialogs)
        {
            if (dialog != sender && dialog.IsLoaded)
                dialog.CancelAutoCloseFromPeer();
        }
    }

    private void CloseRoundPlayersDialogs()
    {
        // The flag is set before any Close so OnRoundDialogClosed does not recurse. The ToList
        // copy is needed because each Closed event removes its dialog from the list during the
        // loop.
        _closingRoundPlayersDialogSet = true;
        try
        {
            foreach (var d in _roundPlayersDialogs.ToList())
            {
                if (d.IsLoaded)
                    d.Close();
            }

            // Clear also drops dialogs that were never loaded and so never raised Closed.
            _roundPlayersDialogs.Clear();
        }
        finally
        {
            _closingRoundPlayersDialogSet = false;
        }

        // The shared session is disposed only after every dialog has closed.
        _roundCheckInSession?.Dispose();
        _roundCheckInSession = null;
    }

    /// <summary>
    /// Resolves SGT candidates for the round's roster — each slot whose name
    /// matches a GSP player with a usable uid — from a fresh PlayerSession
    /// over the shared GSP config. Empty when none match.
    /// </summary>
    internal static Dictionary<int, SgtCandidate> ResolveSgtCandidates(IReadOnlyList<RoundPlayerSlot> playerSlots)
    {
        // A throwaway PlayerSession that exists only for this lookup; the using declaration
        // disposes it when the method returns.
        var candidates = new Dictionary<int, SgtCandidate>();
        using var session = new PlayerSession(
            settings: null,
            playerService: null,
            monitor: null);
        session.Load(null);
        // Names are de-duplicated case-insensitively before the lookup, but each slot is then
        // checked on its own, so two slots with the same matching name each get a candidate keyed
        // by their slot number.
        var names = playerSlots.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var players = session.FindByNames(names);
        foreach (var slot in playerSlots)
        {
            // Only players with a positive uid qualify; the uid is passed on as its decimal
            // string.
            if (players.TryGetValue(slot.Name, out var player) && player.uid > 0)
                candidates[slot.Slot] = new SgtCandidate(player.Name, player.uid.ToString());
        }
        return candidates;
    }

    // Runs on a display-layout event; skipped while the display monitor is
    // still within its settle window.
    private void OnDisplayLayoutChangedForGsproLaunch(Services.Display.DisplayTopologySnapshot snapshot)
    {
        // Does nothing without a launch applier or while the display monitor is still settling.
        // Otherwise it refreshes a running GSPro or applies the launch settings with true, in both
        // cases on the thread pool.
        var launch = _gsproLaunch;
        if (launch is null) return;
        if (((App)Application.Current).DisplayMonitor?.IsWithinSettleWindow() == true) return;
        if (_gsProMonitor?.IsRunning == true)
            _ = Task.Run(launch.Refresh);
        else
            _ = Task.Run(() => launch.Apply(true));
    }

    private void BuildGsProServices()
    {
        // Runs once; _gsProMonitor acts as the built marker, so later calls return at once.
        if (_gsProMonitor is not null) return;

        // The shared file monitor feeds the booking player session. The process monitor then
        // starts polling every two seconds, and the connect service is built over that monitor and
        // the reset service.
        _sharedFileMonitor = new SharedFileMonitor(msg => App.Log("GspFileMonitor", msg));
        _bookingPlayerSession = new PlayerSession(
            settings: null,
            playerService: null,
            monitor: _sharedFileMonitor);
        _gsProMonitor = new GsProProcessMonitor(detector: null);
        _gsProMonitor.StartAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
        _gsProController = new GsProProcessController(detector: null);
        _gsProConnectReset = new GsProConnectResetService();
        _gspConnect = new GspConnectService(_gsProMonitor, _gsProConnectReset);
        _gspConnect.Start();
        // Both the connect service and the Jallelia window keeper report put-away events to the
        // foreground service, each tagged with its own source name.
        _gsproForeground = new GsproForegroundService(() => SimulatorStandDown.Held);
        _gspConnect.AfterPutAway = wasForeground => _gsproForeground.AfterPutAway("gspconnect", wasForeground);
        _jalleliaLifecycle.WindowKeeper.AfterPutAway = wasForeground =>
            _gsproForeground.AfterPutAway("jallelia_launcher", wasForeground);
        _gsproForeground.Start();
        _playerSync = new GspPlayerSyncService(
            _bookingPlayerSession,
            _gsProMonitor,
            _gsProController,
            _sharedFileMonitor);
        // The player sync reads the track setting at call time and hands GSPro bounce and relaunch
        // off to the Jallelia lifecycle.
        _playerSync.TrackSettingProvider = () => ((App)Application.Current).CurrentSettings?.Gspro?.Track;
        _playerSync.AfterGsproClosedForBounce = _jalleliaLifecycle.StopForBounceAsync;
        _playerSync.BeforeGsproRelaunch = _jalleliaLifecycle.StartBeforeGsproRelaunchAsync;
        // ModeStartup overlays the app-mode decision on the stored startup
        // values.
        _gsproLaunch = new GsproLaunchApplier(null, null)
        {
            ModeStartup = today => AppModeWindowRules.StartupFor(
                _appMode.InForceAnyThread, ModeWindowEntries(), today),
        };
        _gsproForeground.ModeBringToFront = today => AppModeWindowRules.BringToFrontFor(
            _appMode.InForceAnyThread, ModeWindowEntries(), today);
        // Attaches the shared applier, connect, foreground and keep-running services to the player
        // sync, so it uses the same instances as the rest of the window.
        _playerSync.LaunchApplier = _gsproLaunch;
        // Each GSPro start is recorded under the app mode in force at that moment and whether the
        // GSPro startup settings apply.
        _playerSync.GsproStarted = () => _startRecords.Started("gspro", StartsUnder("gspro", _appMode.InForceAnyThread, GsproStartupApplies()));
        _playerSync.Connect = _gspConnect;
        _playerSync.Foreground = _gsproForeground;
        _playerSync.KeepRunning = _keepRunning;
        // Re-fit GSPro when the display layout changes.
        if (((App)Application.Current).DisplayMonitor is { } displays)
            displays.DisplayConfigurationChanged +=
                OnDisplayLayoutChangedForGsproLaunch;

        // Initial write, off the UI thread.
        _ = Task.Run(_gsproLaunch.Refresh);

        // Round defaults, refreshed once at startup.
        var roundDefaultsApplier = new GsproRoundDefaultsApplier(null, null, null);
        // The applier is attached to the player sync before its first refresh is started on the
        // thread pool.
        _playerSync.RoundDefaultsApplier = roundDefaultsApplier;
        _ = Task.Run(roundDefaultsApplier.Refresh);

        // GSPro license, shared by the player sync, remote diagnostics and
        // the account tab.
        var gspLicense = new GsproLicenseService();
        // One license service instance is given to the player sync, to remote diagnostics when
        // present, and to the account tab.
        _playerSync.License = gspLicense;
        if (_remoteDiagnostics is not null) _remoteDiagnostics.GsproLicense = gspLicense;
        AccountTab.BindGsproLicense(gspLicense);
        if (((App)Application.Current).SubscriptionService is { } subscription)
        {
            // The GSPro state block is built by the player sync whenever the subscription service
            // asks for it.
            subscription.GsproStateProvider = () => _playerSync.BuildGsproStateBlock();
        }
        // The tray restart-connect item is shown only after the connect service exists.
        if (_trayRestartConnectItem is not null) _trayRestartConnectItem.Visible = true;
    }

    /// <summary>
    /// Registers the bay-software block provider with the subscription
    /// service: one <see cref="IBaySoftwareSource"/> per platform on the bay,
    /// plus the configured simulator token (read once and cached; a failed
    /// read is logged and retried on a later call). A no-op without a
    /// subscription service.
    /// </summary>
    private void RegisterBaySoftwareProvider()
    {
        // With no subscription service the method does nothing, not even the token read.
        var app = (App)Application.Current;
        if (app.SubscriptionService is null) return;
        // The simulator token is read only while it is null. A failed read is logged and leaves it
        // null, so the next call tries again.
        if (_configuredSimulatorToken is null)
        {
            try
            {
                _configuredSimulatorToken = BaySoftwareIds.SimulatorProductId(
                    AppConfigurationService.GetSettings().GameSetup.Simulator);
            }
            catch (Exception ex)
            {
                App.Log("BaySoftware", "configured platform not read: " + ex.Message);
            }
        }
        var sources = new List<IBaySoftwareSource>();
        // The GSPro source is added only after BuildGsProServices has created the monitor and
        // controller. Whether GSPro is managed is evaluated per call from the current booking
        // options.
        if (_gsProMonitor is not null && _gsProController is not null)
            sources.Add(new GsProSoftwareSource(
                _gsProMonitor, _gsProController,
                () => BayAppLifecyclePolicy.GsproManaged(CurrentBookingOptions())));
        // ZaltaRia is added only when it was detected on the bay; the Jallelia source is added on
        // every call.
        if (_detectedPlatforms.Contains(SimulatorType.ZaltaRia))
            sources.Add(new ZaltaRiaSoftwareSource(new RenriVex.Host.ZaltaRiaProcessDetector("ZaltaRia")));
        sources.Add(new JalleliaSoftwareSource(_jalleliaHealth, _jalleliaLifecycle));
        // The provider is the BuildBlock method. The lambdas read _lastShot and the server clock
        // each time a block is built, not once at registration.
        app.SubscriptionService.BaySoftwareProvider = new BaySoftwareService(
            _configuredSimulatorToken,
            sources,
            () => _lastShot,
            BookingService.ServerNowUtc).BuildBlock;
    }

    /// <summary>
    /// Handles a shot trigger from any platform's round service: records the
    /// last shot for the bay-software block and relinquishes a pending worker
    /// countdown.
    /// </summary>
    private void OnRoundServiceTriggerFired(SimulatorType platform)
    {
        // The shot time uses the server clock and the platform's product id, and the record is
        // saved through LastShotStore as well as held in memory.
        _lastShot = new LastShot(BookingService.ServerNowUtc(), BaySoftwareIds.SimulatorProductId(platform));
        LastShotStore.Save(_lastShot);
        _worker?.Relinquish("shot arrived");
    }

    /// <summary>
    /// Wires one round service: the booking-violation events, and the shot
    /// trigger into OnRoundServiceTriggerFired with the platform captured,
    /// held in _triggerHandlers so it can be unhooked later; then starts it.
    /// </summary>
    private void WireRoundService(SimulatorType platform, IRoundService roundService,
        AutoTriggerOptions triggerOptions)
    {
        roundService.BookingViolation += OnBookingViolation;
        roundService.BookingViolationCleared += OnBookingViolationCleared;
        // The delegate is stored per service because unhooking later needs this same instance; a
        // new lambda would not match it.
        Action<ShotTriggerContext> onTriggerFired = _ => OnRoundServiceTriggerFired(platform);
        _triggerHandlers[roundService] = onTriggerFired;
        roundService.TriggerFired += onTriggerFired;
        // Every handler is attached before the service starts, so events raised during start-up
        // are not missed.
        StartRoundServicesAsync(roundService, triggerOptions);
    }

    // The shotprobe folder under the bound ZaltaRia round service's session
    // root, or null when no ZaltaRia round service is bound.
    private string? ResolveZaltaRiaSpoolRoot()
    {
        // Only the first bound ZaltaRia service is used.
        var zaltaRia = _roundServices.OfType<ZaltaRiaRoundService>().FirstOrDefault();

        return zaltaRia is null ? null : Path.Combine(zaltaRia.Session.Paths.Root, "shotprobe");
    }

    /// <summary>
    /// Builds the per-platform round service for a detected platform, or
    /// null for a platform this bay has no round service for.
    /// </summary>
    private IRoundService? CreateRoundService(SimulatorType simulator) => simulator switch
    {
        SimulatorType.GSPro => new GspRoundService(_sponsoredHoleService),
        SimulatorType.ZaltaRia => new ZaltaRiaRoundService(),
        _ => null,
    };

    private IScorecardService? CreateScorecardService()
    {
        // When both are bound, GSPro wins over ZaltaRia; with neither bound the result is null.
        var gsp = _roundServices.OfType<GspRoundService>().FirstOrDefault();
        if (gsp is not null)
            return new GspScorecardService(gsp);

        var zaltaRia = _roundServices.OfType<ZaltaRiaRoundService>().FirstOrDefault();
        if (zaltaRia is not null)
            return new ZaltaRiaScorecardService(zaltaRia);

        return null;
    }

    // Non-null targetScreen centers (or re-centers) the scorecard on that
    // monitor. Callers with null leave an already-open window where the
    // user placed it.
    private void ShowScorecard(Screen? targetScreen = null)
    {
        // An open window is re-centered only when a target monitor is given, and it is activated
        // either way.
        if (_scorecardWindow is { IsLoaded: true })
        {
            if (targetScreen is not null)
                ScreenPlacement.CenterOnWorkArea(_scorecardWindow, targetScreen.WorkingArea, 0,
                    null, "RoundStart");
            _scorecardWindow.Activate();
            return;
        }

        // Covers both a missing service and one that reports no round available.
        if (_scorecardService is not { IsAvailable: true })
        {
            Notify("WelmeTor", "No round is in progress right now.");
            return;
        }

        var window = new ScorecardWindow(_scorecardService);
        window.Closing += OnGuestWindowClosing;
        // Clearing the field on Closed lets the next call build a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => _scorecardWindow = null;
        if (targetScreen is not null)
        {
            // Hint the target monitor before the content-size settle centers
            // it on that monitor's work area.
            var workArea = targetScreen.WorkingArea;
            ScreenPlacement.HintOnScreen(window, targetScreen, 48);
            // The work area is captured before the window is shown, and centering waits for
            // Loaded.
            window.Loaded += delegate
                {
                    ScreenPlacement.CenterOnWorkArea(window, workArea, 48,
                        null, "RoundStart");
                };
        }
        else
        {
            window.ContentRendered += delegate
            {
                // If the handle is not available, the primary screen is used for centering.
                var screen = new WindowInteropHelper(window).Handle == IntPtr.Zero
                    ? Screen.PrimaryScreen
                    : Screen.FromHandle(new WindowInteropHelper(window).Handle);
                ScreenPlacement.CenterOnWorkArea(window, screen.WorkingArea, 48,
                    null, "RoundStart");
            };
        }
        _scorecardWindow = window;
        // SourceInitialized is the first point where the handle exists. The round's screen handle
        // is stored as text and must parse as nint; otherwise the window is stamped onto the
        // primary screen.
        window.SourceInitialized += (_, _) =>
        {
            // Ride the active round's monitor when one is resolvable; fall
            // back to the primary otherwise.
            var hwnd = new WindowInteropHelper(window).Handle;
            var upload = ResolveActiveRoundUpload();
            if (upload?.CurrentScreenHandle is { Length: > 0 } h
                && nint.TryParse(h, out var parsed)
                && hwnd != 0)
                RoundMonitorHandle.ApplyToHwnd(hwnd, parsed);
            else
                Services.Display.WindowPlacement.TryStampOnPrimary(new WindowInteropHelper(window).Handle, "Scorecard");
        };
        window.Show();
    }
}
