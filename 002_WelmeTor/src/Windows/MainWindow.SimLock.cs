using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lock the bay again at the staff's explicit request. Called from the Staff
    /// controls PIN flow with that PIN's principal, whose attribution the resulting
    /// lock window's event carries. Ends any remote window and revokes any standing
    /// staff unlock before asking for the lock.
    /// </summary>
    private void RelockBay(PinPrincipal? principal = null)
    {
        var endedBooking = DescribeStandingUnlock();
        var hadRemote = EndRemoteWindowLocally(BookingService.ServerNowUtc(), false);
        RevokeUnlockGrants("staff locked the bay from Staff controls", hadRemote);
        App.Log("BookingLock", $"Staff locked the bay from Staff controls (PIN '{principal?.Name}'){(endedBooking == null ? "" : $" (ended: {endedBooking.Value.Item1})")}");
        _nextLockReasonOverride = "staff_relock";
        _nextLockContext = ManagedPinRules.Attribute(principal, LockEventContext(endedBooking));
        try
        {
            EnforceSimLockState();
        }
        finally
        {
            _nextLockReasonOverride = null;
            // A relock that reopened nothing — inclusion unmet, a booking already under the bay —
            // must not leave its attribution queued to flavor an unrelated booking lock window.
            _nextLockContext = null;
        }
    }

    private static string UnlockIdsPath => Path.Combine(AppConfigurationService.SettingsDir, "staff-unlock-ids.json");

    private static BayUnlockIds LoadUnlockIds()
    {
        try
        {
            if (File.Exists(UnlockIdsPath) &&
                JsonSerializer.Deserialize<PersistedUnlockIds>(File.ReadAllText(UnlockIdsPath)) is { } p)
            {
                return new BayUnlockIds(p.Current, p.Echoed, p.Ended ?? []);
            }
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"Could not read the bay's unlock ids: {ex.Message}");
        }

        return new BayUnlockIds(null, false, null);
    }

    private void SaveUnlockIds()
    {
        try
        {
            File.WriteAllText(
                UnlockIdsPath,
                JsonSerializer.Serialize(new PersistedUnlockIds(_unlockIds.Current, _unlockIds.Echoed, _unlockIds.EndedIds.ToList())));
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"Could not save the bay's unlock ids: {ex.Message}");
        }
    }

    /// <summary>
    /// Issue a fresh unlock id and save the bay's unlock ids.
    /// </summary>
    private string MintUnlockId()
    {
        var next = Guid.NewGuid().ToString();
        _unlockIds = BayUnlockIdRules.Open(_unlockIds, next);
        SaveUnlockIds();
        return next;
    }

    /// <summary>
    /// End this bay's staff unlock for local decisions — a cancellation settling,
    /// an admission winning the bay back from a stand-down — and remember the id as
    /// ended so a stale server grant cannot reinstate it.
    /// </summary>
    private void EndOwnUnlockId(string cause, bool bookingTookBay = false)
    {
        var ended = _unlockIds.Current;
        if (ended == null) return;
        _unlockIds = BayUnlockIdRules.End(_unlockIds);
        SaveUnlockIds();
        EntryEndedAtBay(ended, bookingTookBay);
        App.Log("BookingLock", $"The bay's staff unlock {ended} is over: {cause}");
    }

    /// <summary>
    /// An unlock id the portal has stopped delivering for this bay — the portal
    /// ended it — ends here as well, so neither a crash nor a booking's arrival
    /// recovers an unlock nobody wants. Only a booking arriving over a window the
    /// staff left open keeps it: the arriving booking takes the bay, and then
    /// admission plays its ordinary part.
    /// </summary>
    private void EndOwnUnlockFromWeb()
    {
        // An ordinary booking arriving over an early-unlock window: the window closes,
        // the booking enters on its own merits, and its own finish relocks the bay.
        if (_simLockUnlockGrant && !SupersedingUnlock)
        {
            var superseding = _bookingService.CurrentBooking;
            if (superseding != null && _activeBooking?.Id != superseding.Id &&
                superseding.Id != _simLockGrantUnderBookingId)
            {
                App.Log("BookingLock",
                    $"The web stopped delivering the bay's staff unlock as booking {superseding.Id} arrived: " +
                    "the booking takes the bay, nothing was ended from the portal");
                return;
            }
        }

        EndOwnUnlockId("the web stopped delivering it (ended from the portal)");
        if (_activeLockWindow != null) return;

        if (_simLockUnlockGrant && _simLockGrantKind == GrantExpiryKind.StaffChoice)
        {
            App.Log("BookingLock", "The staff unlock was ended from the portal: normal locking resumes");
            ClearStaffGrant(false);
            _admitNextBookingBy = null;
            _admitNextBookingActionId = null;
            EndUnlockSession("the staff unlock was ended from the portal", true);
        }
        else if (!_simLockUnlockGrant && _unlockedBookingId is int unlocked)
        {
            App.Log("BookingLock", $"The staff unlock for booking {unlocked} was ended from the portal: the booking's lock comes back, and its PIN opens it");
            _unlockedBookingId = null;
            _unlockedBookingPin = null;
        }
        PersistLockSession();
    }

    /// <summary>
    /// The machine's own record of a staff-key-only lock, so a portal or network
    /// outage that lasts through a restart cannot lapse a supervision the staff
    /// authorized.
    /// </summary>
    private static string LocalHoldPath => Path.Combine(AppConfigurationService.SettingsDir, "staff-hold.json");

    /// <summary>
    /// Lock the bay with no booking waiting: turn the actions the staff selected off,
    /// remember the record locally so the supervision survives a restart, and show
    /// the hold lock.
    /// </summary>
    private void OpenStaffHold(StaffLockChoice choice, PinPrincipal? principal)
    {
        var opened = DateTime.UtcNow;
        var expires = LockBayCardRules.ExpiresUtc(choice, opened);
        var id = Guid.NewGuid().ToString();
        var endedBooking = DescribeStandingUnlock();
        var endedBookingId = _bookingService.CurrentBooking?.Id;
        _remoteLock = new RemoteLockInfo(expires, null, opened,
            choice.Actions, choice.Purpose, id, choice.Mode);
        _remoteLockIsLocal = true;
        _remoteLockDismissed = false;
        SaveLocalHold(_remoteLock);
        App.Log("BookingLock", $"Staff-key-only lock opened at the bay (PIN '{principal?.Name}') until {expires:HH:mm:ss}Z [{choice.Mode}]" +
                               $" projector={Show(choice.Projector)} simulator={Show(choice.Simulator)} launch_monitor={Show(choice.LaunchMonitor)} purpose={choice.Purpose ?? "none"}");
        var eventContext = LockEventContext(endedBooking) ?? [];
        // The parking context is the STAFF'S ANSWER, not a set of bay action results, so
        // none of the tri-states ride in.
        foreach (var (key, value) in LockBayCardRules.EventContext(choice with
                 {
                     // Cleared before merging, not written through: a key whose
                     // value is null would put a key in the bag that "is absent
                     // when unknown" has to read as a deliberate clearing.
                     Projector = null,
                     Simulator = null,
                     LaunchMonitor = null,
                 }, opened, id))
        {
            eventContext[key] = value;
        }
        eventContext["state"] = WindowModelRules.StaffLockState(choice.Projector, LockAppState(choice));
        _nextLockReasonOverride = "staff_hold";
        _nextLockContext = ManagedPinRules.Attribute(principal, eventContext);
        _nextLockEndedBookingId = endedBookingId;
        var hadRemote = EndRemoteWindowLocally(opened, false);
        // The hold's events commit together as one outbox group.
        using var group = BayEventOutbox.Together();
        var appChoice = ChooseEntryMode(choice.AppMode, id, principal, false);
        OpenLockEntry(choice, id, expires);
        RevokeUnlockGrants("a staff-key-only lock was opened at the bay", hadRemote, choice.Projector);
        ApplyLockActions(choice.Actions, "the Lock bay card asked for the projector off", id);
        try
        {
            EnforceSimLockState();
        }
        finally
        {
            _nextLockReasonOverride = null;
            _nextLockContext = null;
            _nextLockEndedBookingId = null;
        }
        if (appChoice != null)
        {
            _appMode.Report(appChoice, principal);
        }
    }

    private static void SaveLocalHold(RemoteLockInfo hold)
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(LocalHoldPath, JsonSerializer.Serialize(
                new PersistedStaffHold(hold.Id ?? "", WireTime.Iso(hold.ExpiresAtUtc),
                    WireTime.Iso(hold.UpdatedAtUtc ?? DateTime.UtcNow), hold.Mode, hold.Purpose)));
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The staff-key-only lock could not be saved: {ex.Message}");
        }
    }

    private void ForgetLocalHold()
    {
        _remoteLockIsLocal = false;
        try
        {
            if (File.Exists(LocalHoldPath)) File.Delete(LocalHoldPath);
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The saved staff-key-only lock could not be removed: {ex.Message}");
        }
    }

    /// <summary>
    /// Read the on-disk hold once, the first time the bay looks for one. A missing,
    /// unreadable or lapsed one is forgotten; one that still stands becomes the bay's
    /// hold again.
    /// </summary>
    private void RestoreLocalHoldOnce()
    {
        if (_localHoldRestoreTried) return;
        _localHoldRestoreTried = true;
        try
        {
            if (!File.Exists(LocalHoldPath)) return;
            var saved = JsonSerializer.Deserialize<PersistedStaffHold>(File.ReadAllText(LocalHoldPath));
            if (saved == null || CrashReportRules.ParseIsoUtc(saved.ExpiresAt) is not DateTime expires ||
                expires <= BookingService.ServerNowUtc() || _remoteLock != null)
            {
                ForgetLocalHold();
                return;
            }

            _remoteLock = new RemoteLockInfo(expires, null,
                CrashReportRules.ParseIsoUtc(saved.OpenedAt), null,
                saved.Purpose, string.IsNullOrEmpty(saved.Id) ? null : saved.Id, saved.Mode);
            _remoteLockIsLocal = true;
            App.Log("BookingLock", $"Restart: a staff-key-only lock opened at this bay still stands until {expires:HH:mm:ss}Z");
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The saved staff-key-only lock could not be restored: {ex.Message}");
        }
    }

    private void EnforceSimLockState()
    {
        StandDownService.Tick();
        RestoreLocalHoldOnce();
        TryRestoreLockSession();
        EnforceSimLockStateCore();
        ObserveBayUse();
        PersistLockSession();
    }

    // Portal-driven stand-down transitions, which may arrive off the UI thread. On a
    // simulation-lock transition the transition wins: a sim lock newly covered closes
    // the standing lock, a sim lock no longer covered admits the booking, keeps a
    // standing unlock open, or locks the bay.
    private void OnStandDownChanged(StandDownTransition change)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnStandDownChanged(change));
            return;
        }

        if (_isExiting) return;

        var before = change.Before?.Scope ?? StandDownScope.Nothing;
        var after = change.After?.Scope ?? StandDownScope.Nothing;
        var actionId = StandDownRules.PortalActionId(change);

        if (!before.SimLock && after.SimLock && _activeLockWindow != null)
        {
            // Sim lock stood down: close the standing lock so the bay is not parked
            // beneath a window for no reason.
            App.Log("BookingLock", "Stand-down covers the sim lock — closing the standing lock");
            _activeLockWindow.TeardownActor = "stand_down";
            _activeLockWindow.TeardownContext = HeartbeatBlockRules.WithActionId(null, actionId);
            _activeLockWindow.ForceClose();
            _activeLockWindow = null;
        }

        if (before.SimLock && !after.SimLock)
        {
            var booking = _activeBooking ?? EarlyUnlockBooking();
            if (booking != null)
            {
                RegisterBookingPin(booking);
                if (!UnlockMemoHolds(booking))
                {
                    // The state no longer covers the lock: admit now, and say who did.
                    _admitNextBookingBy = "stand_down";
                    _admitNextBookingActionId = actionId;
                    AdmitIfThrough(booking);
                }
                EnforceSimLockState();
            }
            else if (UnlockStands)
            {
                // Nothing changed as far as a standing unlock can see: the state
                // never covered a locked bay with nobody at it, so an open is its
                // open either way and this transition does not take it down.
                App.Log("BookingLock", "Stand-down no longer covers the sim lock: an unlock stands, the bay stays open");
                EnforceSimLockState();
            }
            else
            {
                App.Log("BookingLock", "Stand-down no longer covers the sim lock: no booking and no unlock, so the bay locks");
                _nextLockReasonOverride = "stand_down_ended";
                _nextLockContext = HeartbeatBlockRules.WithActionId(null, actionId);
                try
                {
                    EnforceSimLockState();
                }
                finally
                {
                    _nextLockReasonOverride = null;
                    _nextLockContext = null;
                }
            }
        }
        else
        {
            EnforceSimLockState();
        }

        if (before.Projector && !after.Projector)
        {
            // The stand-down's standing projector-off yields: the projector control is
            // told whether the bay is in use by a booking or a standing unlock.
            _projectorControl?.OnStandDownEnded(_bookingService.CurrentBooking != null || UnlockStands, actionId);
        }

        UpdateGuestOverlayVisibility();
    }

    private void ObserveBayUse()
    {
        _appWindows.RefreshNow();
        ObserveStartRecords();
        try
        {
            ObserveBayUseCore();
        }
        finally
        {
            _appWindows.Tick();
        }
        WatchGsproCopies();
    }

    /// <summary>
    /// Whether the one-copy guard is on for this bay, from the GSPro settings and
    /// whether the simulator is stood down.
    /// </summary>
    private static bool OneCopyEnabled() =>
        GsproOneCopyRules.Enabled(
            ((App)System.Windows.Application.Current).CurrentSettings?.Gspro?.OneCopy,
            StandDownService.Covers(StandDownKey.Simulator));

    /// <summary>
    /// A second copy was closed: the bay says so through its notice toast. The
    /// window's action row offers Restart GSPro when WelmeTor runs that install
    /// (managed).
    /// </summary>
    private void ShowOneCopyNotice()
    {
        bool managed = _appLifecycle.GsproManaged;
        try
        {
            NoticeToast.ShowWithActions("WelmeTor", "GSPro is already running. The second copy was closed.",
                GsproOneCopyRules.NoticeFor,
                "Keep playing", null,
                managed ? "Restart GSPro" : null, managed ? RestartGsproForGuest : null);
        }
        catch (Exception ex)
        {
            // The notice is a courtesy: a failure to show it must never take the bay down.
            App.LogError("GsproOneCopy", $"The notice could not be shown: {ex.Message}");
        }
    }

    /// <summary>
    /// The bay's connection was lost: same toast, offering Try again — pressing
    /// GSPro's own reset — and Restart GSPro on managed bays.
    /// </summary>
    private void ShowConnectionLostNotice()
    {
        bool managed = _appLifecycle.GsproManaged;
        try
        {
            NoticeToast.ShowWithActions("WelmeTor", "The launch monitor connection was lost.",
                GsproOneCopyRules.LostNoticeFor,
                "Try again", RetryConnectResetForGuest,
                managed ? "Restart GSPro" : null, managed ? RestartGsproForGuest : null);
        }
        catch (Exception ex)
        {
            App.LogError("GsproOneCopy", $"The lost-connection notice could not be shown: {ex.Message}");
        }
    }

    /// <summary>
    /// The notice's Try again: press GSPro's own Connect reset, log what happened.
    /// </summary>
    private async void RetryConnectResetForGuest()
    {
        try
        {
            var reset = _gsProConnectReset;
            if (reset == null) return;
            App.Log("GsproOneCopy", "Try again tapped on the lost-connection notice: pressing GSPro's reset");
            var outcome = await reset.ResetAsync();
            // GSPro being open is the condition this action serves: a found window is a
            // found connection, and the reset's own no-window wording must not tell the
            // guest a launch monitor Try again repaired still failed.
            bool ok = outcome.Succeeded || outcome.AlreadyRunning;
            var data = new Dictionary<string, object?> { ["from"] = "one_copy_notice", ["connect_reset"] = ok ? "pressed" : "failed" };
            if (!ok) data["connect_reset_detail"] = outcome.Detail;
            BayEventOutbox.Emit("gspro.connect_reset_retried", bookingId: _bookingService.CurrentBooking?.Id, context: data);
            App.Log("GsproOneCopy", $"Reset {(ok ? "pressed" : "failed")}: {outcome.Detail}");
            if (ok) NoticeToast.Show("WelmeTor", "Launch monitor reconnected.");
            else ShowConnectionLostNotice();
        }
        catch (Exception ex)
        {
            App.LogError("GsproOneCopy", $"Try again failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The notice's Restart GSPro (managed bays only): close every copy, wait for
    /// GSPro to be gone, then start one through the bay's lifecycle operation.
    /// </summary>
    private async void RestartGsproForGuest()
    {
        try
        {
            App.Log("GsproOneCopy", "Restart GSPro tapped on the notice: closing every copy, then starting one");
            BayEventOutbox.Emit("gspro.restarted_by_guest", bookingId: _bookingService.CurrentBooking?.Id, context: new() { ["from"] = "one_copy_notice" });
            _appLifecycle.RequestByStaff("gspro", false, null, "one_copy_notice");
            int waited = 0;
            while (waited < 180 && ((_playerSync?.GsproRunning ?? false) ||
                                    _appLifecycle.ActionState("gspro").InFlight))
            {
                await System.Threading.Tasks.Task.Delay(500);
                waited++;
            }
            if (_playerSync?.GsproRunning ?? false)
            {
                App.LogError("GsproOneCopy", "GSPro was still running 90 s after the restart's close was asked; nothing was started");
                return;
            }
            _appLifecycle.RequestByStaff("gspro", true, null, "one_copy_notice");
        }
        catch (Exception ex)
        {
            App.LogError("GsproOneCopy", $"Restart GSPro failed: {ex.Message}");
        }
    }

    private void WatchGsproCopies()
    {
        if (OneCopyEnabled()) return;   // the guard is the stronger version of this
        var player = _playerSync;
        if (player == null) return;
        try
        {
            _gsproCopies = player.ProcessCounts();
        }
        catch
        {
            return;
        }
        if (DuplicateProcessRules.Next(_gsproCopiesReported, _gsproCopies) is not { } step) return;

        _gsproCopiesReported = step.Reported;
        App.Log("GsproCopies", step.Cleared
            ? "GSPro and GSPconnect are back to one copy each (or none)"
            : $"More than one copy is running: GSPro x{_gsproCopies.Item1}, GSPconnect x{_gsproCopies.Item2}. Reported; nothing is closed.");
        BayEventOutbox.Emit(step.Cleared ? "gspro.duplicate_cleared" : "gspro.duplicate_processes",
            bookingId: _bookingService.CurrentBooking?.Id,
            context: new()
            {
                ["gspro_count"] = _gsproCopies.Item1,
                ["gspconnect_count"] = _gsproCopies.Item2,
            });
    }

    private void ObserveBayUseCore()
    {
        var app = (App)Application.Current;
        if (!app.IsSubscriptionLicensed || app.CurrentSettings == null || !_bookingService.HasHeartbeatSnapshot) return;

        // The live operation is what holds — a grant is a memory of what the staff asked.
        if (HoldInForce)
        {
            _appLifecycle.Observe(BayUse.Held, _bookingService.CurrentBooking, null, false);
            _gsproForeground?.Observe(false);
            return;
        }

        var booking = _bookingService.CurrentBooking;
        if (booking != null) AdmitIfThrough(booking);
        var bayUse = booking != null ||
                     (CurrentBookingOptions().SimLockEnabled == true
                         ? _activeLockWindow == null
                         : _relockGraceUntil is { } grace && BookingService.ServerNowUtc() < grace);
        var options = bayUse ? _pendingUseOptions : null;
        if (bayUse) _pendingUseOptions = null;
        _appLifecycle.Observe(bayUse ? BayUse.InUse : BayUse.Idle, booking, options, SupersedingUnlock);
        _gsproForeground?.Observe(bayUse);
    }

    private void EnforceSimLockStateCore()
    {
        var app = (App)Application.Current;
        if (!app.IsSubscriptionLicensed)
        {
            if (_activeLockWindow != null)
            {
                App.Log("BookingLock", "Machine unlicensed — closing standing lock");
                _activeLockWindow.TeardownActor = "unlicensed";
                _activeLockWindow.ForceClose();
                _activeLockWindow = null;
            }
            return;
        }

        // A stood-down sim lock closes the standing lock now rather than on whichever
        // heartbeat happens to fire next.
        if (StandDownService.Covers(StandDownKey.SimLock))
        {
            if (_activeLockWindow != null)
            {
                App.Log("BookingLock", "The sim lock is stood down — closing the standing lock");
                _activeLockWindow.TeardownActor = "stand_down";
                _activeLockWindow.ForceClose();
                _activeLockWindow = null;
            }
            return;
        }

        // Hold outranks every booking-state path: while the supervision stands the
        // bay runs the hold — a window already parked there is brought into line with it,
        // otherwise one opens — and nothing else is decided this tick.
        if (EnforceRemoteHold(out bool remoteEnded)) return;
        if (!remoteEnded)
        {
            ConvergeNormalLocking();
            return;
        }

        // The hold ended and its lock window was taken down: ordinary normal locking
        // converges in the same breath.
        _nextLockReasonOverride = "remote_lock_expired";
        // A remote lock expiring is a lock replacing the window above it.
        _lockHandoff = (BookingLockReason.Hold, null);
        try
        {
            ConvergeNormalLocking();
        }
        finally
        {
            _nextLockReasonOverride = null;
            _lockHandoff = null;
        }
        if (_activeLockWindow == null)
        {
            BayEventOutbox.Emit("sim_lock.unlocked", BookingLockReason.Hold, reason: "remote_lock_expired",
                context: HeartbeatBlockRules.WithActionId(null, _endedHoldActionId));
        }
        _endedHoldActionId = null;
    }

    /// <summary>
    /// Bring the open window into line with the hold it is under, and say whether the
    /// hold is the bay's state now. A hold past its expiry ends here and is forgotten;
    /// a hold window standing with no hold behind it is closed, and <paramref name="ended"/>
    /// reports that.
    /// </summary>
    private bool EnforceRemoteHold(out bool ended)
    {
        ended = false;
        if (_remoteLock is { } held && BookingService.ServerNowUtc() >= held.ExpiresAtUtc)
        {
            App.Log("BookingLock", "Remote hold expired locally — normal locking resumes");
            _endedHoldActionId = held.Id;
            _remoteLock = null;
            _remoteLockDismissed = false;
            ForgetLocalHold();
        }
        if (HoldInForce)
        {
            var message = _remoteLock!.Message;
            if (_activeLockWindow is { } window && window.LockReason == BookingLockReason.Hold)
            {
                if (!string.Equals(window.Subtitle, message, StringComparison.Ordinal))
                {
                    window.UpdateSubtitle(message);
                }
            }
            else
            {
                App.Log("BookingLock", "Remote hold in force — showing hold lock");
                OpenLockWindow(BookingLockReason.Hold, "remote_lock", message);
            }
            return true;
        }
        if (_activeLockWindow is { } held2 && held2.LockReason == BookingLockReason.Hold)
        {
            App.Log("BookingLock", "Remote hold ended — converging to normal locking");
            held2.TeardownActor = "replaced";
            held2.ForceClose();
            _activeLockWindow = null;
            ended = true;
        }
        return false;
    }

    /// <summary>
    /// Close the standing lock for a lock that is replacing it, and converge at once:
    /// the bay is never handed a moment unlocked. The closed window's reason and booking
    /// ride across to the converge, so the lock that takes over names what it took over;
    /// and when the converge opened no window, one sim_lock.unlocked is emitted for the
    /// window that just ended, since nothing else will write that line (GSP-255).
    /// </summary>
    private void HandOffStandingLock(string actor, Action converge, int? endedBookingId = null)
    {
        if (_activeLockWindow is not { } window)
        {
            converge();
            return;
        }
        // Read off the closed window before close tears its reason apart: which
        // window was standing, and whose booking it belonged to, so the line below
        // and the replacing window's event both keep the booking's name.
        var reason = window.LockReason;
        var handedBookingId = LockEventBookingId(window) ?? endedBookingId;
        window.TeardownActor = "replaced";
        window.ForceClose();
        _activeLockWindow = null;
        _lockHandoff = (reason, handedBookingId);
        try { converge(); }
        finally { _lockHandoff = null; }
        if (_activeLockWindow == null && !_isExiting)
        {
            BayEventOutbox.Emit("sim_lock.unlocked", reason, reason: actor, bookingId: handedBookingId);
        }
    }

    /// <summary>
    /// The booking a lock window was about, for the reason-scoped event fields.
    /// A booking's window names the booking; a cancellation's names the nominated
    /// one; an open's names neither.
    /// </summary>
    private int? LockEventBookingId(BookingLockWindow window) =>
        window.Booking?.Id ?? (window.LockReason == BookingLockReason.Cancellation ? _cancellationBookingId : null);
}
