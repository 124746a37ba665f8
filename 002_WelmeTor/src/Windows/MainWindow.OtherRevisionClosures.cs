using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GspTools.Core.Models.Round;
using GspTools.Host;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    // Lambda closures of another revision: the bodies the methods below were rebuilt from.
    // They are kept for reference only and stay out of the build.
#if CLOSURES_OF_ANOTHER_REVISION
    private sealed partial class df
    {
        internal void ekm(object? sender, EventArgs e)
        {
            if (!eki._isExiting)
            {
                Controls.BookingLockPanel.FlushRejectedBurst();
            }

            var eventBookingId = eki.LockEventBookingId(window!);
            // A guest PIN that matched an overlapping booking names that booking in the unlock event.
            if (window!.UnlockedByPin && window.UnlockedWith == UnlockKind.GuestPin
                && PinService.LastMatchedBookingId is int fitted && window.Booking is { } shown
                && fitted != shown.Id)
            {
                App.Log("BookingLock",
                    $"Unlocked with overlapping booking {fitted}'s PIN while booking {shown.Id} is shown");
                eventBookingId = fitted;
            }

            if (window.UnlockedByPin)
            {
                if (window.Booking is { } b)
                {
                    eki._unlockedBookingId = b.Id;
                    if (window.ModeAsked) eki._modeAskedBookingId = b.Id;
                    eki._unlockedBookingPin = b.BookingPin;
                    if (window.UnlockChoices is { } chosen && chosen.Duration.Kind != UnlockDurationKind.ThisBooking)
                    {
                        eki._simLockUnlockGrant = true;
                        eki._simLockGrantExpiresUtc = StaffUnlockOptionsRules.ExpiryUtc(
                            chosen.Duration, BookingService.ServerNowUtc(), LocalOffset());
                        eki._simLockGrantKind = GrantExpiryKind.StaffChoice;
                        eki._simLockGrantYields = eki._simLockGrantExpiresUtc.HasValue && chosen.Duration.Yields;
                        eki.ArmAdmission(chosen.Duration);
                        App.Log("BookingLock",
                            eki._simLockGrantExpiresUtc is { } holdEnd
                                ? $"Staff unlock during booking {b.Id} holds until {holdEnd:HH:mm:ss}Z" +
                                  (eki._simLockGrantYields ? ", or until the next booking takes the bay" : ", through any booking inside it")
                                : $"Staff unlock during booking {b.Id} holds until the next booking");
                    }
                    else if (window.UnlockChoices is not null && eki._simLockUnlockGrant)
                    {
                        // An ordinary unlock clears any grant.
                        eki.ClearStaffGrant(false);
                    }
                }
                else
                {
                    eki._simLockUnlockGrant = true;
                    if (window.UnlockedWith == UnlockKind.ManualPin)
                    {
                        eki._simLockGrantExpiresUtc = PinService.ManualPinExpiresUtc;
                        eki._simLockGrantKind       = GrantExpiryKind.ManualPin;
                        eki._simLockGrantYields     = false;   // a manual code holds its window, whoever books into it
                        if (eki._simLockGrantExpiresUtc is { } mEnd)
                            App.Log("BookingLock", $"Manual-PIN unlock grant holds until {mEnd:HH:mm:ss}Z");
                    }
                    else
                    {
                        eki._simLockGrantExpiresUtc = window.UnlockChoices is { } staffUntil
                            ? StaffUnlockOptionsRules.ExpiryUtc(staffUntil.Duration,
                                BookingService.ServerNowUtc(), LocalOffset())
                            : null;
                        eki._simLockGrantKind = window.UnlockChoices is not null
                            ? GrantExpiryKind.StaffChoice : GrantExpiryKind.None;
                        eki._simLockGrantYields = eki._simLockGrantExpiresUtc.HasValue
                            && window.UnlockChoices?.Duration.Yields == true;
                        eki.ArmAdmission(window.UnlockChoices?.Duration);
                        App.Log("BookingLock", eki._simLockGrantExpiresUtc is { } staffEnd
                            ? $"Staff unlock holds until {staffEnd:HH:mm:ss}Z" +
                              (eki._simLockGrantYields ? ", or until the next booking takes the bay" : ", superseding any booking inside it")
                            : eki._admitNextBookingBy is null
                                ? "Staff unlock holds until the next booking"
                                : "Staff unlock holds through the next booking — it will be let in without a PIN");
                    }
                }

                // A staff unlock at the bay supersedes the portal window: end the portal row here.
                (string Act, DateTime Exp)? yieldedWindowTo = null;
                if (window.UnlockedWith == UnlockKind.StaffPin && eki._remoteUnlockExpiresUtc is { } yielded)
                {
                    eki.EndRemoteWindowLocally(BookingService.ServerNowUtc());
                    yieldedWindowTo = ("remote_window", yielded);
                    App.Log("BookingLock", $"The staff unlock at the bay replaces the portal window (it ran until {yielded:HH:mm:ss}Z): staff's choice is the unlock from here");
                }
                if (window.LockReason == BookingLockReason.Hold && eki._remoteLock is not null)
                {
                    eki._remoteLockDismissed = true;
                    eki.EntryEndedAtBay(eki._remoteLock.Id);

                    try { if (File.Exists(LocalHoldPath)) File.Delete(LocalHoldPath); }
                    catch { /* best effort */ }
                    App.Log("BookingLock", "Hold ended at the bay with a staff key");
                }
                App.Log("BookingLock", $"Lock dismissed reason={window.LockReason} by={window.UnlockedWith}");
                eki.LockDismissed?.Invoke(new LockDismissedEventArgs(
                    window.LockReason, window.UnlockedWith, window.Booking, window.UnlockChoices, window.UnlockedBy));
                if (!eki._isExiting && window.Booking is { } rearmedBooking
                    && (window.UnlockedWith == UnlockKind.GuestPin
                    || window.UnlockedWith == UnlockKind.ManualPin))
                {
                    eki._projectorControl?.RearmBookingOn(rearmedBooking.Id);
                }
                if (!eki._isExiting) eki.Dispatcher.BeginInvoke(new Action(eki.ObserveBayUse));
                var writeHolder = BayEventOutbox.Together();
                try
                {
                    string? minted = null;
                    if (!eki._isExiting)
                    {
                        var isLetIn = false;
                        var entryAudit = window.UnlockChoices is { } rowChoices
                            ? eki.UnlockRowContext(rowChoices, window.Booking != null, out isLetIn)
                            : null;
                        if (window.UnlockedViaDebugBypass)
                        {
                            entryAudit ??= new();
                            entryAudit["debug_bypass"] = true;
                        }
                        if (yieldedWindowTo is { } ye)
                        {
                            entryAudit ??= new();
                            entryAudit["ended"] = ye.Act;
                            entryAudit["ended_expires_at"] = WireTime.Iso(ye.Exp);
                        }
                        if (window.UnlockedWith == UnlockKind.StaffPin)
                        {
                            entryAudit = ManagedPinRules.Attribute(window.UnlockedBy, entryAudit);
                            if (!isLetIn)
                            {
                                entryAudit ??= new();
                                entryAudit["unlock_id"] = minted = eki.MintUnlockId();
                            }
                        }
                        var heartbeatActionId = window.UnlockedWith == UnlockKind.ManualPin
                            ? PinService.ManualPinActionId
                            : window.UnlockedWith == UnlockKind.StaffPin && window.LockReason == BookingLockReason.Hold
                            ? eki._remoteLock?.Id
                            : null;
                        entryAudit = HeartbeatBlockRules.WithActionId(entryAudit, heartbeatActionId);
                        var unlockAction = window.UnlockedWith switch
                        {
                            UnlockKind.GuestPin => "booking_pin",
                            UnlockKind.ManualPin => "manual_pin",
                            _ => "staff_pin",
                        };
                        BayEventOutbox.Emit(
                            "sim_lock.unlocked", window.LockReason, null, unlockAction, null,
                            (isLetIn ? window.UnlockChoices?.LetInBookingId : null) ?? eventBookingId,
                            entryContext: entryAudit);
                        if (isLetIn
                            && window.UnlockChoices is { } letInChoices
                            && letInChoices.Duration.Kind == UnlockDurationKind.NextBookingLetIn
                            && letInChoices.LetInBookingId is int letIn
                            && entryAudit?["let_in_id"] is string letInId)
                        {
                            var nextBooking = eki.NextBookingFact(letIn);
                            eki.SetLetInAhead(new LetInAhead(letIn, letInId, false,
                                BookingService.ServerNowUtc(),
                                nextBooking?.EndUtc ?? BookingService.ServerNowUtc().AddHours(12),
                                window.UnlockedBy?.Id, window.UnlockedBy?.Name));
                            minted = letInId;
                            App.Log("BookingLock", $"Booking {letIn} let in ahead of its time (let-in {letInId}): the bay is held open for it");
                        }
                        if (window.ModeInForceTapped)
                        {
                            eki.ChooseModeInForce("lock_screen", window.Booking?.Id);
                        }
                    }
                    if (!eki._isExiting && window.UnlockChoices is { } pickedTimes)
                    {
                        eki.ApplyUnlockChoices(pickedTimes, "staff_choice",
                            Services.Projector.ProjectorCommandOrigin.StaffUnlock,
                            eki._simLockUnlockGrant, null, minted,
                            eki._simLockGrantExpiresUtc, window.UnlockedBy);
                    }
                    else if (!eki._isExiting && eki._simLockUnlockGrant)
                    {
                        eki._projectorControl?.OnUnlockBegan(Services.Projector.ProjectorCommandOrigin.StaffUnlock,
                            fromBayEntry: false, explicitWriteOpen: true);
                    }
                    eki.PersistLockSession();
                    // A staff key at the bay opens the staff controls once the lock closes.
                    if (!eki._isExiting && window.OpenStaffControlsAfter &&
                        window.UnlockedBy is { } staffPin)
                    {
                        var staffScreen = window.UnlockedOnScreen ?? System.Windows.Forms.Screen.PrimaryScreen;
                        eki.Dispatcher.BeginInvoke(new Action(() => eki.ShowStaffControls(staffPin, staffScreen)));
                    }
                }
                finally
                {
                    if (writeHolder is not null)
                    {
                        writeHolder.Dispose();
                    }
                }
            }
            else if (!eki._isExiting && window.TeardownActor != "replaced")
            {
                // Teardown without an unlock: a lock that closes with no deciding PIN.
                BayEventOutbox.Emit("sim_lock.unlocked", window.LockReason, null,
                    window.TeardownActor ?? "unknown", null, window.TeardownBookingId ?? eventBookingId,
                    entryContext: window.TeardownContext);
            }
            if (window.LockReason == BookingLockReason.Cancellation)
            {
                eki._cancellationNoticeUntil = null;
                eki._cancellationBookingId = null;
            }
            if (eki._activeLockWindow == window) eki._activeLockWindow = null;
            eki.UpdateGuestOverlayVisibility();
        }
    }

    private sealed class dg
    {
        public DispatcherTimer poll = null!;
        public Stopwatch waited = null!;
        public AppMode mode;
        public df ekn = null!;

        internal void eko(object? sender, EventArgs e) => poll.Stop();

        internal void ekp(object? sender, EventArgs e)
        {
            var settled = ekn.eki.ModeSwitchSettled();
            if (!AppModeRules.LockScreenSwitchOver(settled, waited.Elapsed)) return;
            poll.Stop();
            App.Log("AppMode", settled
                ? $"Mode page: the apps are where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - unlocking"
                : $"Mode page: the apps are not where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - unlocking anyway");
            ekn.window.CompleteModeSwitch();
        }
    }

    private sealed class dh
    {
        public PinPrincipal staffPin = null!;
        public System.Windows.Forms.Screen staffScreen = null!;
        public df ekq = null!;

        internal void ekr() => ekq.eki.ShowStaffControls(staffPin, staffScreen);
    }

    private sealed class dl
    {
        public List<(string Mode, IReadOnlyList<string> Ids, string? Ai, string? Label)> labelled = null!;
        public IReadOnlyList<Services.Display.LogicalDisplayInfo> topology = null!;
        public AppConfiguration settings = null!;

        internal string? eky(Services.Display.LogicalDisplayInfo display)
        {
            foreach (var l in labelled)
            {
                var product = Services.Display.DisplaySourceResolver.Resolve(l.Ids, l.Ai, l.Label, topology);
                if ((product.Rule == Services.Display.DisplayMatchRule.StableId
                    || product.Rule == Services.Display.DisplayMatchRule.FriendlyName && product.Candidates.Count == 1)
                    && string.Equals(product.Candidates[0].DeviceName, display.DeviceName,
                        StringComparison.OrdinalIgnoreCase))
                    return l.Mode;
            }

            return null;
        }

        internal ConnectedScreen ekz(Services.Display.LogicalDisplayInfo d)
        {
            var ids = d.Monitors.Select(m => m.StableId).ToList();

            var display = Services.Display.DisplayIdentityService.ComposeFriendlyName(d);
            return new ConnectedScreen(
                AppModeWindowRules.DisplayKey(ids, d.DeviceName),
                new DisplayRef(ids, display, d.DeviceName),
                eky(d),
                display);
        }

        internal AppModeWindows ela(AppMode mode) =>
            AppModeWindowRules.ResolveFor(mode, settings);
    }

    private sealed class dm
    {
        public App app = null!;
        public MainWindow elb = null!;
        public AppModePickerWindow picker = null!;

        internal bool elc() => app.RoundGuests.CurrentRoundId != null;

        internal IReadOnlyList<AppModeTile>? eld(AppMode switching)
        {
            var section = elb.GuestMaySwitchMode() ? elb._appMode.Block : null;
            if (section is null) return null;
            var facts = new AppModeFacts(elb._appMode.InForce, switching, elc(), false,
                elb.GsproRestartsFor);
            return AppModeRules.GuestTiles(section, facts, AppModeSurface.GuestMenu);
        }

        internal bool ele(AppMode mode) => AppModeRules.EndsARound(elb._appMode.InForce,
            mode, elc(), elb.GsproRestartsFor(mode));

        internal void elf(AppMode mode)
        {
            elb._appMode.Choose(mode, BookingLockReason.StaffGuestMenu.Wire(),
                elb.ModeHolderBookingId(), elb.ModeHolderEntryId(),
                context: null, dismissOnSettled: true);
        }

        internal void elg() => elb.ChooseModeInForce(BookingLockReason.StaffGuestMenu.Wire(),
            elb.ModeHolderBookingId(), elb.ModeHolderEntryId());

        internal void elh(object? sender, EventArgs e)
        {
            if (elb._modePicker == picker) elb._modePicker = null;
        }
    }

    private sealed class ds
    {
        public Services.Sharing.Api.RoundUploadService roundUpload = null!;
        public MainWindow elt = null!;
        public App app = null!;
        public Action? elu;

        internal void elv(ShotRetaggedContext ctx) =>
            roundUpload.QueueShotTags(ctx.ShotId, ctx.NewMatchedRules, roundUpload.SourceRoundId);

        internal string? elw() => roundUpload.SourceRoundId;

        internal void elx() => elt._shotRowWatcher?.OnTick();

        internal void ely(object? sender, EventArgs e) => elt._shotRowWatcher?.RequestScan();

        internal void elz(object? sender, RoundSessionEventArgs ev)
        {
            if (ev.Event.Type != RoundEventType.ShotTaken || ev.Shot is not { } shotRecord) return;
            var practice = elt._practiceSession;
            if (practice is null || !practice.IsActive) return;
            elt._puttingMode?.OnShotObserved(shotRecord.IsPutt);
        }

        internal void ema(object? sender, EventArgs e) =>
            elt.Dispatcher.BeginInvoke(elu ??= new Action(emb));

        internal void emb()
        {
            if (elt._trayIdentifyPlayersItem is not null)
                elt._trayIdentifyPlayersItem.Enabled = app.RoundGuests.CurrentRoundId != null;
        }
    }

    private sealed class dt
    {
        public Services.Sharing.Api.PracticeSessionService practiceForWatcher = null!;

        internal (bool Active, string Id) emc() =>
            (practiceForWatcher.IsActive, practiceForWatcher.SourceRoundId);
    }

    private sealed class ec
    {
        public string? sourceRoundId;
        public Services.Sharing.Api.RoundUploadService? upload;

        internal int? eml() =>
            sourceRoundId is not null && upload is { } u && u.SourceRoundId == sourceRoundId
                ? u.ServerRoundId
                : null;
    }

    private sealed class eg
    {
        public ScorecardWindow window = null!;
        public MainWindow emr = null!;
        public Action? ems;

        internal void emt(object? sender, EventArgs e)
        {
            window.Closing -= emr.OnGuestWindowClosing;
            if (emr._scorecardWindow == window) emr._scorecardWindow = null;
        }

        internal void emu() => emr.StartOpenFlight(window);

        internal void emv(object? sender, EventArgs e) => emr.StartOpenFlight(window);

        internal void emw(object? sender, EventArgs e) => WindowFlightAnimation.PrepareHiddenOpen(window);
    }

    private sealed class eh
    {
        public System.Drawing.Rectangle workArea;
        public eg emx = null!;

        internal void emy(object? sender, RoutedEventArgs e) => ScreenPlacement.CenterOnWorkArea(
            emx.window, workArea, 0, emx.ems ??= emx.emu, "RoundStart");
    }

    private sealed class ei
    {
        public Window window = null!;

        internal void emz() => WindowFlightAnimation.RevealHiddenOpen(window);
    }

#endif

    private enum GrantExpiryKind
    {
        None,       // nothing armed
        ManualPin,  // a manual PIN's fixed window
        StaffChoice // the staff timing row chosen at unlock
    }

    private enum HeldBehind
    {
        OwnUse,
        PortalUse,
        StaffLock
    }
}
