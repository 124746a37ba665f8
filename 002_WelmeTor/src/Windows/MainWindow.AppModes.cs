using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using GspTools.Host;
using WelmeTor.Controls;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Display;
using WelmeTor.Services.Projector;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Services.Jallelia;
using WelmeTor.Services.Video;
using SelraVik.Host;
using SysApp = System.Windows.Application;
using WfScreen = System.Windows.Forms.Screen;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Applies the cloud settings payload, then re-applies everything that depends on the
    /// just-committed settings on the dispatcher.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyCloudSettingsThenEnforceSimLock(HeartbeatSettingsPayload payload)
    {
        await _subscriptionSettings.ApplyCloudSettings(payload, _tabs, _videoManager, AccountTab,
            UpdateSettingsMode, _autoTrigger, _playerSync);
        Dispatcher.BeginInvoke(new Action(EnforceSimLockState));
        Dispatcher.BeginInvoke(new Action(UpdateGuestOverlayVisibility));
        Dispatcher.BeginInvoke(new Action(RegisterHotkeysFromSettings));
        // Re-apply the projector settings against the just-committed settings.
        Dispatcher.BeginInvoke(new Action(() => _projectorControl?.ApplySettings()));
        // Kiosk options come from the same just-committed settings.
        Dispatcher.BeginInvoke(new Action(() =>
            _taskbarAutoHide?.SetDesired(((App)SysApp.Current).CurrentSettings?.Kiosk.TaskbarAutoHide)));
        Dispatcher.BeginInvoke(new Action(() =>
            _windowsDesktop?.SetOption(((App)SysApp.Current).CurrentSettings?.Kiosk.DesktopOff)));
    }

    /// <summary>Reports an update request as a bay event, attributed to the PIN that asked for it.</summary>
    private void ReportUpdateRequested(string source, PinPrincipal? principal)
    {
        var attributes = ManagedPinRules.Attribute(principal, new Dictionary<string, object>
        {
            ["source"] = source,
            ["target_version"] = ((App)SysApp.Current).SubscriptionService?.LatestAppVersion,
        });
        BayEventOutbox.Emit("app_update.requested", null, null, null, null, null, attributes);
    }

    /// <summary>
    /// Shows the guest overlay only for a licensed kiosk with the overlay not switched off and not
    /// stood down; both the overlay and the practice chips are suppressed while the lock window is up.
    /// </summary>
    private void UpdateGuestOverlayVisibility()
    {
        if (_guestOverlay is null) return;
        var app = (App)SysApp.Current;
        var options = AppConfigurationService.GetSettings().GuestOverlay;
        _guestOverlay.SetLockSuppressed(_activeLockWindow is { IsLoaded: true });
        _guestOverlay.SetEnabled(app.IsSubscriptionLicensed && options.Enabled != false
            && !StandDownService.Covers(StandDownKey.GuestOverlay));
        _guestOverlay.ApplyPositions(options);
        _practiceChips?.SetLockSuppressed(_activeLockWindow is { IsLoaded: true });
        _practiceChips?.Reanchor();
    }

    /// <summary>
    /// The guest menu's snapshot, read fresh each time the menu opens.
    /// </summary>
    private GuestOverlayMenuState GetGuestOverlayMenuState()
    {
        var app = (App)SysApp.Current;
        var hasCapture = LastCaptureService.Current is not null;
        var scoringAvailable = _scorecardService?.IsAvailable == true;
        var courseRoundShown = app.RoundGuests.CurrentRoundId is not null || (_practiceSession?.IsActive ?? false);
        var gsproControlled = _gsProController is not null;
        var strokes = BuildOverlayStrokes();
        var gspConnectLabel = _gspConnect is { IsConnectRunning: true } gsc ? gsc.ToggleLabel : null;
        var chipsLabel = _jalleliaLifecycle.WindowKeeper.ToggleLabel;
        var gsproShowing = _gsproForeground?.GsproWindowPresent ?? false;
        var canSwitch = GuestMaySwitchMode();
        var staffMode = _appMode.InForce is { } sMode ? "Now: " + AppModeRules.GuestTitleOf(sMode) : null;
        var modeWhyNot = AppModeRules.GuestMenuWhyNot(_appMode.Block, ModeBayHeld(), StandDownCoversAnApp());
        return new GuestOverlayMenuState(hasCapture, scoringAvailable, courseRoundShown, gsproControlled,
            strokes, gspConnectLabel, chipsLabel, gsproShowing, canSwitch, staffMode, modeWhyNot,
            GuestMayRestartApps(),
            GuestRestartShown() ? AppRestartRules.GuestMenuWhyNot(RestartBayHeld(), StandDownCoversAnApp(), RestartFacts("gspro"), RestartFacts("jallelia")) : null);
    }

    /// <summary>Whether the guest menu offers Restart apps at all — only when at least one of the
    /// apps is managed by this bay.</summary>
    private bool GuestRestartShown() => AppRestartRules.GuestMenuShows(
        _playerSync is not null && BayAppLifecyclePolicy.GsproManaged(CurrentBookingOptions()),
        _jalleliaLifecycle.Managed);

    /// <summary>The hold question for restart eligibility: the mode hold, a current booking, or
    /// the bay's own entry.</summary>
    private bool RestartBayHeld() =>
        ModeBayHeld() || _bookingService.CurrentBooking is not null || (OwnEntryId() is not null);

    private bool GuestMayRestartApps() =>
        GuestRestartShown() && AppRestartRules.GuestMenuOffers(RestartBayHeld(), StandDownCoversAnApp(),
            RestartFacts("gspro"), RestartFacts("jallelia"));

    /// <summary>Opens the guest's restart card on the given screen (or activates the open one).</summary>
    private void OpenRestartCard(WfScreen screen)
    {
        if (_restartCard is { IsLoaded: true } open) { open.Activate(); return; }
        if (!GuestMayRestartApps()) return;
        var card = new AppRestartWindow(
            () => GuestMayRestartApps() ? RestartOffer : null,
            RestartAppsForGuest);
        _restartCard = card;
        card.Closed += (_, _) => { if (ReferenceEquals(_restartCard, card)) _restartCard = null; };
        card.ShowOn(screen);
    }

    /// <summary>The staff picker's mode offer — null when nothing is swappable.</summary>
    private StaffModeOffer? StaffModes()
    {
        var block = _appMode.Block;
        if (block is null) return null;
        var running = new HashSet<string>();
        if (block.Default.GsproRunning is not null &&
            StandDownService.Covers(StandDownKey.Simulator)) running.Add("gspro");
        if (block.Default.HasJallelia &&
            StandDownService.Covers(StandDownKey.LaunchMonitor)) running.Add("jallelia");
        var counted = (block.Default.GsproRunning is not null ? 1 : 0)
                    + (block.Default.HasJallelia ? 1 : 0);
        return running.Count < counted
            ? new StaffModeOffer(
                block.Offered, block.Default, _appMode.InForce, running,
                GsproRestartsFor, PerAppFactsNow, JalleliaRestartsFor)
            : null;
    }

    /// <summary>Whether a stand-down covers the simulator or the launch monitor.</summary>
    private static bool StandDownCoversAnApp() =>
        StandDownService.Covers(StandDownKey.Simulator) || StandDownService.Covers(StandDownKey.LaunchMonitor);

    private bool StaffAppsNotChosen() =>
        StaffModes() is null && (
            (_playerSync is not null && BayAppLifecyclePolicy.GsproManaged(CurrentBookingOptions())) ||
            _jalleliaLifecycle.Managed);

    /// <summary>Applies the entry's mode choice through the same Choose the in-menu pick uses.
    /// Null = nothing to commit.</summary>
    private AppModeChoice? ChooseEntryMode(StaffModeChoice? choice, string entryId, PinPrincipal? pin, bool report)
    {
        if (choice is null || choice.Leave || choice.Mode is not { } m) return null;
        _entryModeOpening = true;
        try { return _appMode.Choose(m, "staff_controls", null, entryId, pin, report); }
        finally { _entryModeOpening = false; }
    }

    /// <summary>The display's reconnect identity: its monitors' stable ids, else the device name.</summary>
    private static string? ConnectedDisplayKey(DisplayRef display)
    {
        var target = DisplayPlacementResolver.ResolveLive(
            display.MonitorStableIds, display.DeviceName, display.MonitorFriendlyName, out _);
        return target is null ? null : AppModeWindowRules.DisplayKey(
            target.Display.Monitors.Select(m => m.StableId), target.Display.DeviceName);
    }

    /// <summary>Where an app window would go if started now, over the current settings' entries
    /// and today's date.</summary>
    private static AppStartedUnder? StartsUnder(string window, AppMode mode, bool applies)
    {
        var settings = ((App)SysApp.Current).CurrentSettings;
        return AppModeWindowRules.StartsUnder(window, mode,
            AppModeWindowRules.EntriesOf(settings), AppModeWindowRules.TodayOf(settings),
            ConnectedDisplayKey, applies);
    }

    /// <summary>The simulator's startup settings apply unless it is stood down or settings sync
    /// is switched off.</summary>
    private static bool GsproStartupApplies() =>
        !SimulatorStandDown.Held && ((App)SysApp.Current).CurrentSettings?.Gspro?.SettingsSyncEnabled != false;

    /// <summary>Whether the mode needs the running simulator restarted to move it to the mode's
    /// screen or window mode.</summary>
    private bool GsproRestartsFor(AppMode mode) =>
        mode.GsproRunning == true && _playerSync?.GsproRunning == true &&
        AppModeWindowRules.NeedsRestart(_startRecords.Get("gspro"),
            StartsUnder("gspro", mode, GsproStartupApplies()));

    /// <summary>The reason an app needs a restart for the mode in force, or null.</summary>
    private string? AppRestartForSettings(string app)
    {
        var mode = _appMode.InForce;
        if (mode is null) return null;
        if (app == "gspro")
            return GsproRestartsFor(mode)
                ? "this mode opens it on another screen or in another window mode than it is running under"
                : null;
        return _jalleliaLifecycle.OnAnotherAppThanTheMode is not null ? null : JalleliaRestartWhy(mode);
    }

    /// <summary>Observes the recorded starts against whether each app is still running.</summary>
    private void ObserveStartRecords()
    {
        if (_startRecords.Get("gspro") is not null)
            _startRecords.Observe("gspro", _playerSync?.GsproRunning == true);
        if (_startRecords.Get("launcher") is not null)
            _startRecords.Observe("launcher", _jalleliaLifecycle.LauncherRunning);
        if (_startRecords.Get("view") is not null)
            _startRecords.Observe("view", _jalleliaLifecycle.ViewRunning);
    }

    /// <summary>The current settings' per-machine display entries.</summary>
    private static IReadOnlyList<AppModeWindowsEntry> ModeWindowEntries() =>
        AppModeWindowRules.EntriesOf(((App)SysApp.Current).CurrentSettings);

    /// <summary>Whether the launch-monitor apps need a restart for the mode — only when the mode
    /// keeps the launcher app in force.</summary>
    private bool JalleliaRestartsFor(AppMode mode)
    {
        if (mode.Jallelia is { } u && u == _appMode.InForce?.Jallelia)
            return JalleliaRestartWhy(mode) is not null;
        return false;
    }

    /// <summary>Why the launcher or VIEW would need a restart for the mode, or null.</summary>
    private string? JalleliaRestartWhy(AppMode mode)
    {
        if (mode.Jallelia is not { } jallelia) return null;
        var viaStaff = !LaunchMonitorStandDown.Held;
        if (AppModeWindowRules.NeedsRestart(_startRecords.Get("launcher"),
                StartsUnder("launcher", mode, viaStaff)))
            return "this mode opens the launcher on another screen than it is running under";
        if (JalleliaLifecyclePolicy.RunsView(jallelia) &&
            AppModeWindowRules.NeedsRestart(_startRecords.Get("view"),
                StartsUnder("view", mode, viaStaff)))
            return "this mode opens VIEW on another screen than it is running under";
        return null;
    }

    /// <summary>The mode chooser's per-app facts: the connected screens, labelled by the video and
    /// screenshot sources that use them, and the window fits per mode.</summary>
    private PerAppFacts PerAppFactsNow()
    {
        var settings = ((App)SysApp.Current).CurrentSettings;
        var topology = DisplayIdentityService.GetCurrentTopology();
        var labelled = new List<(string Label, IReadOnlyList<string> Ids, string? Device, string? Friendly)>();
        foreach (var source in settings?.Video?.Screens?.Sources ?? [])
            labelled.Add((source.Label, source.MonitorStableIds, source.DeviceName, source.MonitorFriendlyName));
        foreach (var source in settings?.Screenshot?.Sources ?? [])
            labelled.Add((source.Label, source.MonitorStableIds, source.DeviceName, source.MonitorFriendlyName));
        var sources = labelled.Where(s => !string.IsNullOrWhiteSpace(s.Label)).ToList();
        // The venue label of the source that lands on the display without doubt, or null.
        string? VenueLabelOf(LogicalDisplayInfo display)
        {
            foreach (var source in sources)
            {
                var product = DisplaySourceResolver.Resolve(source.Ids, source.Device, source.Friendly, topology);
                var certain = product.Rule is DisplayMatchRule.StableId or DisplayMatchRule.DeviceName
                    || (product.Rule == DisplayMatchRule.FriendlyName && product.Candidates.Count == 1);
                if (certain && string.Equals(product.Candidates[0].DeviceName, display.DeviceName,
                        StringComparison.OrdinalIgnoreCase))
                    return source.Label;
            }
            return null;
        }
        var options = topology.Select(d =>
        {
            var ids = d.Monitors.Select(m => m.StableId).ToList();
            var name = DisplayIdentityService.ComposeFriendlyName(d);
            return new ConnectedScreen(AppModeWindowRules.DisplayKey(ids, d.DeviceName),
                new DisplayRef(ids, name, d.DeviceName), VenueLabelOf(d), name);
        }).ToList();
        return new PerAppFacts(PerAppRules.ScreenChoices(_appMode.Block?.Screens, options, ConnectedDisplayKey),
            m => AppModeWindowRules.ResolveFor(m, settings), ConnectedDisplayKey, AppKeepOffSetting.IsOn);
    }

    /// <summary>Whether anything holds the bay's mode — a booking or an entry.</summary>
    private bool ModeBayHeld()
    {
        var (bookingId, entryId) = ModeHolder();
        return bookingId is not null || entryId is not null;
    }

    /// <summary>The bay's own entry id: this device's live remote unlock, else the staff grant's id.</summary>
    private string? OwnEntryId()
    {
        if (_remoteLockIsLocal && _remoteLock?.Id is { Length: > 0 } remoteId) return remoteId;
        return _simLockUnlockGrant ? _unlockIds.Current : null;
    }

    private (int?, string?) ModeHolder() =>
        AppModeRules.Holder(_appMode.Block, OwnEntryId(), _bookingService.CurrentBooking?.Id);

    private int? ModeHolderBookingId() => ModeHolder().Item1;

    private string? ModeHolderEntryId() => ModeHolder().Item2;

    /// <summary>The mode title for the staff picker — null without modes, blank with none in force.</summary>
    private string? StaffModeName()
    {
        if (_appMode.Block is null) return null;
        return _appMode.InForce is { } mode ? AppModeRules.NameOf(mode) : "";
    }

    /// <summary>Staff may change the mode only on a held bay with a swappable mode and no app
    /// stood down.</summary>
    private bool StaffModeCanChange() => StaffModes() is not null && !StandDownCoversAnApp() && ModeBayHeld();

    private bool StaffModeBlockedByStandDown() =>
        _appMode.Block is not null && StandDownCoversAnApp();

    /// <summary>Whether the guest menu offers the mode switch.</summary>
    private bool GuestMaySwitchMode() =>
        AppModeRules.GuestMenuOffers(_appMode.Block, ModeBayHeld(),
            StandDownService.Covers(StandDownKey.Simulator) ||
            StandDownService.Covers(StandDownKey.LaunchMonitor));

    /// <summary>The picker's post-click probe: windows settled and, when the mode runs it, VIEW showing.</summary>
    private bool ModeSwitchSettled()
    {
        var baseSettled = _appWindows.Settled && _jalleliaLifecycle.OnAnotherAppThanTheMode is null;
        return baseSettled && AppModeRules.SwitchSettled(_appMode.InForce, baseSettled, _jalleliaLifecycle.ViewShowing);
    }

    /// <summary>Re-applies the mode in force.</summary>
    private void ChooseModeInForce(string from, int? bookingId, string? entryId)
    {
        if (_appMode.InForce is not { } mode) return;
        _appMode.Choose(mode, from, bookingId, entryId, null, true);
    }

    /// <summary>Opens the guest's mode picker on the given screen (or activates the open one).</summary>
    private void OpenModePicker(WfScreen screen)
    {
        if (_modePicker is { } open && open.IsLoaded) { open.Activate(); return; }
        if (!GuestMaySwitchMode()) return;
        var app = (App)SysApp.Current;
        bool RoundLive() => app.RoundGuests.CurrentRoundId is not null;
        AppModePickerWindow? picker = null;
        picker = new AppModePickerWindow(
            switching =>
            {
                var section = GuestMaySwitchMode() ? _appMode.Block : null;
                return section is null ? null : AppModeRules.GuestTiles(section,
                    new AppModeFacts(_appMode.InForce, switching, RoundLive(), false, GsproRestartsFor),
                    AppModeSurface.GuestMenu);
            },
            m => AppModeRules.EndsARound(_appMode.InForce, m, RoundLive(), GsproRestartsFor(m)),
            m => _appMode.Choose(m, "guest_menu", ModeHolderBookingId(), ModeHolderEntryId()),
            ModeSwitchSettled,
            () => ChooseModeInForce("guest_menu", ModeHolderBookingId(), ModeHolderEntryId()));
        _modePicker = picker;
        picker.Closed += (_, _) => { if (ReferenceEquals(_modePicker, picker)) _modePicker = null; };
        picker.ShowOn(screen);
    }

    /// <summary>The guest's handicap-strokes overlay lines for the cached round's players in the
    /// live lineup. Null when the overlay is off, there's no round, or nothing renders.</summary>
    private GuestOverlayStrokesSummary? BuildOverlayStrokes()
    {
        if (!AppConfigurationService.GetSettings().HandicapStrokes.OverlayEnabled) return null;
        var strokes = _handicapStrokes?.Current;
        if (strokes is not { HasPlayers: true }) return null;
        var lineup = ResolveActiveRoundUpload()?.CurrentPlayerSlots ?? [];
        var lines = new List<GuestOverlayStrokeLine>();
        foreach (var player in lineup)
        {
            var vm = strokes.ForSlot(player.Slot);
            if (vm is null || !vm.CanRenderFigures) continue;
            var figure = StrokeFormat.Sentence(vm.Received, vm.IsTeamShape);
            // The strokes over 18 holes are shown only when they differ.
            if (vm.Strokes != vm.Received) figure += $" ({vm.Strokes} over 18)";
            lines.Add(new(player.Name, figure));
        }
        if (lines.Count == 0) return null;
        var league = strokes.League?.Name;
        return new GuestOverlayStrokesSummary(
            string.IsNullOrWhiteSpace(league) ? "League strokes" : "League strokes — " + league,
            lines, strokes.Notice ?? "");
    }

    /// <summary>
    /// A staff unlock with the chosen duration: a let-in for the next booking at its time, an unlock
    /// for this booking, or a timed staff grant. Reported as one batch of bay events.
    /// </summary>
    private void UnlockBayAgain(PinPrincipal? principal, StaffUnlockChoices choices)
    {
        if (_activeLockWindow is not null || _isExiting) return;
        var serverNow = BookingService.ServerNowUtc();
        var currentGrant = DescribeStandingUnlock();
        var bookingForGrant = _activeBooking ?? EarlyUnlockBooking();
        switch (choices.Duration.Kind)
        {
            case UnlockDurationKind.NextBookingLetIn when choices.Duration.AtItsTime:
                ArrangeLetIn(choices, principal, bookingForGrant);
                return;
            case UnlockDurationKind.ThisBooking when bookingForGrant is not null:
                ClearStaffGrant(false);
                _admitNextBookingBy = null;
                _admitNextBookingActionId = null;
                _unlockedBookingId = bookingForGrant.Id;
                _unlockedBookingPin = bookingForGrant.BookingPin;
                App.Log("BookingLock",
                    $"Staff controls: unlocked for booking {bookingForGrant.Id} (PIN '{principal?.Name}')");
                break;
            default:
                _simLockUnlockGrant = true;
                _simLockGrantExpiresUtc = StaffUnlockOptionsRules.ExpiryUtc(
                    choices.Duration, serverNow, StaffLocalOffset());
                _simLockGrantKind = GrantExpiryKind.StaffChoice;
                _simLockGrantYields = _simLockGrantExpiresUtc is not null && choices.Duration.Yields;
                ArmAdmission(choices.Duration);
                _simLockGrantUnderBookingId = bookingForGrant?.Id;
                if (bookingForGrant is not null)
                {
                    _unlockedBookingId = bookingForGrant.Id;
                    _unlockedBookingPin = bookingForGrant.BookingPin;
                }
                App.Log("BookingLock",
                    $"Staff controls: a new staff unlock (PIN '{principal?.Name}') " +
                    $"{(_simLockGrantExpiresUtc is { } until ? $"until {until:HH:mm:ss}Z" +
                        (_simLockGrantYields ? ", or until the next booking takes the bay" : ", through any booking inside it")
                        : _admitNextBookingBy is null ? "until the next booking" : "through the next booking")}" +
                    $"{(currentGrant is { } was ? $", replacing {was.Item1}" : "")}");
                break;
        }
        if (_remoteUnlockExpiresUtc is not null) EndRemoteWindowLocally(serverNow, false);
        // Everything this unlock records is reported as one bay-event batch.
        using (BayEventOutbox.Together())
        {
            var unlockRow = WithEnded(UnlockRowContext(choices,
                bookingForGrant is not null, out var letInChannel), currentGrant);
            var mintId = letInChannel ? null : MintUnlockId();
            if (mintId is not null) unlockRow["unlock_id"] = mintId;
            int? letInBookingId = letInChannel && choices.Duration.Kind == UnlockDurationKind.NextBookingLetIn
                ? choices.LetInBookingId : null;
            BayEventOutbox.Emit("sim_lock.unlocked", null, null, "staff_pin",
                null, letInBookingId ?? bookingForGrant?.Id, ManagedPinRules.Attribute(principal, unlockRow));
            if (letInBookingId is { } letInBooking
                && unlockRow["let_in_id"] is string letInId)
            {
                var bookingFact = NextBookingFact(letInBooking, bookingForGrant);
                SetLetInAhead(new LetInAhead(
                    letInBooking, letInId, false,
                    serverNow, bookingFact?.EndUtc ?? serverNow.AddHours(12.0),
                    principal?.Id, principal?.Name));
                mintId = letInId;
                App.Log("BookingLock",
                    $"Booking {letInBooking} let in ahead of its time (let-in {letInId}): " +
                    "the bay is held open for it");
            }
            ApplyUnlockChoices(choices, "staff_choice", ProjectorCommandOrigin.StaffUnlock,
                _simLockUnlockGrant, null, mintId, _simLockGrantExpiresUtc, principal);
            Dispatcher.BeginInvoke(ObserveBayUse);
            PersistLockSession();
        }
    }
}
