/*
 * Handles booking events for the main window: a booking activating, continuing into the next one,
 * pending, sent ahead, updated, ending or breaking its roster rules, plus the one routine that
 * shows the booking lock window. Most handlers queue their work on the window's dispatcher and
 * then update shared fields: the active booking, the session's roster baseline and carried names,
 * the rules given to each round service, the player sync's active and pending booking, and the
 * open lock window. Activation starts a fresh session with a new baseline. A continuation keeps
 * the session's baseline and carried names and moves the staff-grant, window and mode markers from
 * the held booking's id to the new one. OpenLockWindow runs its suppression checks in a fixed
 * order before it replaces or refreshes a window, emits a sim_lock.locked event and persists the
 * lock session.
 */
using WelmeTor.Models;
using WelmeTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Windows;

public partial class MainWindow
{
    private void OnBookingActivated(BookingInfo booking)
    {
        // Whatever thread raises the event, the body runs on the dispatcher, so this handler and
        // the other queued handlers change the shared fields one at a time.
        Dispatcher.BeginInvoke(() =>
        {
            TryRestoreLockSession();
            // A continuation may already have made this booking the active one; activating it
            // again would reset the session it carried, so nothing more is done.
            if (_activeBooking?.Id == booking.Id)
            {
                App.Log("Booking", $"Activated id={booking.Id} - already held as a continuation, nothing to do");
                return;
            }
            // When a grace session is kept and the rules say this booking continues it, the
            // booking takes over that session with the grace baseline and carried names instead of
            // starting fresh.
            if (_graceSession is { } grace
                && BookingContinuationRules.ContinuesDuringGrace(grace.Booking.Id, _relockGraceUntil, BookingService.ServerNowUtc(), booking))
            {
                ContinueSession(grace.Booking, booking, grace.RosterBaseline, grace.CarriedNames, "during re-lock grace");
                return;
            }
            // From here this is a new session, so no grace session stays and no names are carried.
            _graceSession = null;
            _sessionCarriedNames = Array.Empty<string>();
            App.Log("Booking", $"Activated id={booking.Id} players={booking.Players.Count}");
            AdmitIfThrough(booking);
            AcceptDeliveredLetIn(booking);
            // covered is true when the unlock memo holds for this booking; when it does not, the
            // remembered unlocked booking id and PIN are cleared so they cannot apply to it.
            var covered = UnlockMemoHolds(booking);
            if (!covered)
            {
                _unlockedBookingId = null;
                _unlockedBookingPin = null;
            }
            // A superseding timed unlock leaves everything as it is. A staff grant made under this
            // same booking stands. Any other staff grant ends because the booking takes the bay.
            // With no grant, only the lock-session options are cleared.
            var superseding = SupersedingUnlock;
            if (superseding)
            {
                App.Log("BookingLock", $"Booking {booking.Id} activated under a timed unlock that supersedes it — no lock, no PIN");
            }
            else if (_simLockUnlockGrant && _simLockGrantUnderBookingId == booking.Id)
            {
                App.Log("BookingLock", $"Booking {booking.Id} activated under a staff unlock made while it already had the bay: the unlock stands");
            }
            else if (_simLockUnlockGrant)
            {
                App.Log("BookingLock", $"Booking {booking.Id} activated: the standing unlock ends and the booking takes the bay");
                ClearStaffGrant(bookingTookBay: true);
                EndUnlockSession($"booking {booking.Id} took the bay", true);
            }
            else
            {
                _lockSessionUseOptions = null;
            }

            // Activation closes any re-lock grace that was still open.
            _relockGraceUntil = null;
            _activeBooking = booking;
            // A booking without a PIN leaves PinService untouched here.
            if (!string.IsNullOrEmpty(booking.BookingPin))
                PinService.SetBookingPin(booking.BookingPin, booking.EndAt);

            var opts = CurrentBookingOptions();
            // The baseline holds the normalized names present at activation and compares them
            // ignoring case, so "Ann" and "ann" count once. ComputeWildcardSlots later counts
            // names outside this set.
            _bookingRosterBaseline = new HashSet<string>(
                booking.Players.Select(p => PlayerNameNormalizer.Normalize(p.Name)),
                StringComparer.OrdinalIgnoreCase);
            // At activation the rules allow exactly the booking's names with zero wildcard slots.
            // When the option is off, null is given to every round service.
            var rules = opts.LockOnUnauthorizedPlayer
                ? new BookingRules(booking.Id, booking.Players.Select(p => p.Name).ToList(), 0)
                : null;
            foreach (var service in _roundServices)
                service.ActiveBookingRules = rules;

            if (_playerSync != null)
            {
                var policy = GspBookingSyncPolicy.FromOptions(opts.Gspro);
                _playerSync.ActiveBooking = booking;
                _playerSync.ActivePolicy = policy;
                // Once the pending booking has become active, it is no longer kept as pending.
                if (_playerSync.PendingBooking?.Id == booking.Id)
                    _playerSync.PendingBooking = null;
                // The sync task is started without being awaited, and only when the policy changes
                // something or the roster mirror is on.
                if (policy.AppliesAnyChange || GsproMirrorActive())
                    _ = _playerSync.SyncPlayersToBookingAsync(booking, policy);
            }

            // A Reserved lock opens only when the unlock memo does not cover the booking and no
            // superseding unlock stands. SimLockEnabled must also be true, or be unset while the
            // booking carries a PIN. For example, with null and an empty PIN, no lock opens.
            if (!covered && !superseding
                && (opts.SimLockEnabled == true || (opts.SimLockEnabled == null && !string.IsNullOrEmpty(booking.BookingPin))))
                OpenLockWindow(BookingLockReason.Reserved, "booking_activated", null, booking);

            _projectorControl?.OnBookingActivated(booking);
            ObserveBayUse();
            // The lock session is persisted only after every change above.
            PersistLockSession();
        });
    }

    /// <summary>One booking making way for the next. The bay switches from
    /// booking to booking without going idle: the session carries on and
    /// the new booking takes over its roster, PIN and rules.</summary>
    private void OnBookingContinued(BookingInfo held, BookingInfo next)
    {
        // A continuation at a booking's end keeps the current session's baseline and carried
        // names.
        Dispatcher.BeginInvoke(() => ContinueSession(held, next, _bookingRosterBaseline, _sessionCarriedNames, "at its end"));
    }

    /// <summary>
    /// Shared by the end-of-booking continuation and by the two grace paths. when only labels the
    /// log line.
    /// </summary>
    private void ContinueSession(BookingInfo held, BookingInfo booking,
        HashSet<string>? rosterBaseline, IReadOnlyList<string> carriedNames, string when)
    {
        // Moving the grant's booking id means that a later activation of the new booking takes the
        // grant as one made under it and lets it stand.
        if (_simLockGrantUnderBookingId == held.Id)
            _simLockGrantUnderBookingId = booking.Id;
        _appWindows.BookingContinued(held.Id, booking.Id);
        _appMode.BookingContinued(held.Id, booking.Id);
        if (_modeAskedBookingId == held.Id) _modeAskedBookingId = booking.Id;
        // Here covered means no lock window is open at the switch, which is a different test from
        // the unlock memo used on activation.
        var covered = _activeLockWindow == null;
        App.Log("Booking", $"Continued id={held.Id} -> id={booking.Id} ({when}) players={booking.Players.Count} " +
            $"session_end={BookingContinuationRules.SessionEnd(booking):HH:mm:ss}Z" +
            $" bay={(covered ? "unlocked - unlock carries" : "locked - takes the new PIN")}");

        // The grace window, if it was still open, has done its job.
        _graceSession = null;
        _relockGraceUntil = null;

        // Unless a superseding unlock stands, any staff grant ends as the new booking takes the
        // bay.
        if (!SupersedingUnlock)
            ClearStaffGrant(bookingTookBay: true);

        _activeBooking = booking;
        // A bay that was unlocked through that moment carries the unlock on: its
        // end time and window move to the next booking and nothing else does.
        _unlockedBookingId = covered ? booking.Id : null;
        _unlockedBookingPin = covered ? booking.BookingPin : null;
        // The held booking's PIN is cleared before the new booking's PIN is registered, so the old
        // one is no longer set from here.
        PinService.ClearBookingPin();
        RegisterBookingPin(booking);
        // The roster baseline is the one this session started from: a
        // continuation is still the same session.
        _bookingRosterBaseline = rosterBaseline ??
            new HashSet<string>(held.Players.Select(p => PlayerNameNormalizer.Normalize(p.Name)),
                StringComparer.OrdinalIgnoreCase);
        _sessionCarriedNames = BookingContinuationRules.Carry(carriedNames, held);

        // The new booking's lock allows the carried names plus this one's.
        var opts = CurrentBookingOptions();
        // Unlike activation, the new rules also count wildcard slots against the session's
        // baseline, which was rebuilt just above.
        var rules = opts.LockOnUnauthorizedPlayer
            ? new BookingRules(
                booking.Id,
                BookingContinuationRules.AllowedNames(_sessionCarriedNames, booking),
                ComputeWildcardSlots(booking))
            : null;
        foreach (var service in _roundServices)
            service.ActiveBookingRules = rules;

        if (_playerSync != null)
        {
            _playerSync.ActiveBooking = booking;
            _playerSync.ActivePolicy = GspBookingSyncPolicy.FromOptions(opts.Gspro);
            if (_playerSync.PendingBooking?.Id == booking.Id)
                _playerSync.PendingBooking = null;
        }

        // Only a Reserved lock is tied to a booking, so only that kind of window is retargeted to
        // the new one.
        if (_activeLockWindow?.LockReason == BookingLockReason.Reserved)
            _activeLockWindow.UpdateBooking(booking);
        _projectorControl?.OnBookingActivated(booking);
        ObserveBayUse();
    }

    private static BookingOptions CurrentBookingOptions()
    {
        // With no settings loaded, default booking options are used.
        return ((App)System.Windows.Application.Current).CurrentSettings?.Booking ?? new BookingOptions();
    }

    private static bool GsproMirrorActive()
    {
        var gspro = ((App)System.Windows.Application.Current).CurrentSettings?.Gspro;
        // The mirror is on only when RemoveUnmanagedPlayers is explicitly true and roster sync is
        // not explicitly false; null counts as enabled.
        return gspro != null
            && gspro.RemoveUnmanagedPlayers == true
            && gspro.RosterSyncEnabled != false;
    }

    /// <summary>Roster entries beyond the names this booking brought.</summary>
    private int ComputeWildcardSlots(BookingInfo booking)
    {
        // Without a baseline there are no wildcard slots. Example: with baseline {ann, bob} and
        // players Ann, Bob, Cy, cy and a blank name, and names that normalize to themselves, only
        // Cy counts, so the result is 1.
        if (_bookingRosterBaseline == null) return 0;
        return booking.Players
            .Select(p => PlayerNameNormalizer.Normalize(p.Name))
            .Where(n => !string.IsNullOrWhiteSpace(n) && !_bookingRosterBaseline.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    private void OnBookingPending(BookingInfo booking)
    {
        Dispatcher.BeginInvoke(() =>
        {
            TryRestoreLockSession();
            // AdoptContinuation is called only after the grace check passes. If the service does
            // not adopt the booking, it is handled as a normal pending booking.
            if (_graceSession != null && BookingContinuationRules.ContinuesDuringGrace(_graceSession.Booking.Id, _relockGraceUntil, BookingService.ServerNowUtc(), booking)
                && _bookingService.AdoptContinuation(booking.Id))
            {
                ContinueSession(_graceSession.Booking, booking, _graceSession.RosterBaseline, _graceSession.CarriedNames, "during re-lock grace, ahead of its start");
                return;
            }
            App.Log("Booking", $"Pending id={booking.Id} players={booking.Players.Count}");
            AdmitIfThrough(booking);
            if (_playerSync != null)
            {
                _playerSync.PendingBooking = booking;
                // The pending booking's roster is staged ahead of its start; the task is not
                // awaited.
                _ = _playerSync.PreStagePendingBookingAsync(booking);
            }
            EnforceSimLockState();
        });
    }

    /// <summary>Arms a timer that lets a booking sent ahead take the bay on
    /// the bay's own clock, without waiting for a heartbeat. The heartbeat
    /// still takes it when it gets there first.</summary>
    private void ArmAheadTake(AheadBookingInfo ahead)
    {
        // The timer is created once and reused. Stopping it first means a new arming replaces the
        // old deadline.
        _aheadTakeTimer ??= CreateAheadTakeTimer();
        _aheadTakeTimer.Stop();
        // The extra 250 ms makes the tick land just after the take time. Example: take at 12:00:00
        // and server time 11:59:50 give an interval of 10.25 s.
        var due = ahead.TakesBayAtUtc - BookingService.ServerNowUtc() + TimeSpan.FromMilliseconds(250);
        // A take more than six hours away arms nothing, and the timer stays stopped.
        if (due > TimeSpan.FromHours(6)) return;
        // A take time already past gives a zero interval, so the tick comes as soon as the
        // dispatcher runs it.
        _aheadTakeTimer.Interval = due < TimeSpan.Zero ? TimeSpan.Zero : due;
        _aheadTakeTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateAheadTakeTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer();
        timer.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so each arming fires at most once.
            timer.Stop();
            if (_isExiting) return;
            TakeAheadBookingIfDue();
            EnforceSimLockState();
        };
        return timer;
    }

    private void TakeAheadBookingIfDue()
    {
        var ahead = _heartbeat.AheadBooking;
        if (ahead == null) return;
        // Any of a staff grant, a remote unlock window or a remote hold counts as staff control
        // when the rules decide.
        var staff = _simLockUnlockGrant || _remoteUnlockExpiresUtc != null || HoldInForce;
        if (!EndedBookingRules.AheadTakesBayNow(ahead, BookingService.ServerNowUtc(), _bookingService.CurrentBooking?.Id, staff)) return;
        App.Log("BookingLock",
            $"Booking {ahead.Booking.Id}, sent ahead, takes the bay now on the bay's own clock" +
            (ahead.LetIn != null ? " (let in at its time)" : ""));
        // The id is recorded only when the service actually took the booking, so ApplyAheadBooking
        // can keep it against heartbeats that lag behind.
        if (_bookingService.TakeHeld(ahead.Booking)) _takenAheadId = ahead.Booking.Id;
    }

    private void ApplyAheadBooking(AheadBookingInfo? ahead)
    {
        // A booking this window already took must survive the heartbeats that
        // have not caught up to that yet; once the bay no longer holds it, the
        // bay follows the heartbeat again.
        if (_takenAheadId is { } taken)
        {
            // While the taken booking is current, the marker is dropped once the heartbeat stops
            // reporting it as ahead.
            if (_bookingService.CurrentBooking?.Id == taken)
            {
                if (_heartbeat.AheadBooking?.Booking.Id != taken) _takenAheadId = null;
            }
            else
            {
                _takenAheadId = null;
                App.Log("BookingLock",
                    $"Booking {taken} was taken on the bay's own clock and this heartbeat does not hand it over: the bay follows the heartbeat");
            }
        }

        // With no booking ahead, or with it already current, only the earlier staged state needs
        // undoing.
        if (ahead == null || _bookingService.CurrentBooking?.Id == ahead.Booking.Id)
        {
            if (_aheadBookingId is not { } prev) return;
            _aheadBookingId = null;
            _aheadBookingKey = null;
            // If the previously staged booking is now current, its roster is in use and is not
            // dropped.
            if (_bookingService.CurrentBooking?.Id == prev) return;
            if (_playerSync?.PendingBooking?.Id == prev)
                _playerSync.PendingBooking = null;
            App.Log("Booking", $"Booking id={prev} is no longer sent ahead and has not taken the bay: its staged roster is dropped");
            return;
        }

        var next = ahead.Booking;
        // The take timer is armed even while another booking runs, so the take can still happen on
        // time.
        ArmAheadTake(ahead);

        // Staging only applies while the bay has no current booking: while one
        // is running, the heartbeat's current-booking logic owns the roster.
        if (_bookingService.CurrentBooking != null) return;

        // Staging can run on every heartbeat, so it only runs when there is
        // something new. The key includes who is coming and the take time.
        var key = AppWindowRules.AheadKey(next.Id, next.Players.Select(p => p.Name), ahead.TakesBayAtUtc);
        // For example, the same id, players and take time give the same key, and staging is
        // skipped.
        if (key == _aheadBookingKey) return;

        App.Log("Booking", $"{(_aheadBookingId == next.Id ? "Ahead updated" : "Ahead")} id={next.Id} players={next.Players.Count} " +
            $"takes the bay at {ahead.TakesBayAtUtc:HH:mm:ss}Z: staged for an app that starts first; the bay is not its yet");
        _aheadBookingId = next.Id;
        _aheadBookingKey = key;
        if (_playerSync != null)
        {
            _playerSync.PendingBooking = next;
            _ = _playerSync.PreStagePendingBookingAsync(next);
        }
    }

    /// <summary>
    /// Runs inside OnBookingUpdated's dispatcher work and queues nothing itself.
    /// </summary>
    private void OnPendingBookingUpdated(BookingInfo booking)
    {
        App.Log("Booking", $"Pending updated id={booking.Id}");
        if (_playerSync != null)
        {
            _playerSync.PendingBooking = booking;                    // retarget fallback sync
            _ = _playerSync.PreStagePendingBookingAsync(booking);    // keep mirror in sync
        }
        // The PIN is registered again only when this pending booking is the one the early unlock
        // belongs to.
        if (EarlyUnlockBooking()?.Id == booking.Id)
            RegisterBookingPin(booking);
        if (_activeLockWindow?.LockReason == BookingLockReason.Reserved)
            _activeLockWindow.UpdateBooking(booking);
        EnforceSimLockState();
    }
    private void OnBookingViolationCleared(int bookingId)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Only a violation lock closes here; a lock of any other kind stays.
            if (_activeLockWindow is BookingLockWindow w && w.LockReason == BookingLockReason.BookingViolation)
            {
                App.Log("Booking", $"Violation cleared id={bookingId} — closing lock");
                // The standing lock is handed off with EnforceSimLockStateCore given as the
                // callback.
                HandOffStandingLock("violation_cleared", EnforceSimLockStateCore);
                ObserveBayUse();
                PersistLockSession();
            }
        });
    }

    private void OnBookingDeactivated(BookingInfo previous, BookingDeactivationReason reason)
    {
        Dispatcher.BeginInvoke(() => EndBookingSession(previous, reason));
    }

    private void OnBookingUpdated(BookingInfo booking)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // An update for a booking that is pending rather than active goes to the pending path
            // and does not touch the active session.
            if (_activeBooking?.Id != booking.Id && _bookingService.PendingBooking?.Id == booking.Id)
            {
                OnPendingBookingUpdated(booking);
                return;
            }
            App.Log("Booking", $"Updated id={booking.Id}");
            _activeBooking = booking;
            if (!string.IsNullOrEmpty(booking.BookingPin))
                PinService.SetBookingPin(booking.BookingPin, booking.EndAt);

            var opts = CurrentBookingOptions();
            // Wildcard slots count names outside the session baseline, so names added after
            // activation fit within these rules.
            var wildcardSlots = ComputeWildcardSlots(booking);
            var rules = opts.LockOnUnauthorizedPlayer
                ? new BookingRules(booking.Id, BookingContinuationRules.AllowedNames(_sessionCarriedNames, booking), wildcardSlots)
                : null;
            foreach (var service in _roundServices) service.ActiveBookingRules = rules;

            if (_playerSync != null)
            {
                _playerSync.ActiveBooking = booking;
                _playerSync.ActivePolicy = GspBookingSyncPolicy.FromOptions(opts.Gspro);
            }

            if (_activeLockWindow?.LockReason == BookingLockReason.Reserved)
                _activeLockWindow.UpdateBooking(booking);
            var covered = UnlockMemoHolds(booking);

            // A Reserved lock reopens only when no window is open and the same conditions as on
            // activation hold.
            if (_activeLockWindow == null && !covered && !SupersedingUnlock
                && (opts.SimLockEnabled == true || (opts.SimLockEnabled == null && !string.IsNullOrEmpty(booking.BookingPin))))
            {
                // A booking whose end time has passed on the server clock gets no new lock.
                var bookingStillRunning = booking.EndAt > BookingService.ServerNowUtc();
                if (bookingStillRunning)
                    OpenLockWindow(BookingLockReason.Reserved, "booking_updated", null, booking: booking);
            }
        });
    }

    private void OnBookingViolation(BookingViolationArgs args)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var playerList = string.Join(", ", args.Unauthorized);
            App.Log("Booking", $"Violation id={args.BookingId} unauthorized=[{playerList}]");
            var opts = CurrentBookingOptions();
            // With the option off, the violation is only logged.
            if (!opts.LockOnUnauthorizedPlayer) return;
            if (SupersedingUnlock)
            {
                App.Log("BookingLock", "Unauthorized-player lock suppressed: a set-time unlock that keeps going through bookings stands");
                return;
            }

            // More than one name switches both the subtitle and the title to plural wording.
            var plural = args.Unauthorized.Count > 1;
            OpenLockWindow(BookingLockReason.BookingViolation, "unauthorized_player",
                plural ? "Unauthorized players detected: " + playerList : "Unauthorized player detected: " + playerList,
                titleOverride: plural ? "Unauthorized players detected" : null);
        });
    }

    public event Action<LockDismissedEventArgs>? LockDismissed;

    /// <summary>
    /// The checks run in order: licence, ending this window's own unlock, stand-down, remote unlock
    /// window, remote hold. Then an open window is refreshed or replaced, and the event is emitted.
    /// </summary>
    private void OpenLockWindow(
        BookingLockReason reason,
        string reasonToken,
        string? subtitle,
        BookingInfo? booking = null,
        string? titleOverride = null)
    {
        if (!((App)System.Windows.Application.Current).IsSubscriptionLicensed)
        { App.Log("BookingLock", $"Suppressing {reason} lock — machine is not licensed"); return; }
        // This runs before the stand-down check, so the window's own unlock ends even when
        // stand-down then suppresses the lock.
        EndOwnUnlockId($"a {reason} lock went up", reason == BookingLockReason.Reserved);
        if (StandDownService.Covers(StandDownKey.SimLock))
        { App.Log("BookingLock", $"Suppressing {reason} lock — the sim lock is stood down"); return; }
        if (_remoteUnlockExpiresUtc is { } unlockedUntil)
        {
            // While the remote unlock window is still open, only a booking-only lock that the
            // rules let through gets past it.
            if (BookingService.ServerNowUtc() < unlockedUntil)
            {
                // A booking-only lock is still a booking manager's order: the
                // booking running right now wins the window, whatever the
                // window was promised.
                if (!SimLockConvergenceRules.BookingOnlyLockPassesWindow(reason, reasonToken, _remoteUnlockUntilBooking))
                {
                    App.Log("BookingLock", $"Suppressing {reason} lock — remote unlock window active");
                    return;
                }
                App.Log("BookingLock", $"{reason} lock ({reasonToken}) opens under the remote unlock window: the window yields to bookings, so the booking's own locks keep working");
            }
            // The unlock window ends here and normal locking resumes. Which
            // action lapsed is kept: it is the lock's cause.
            _remoteUnlockExpiresUtc          = null;
            _remoteUnlockLapsed              = true;
            _remoteUnlockLapsedActionId      = _remoteUnlockActionId;
            _remoteUnlockActionId            = null;
            _remoteUnlockActedUpdatedAt      = null;
            // Captured before the flag is cleared: true means a timed unlock, as opposed to one
            // that runs until a booking.
            var timedUnlock                  = !_remoteUnlockUntilBooking;
            _remoteUnlockUntilBooking        = false;
            App.Log("BookingLock", "Remote unlock window expired locally — normal locking resumes");
            EndWindowSession("remote unlock window expired");
            // A timed unlock that lapses while a booking is running lets that
            // booking in itself rather than waiting for the next heartbeat.
            if (timedUnlock
                && SimLockConvergenceRules.LetsInTheBookingAtAnUnlocksEnd(booking?.Id, _unlockedBookingId))
            {
                _admitNextBookingBy = "remote_command";
                _admitNextBookingActionId = _remoteUnlockLapsedActionId;
                // When the running booking is let in, no lock opens.
                if (AdmitIfThrough(booking)) return;
            }
        }
        // A remote hold is the management case: staff control the bay until the
        // hold lapses; booking events must not open windows under it.
        if (reason != BookingLockReason.Hold && HoldInForce)
        { App.Log("BookingLock", $"Suppressing {reason} lock — remote hold in force"); return; }
        (BookingLockReason Reason, int? BookingId)? covered = null;
        if (_activeLockWindow is { } exWin && exWin.IsLoaded)
        {
            // Opening a lock of the same kind only refreshes and activates the open window;
            // nothing is emitted for it.
            if (exWin.LockReason == reason)
            {
                // Already showing this lock: a fresh open refreshes it, it is
                // not a new lock, so nothing is written for it.
                if (booking != null) exWin.UpdateBooking(booking);
                exWin.Activate();
                return;
            }
            // The replaced lock's kind and booking id are kept so the new lock event can name what
            // it replaced.
            covered = (exWin.LockReason, LockEventBookingId(exWin));
            exWin.TeardownActor = "replaced";
            exWin.ForceClose();
            _activeLockWindow = null;
        }
        // The new window's callbacks are wired before it becomes the active window and before it
        // is shown.
        var win = new BookingLockWindow(reason, subtitle, booking, titleOverride);
        win.StaffUnlockOffer = () => StaffUnlockOfferFor(win);
        win.LetInArranged += ArrangeLetIn;
        win.ModeTiles = mode => LockScreenTilesFor(win, mode);
        win.ModeHint = () => AppModeRules.LockScreenHint(
            ((App)System.Windows.Application.Current).IsSubscriptionLicensed
            && AppConfigurationService.GetSettings().GuestOverlay.Enabled != false
            && !StandDownService.Covers(StandDownKey.GuestOverlay));
        win.ModeChosen += mode => ChooseLockScreenMode(win, mode);
        win.Closed += (_, _) => OnLockWindowClosed(win);
        _activeLockWindow = win;
        // A deliberate reason the caller set names this lock, whatever the
        // token passed in.
        var locked = _nextLockReasonOverride ?? reasonToken;
        // The override is used once and cleared, so it names only this lock.
        _nextLockReasonOverride = null;
        // A lock with no other cause names a lapsed unlock when there was one,
        // and is the startup lock when it is the first lock of the run.
        if (locked is "idle_no_booking" or "convergence")
        {
            if (_remoteUnlockLapsed) locked = "remote_unlock_expired";
            else if (!_anyLockOpened) locked = "startup";
        }

        // Name the caused lock after its action, not after its effect.
        var endedId = locked switch
        {
            "remote_unlock_expired" => _remoteUnlockLapsedActionId,
            "remote_lock" => _remoteLock?.Id,
            "remote_lock_expired" => _endedHoldActionId,
            _ => null
        };
        // The lapse markers are consumed here, so only one lock names the lapsed unlock.
        _remoteUnlockLapsed = false;
        _remoteUnlockLapsedActionId = null;
        // Kept until the lock closes, so the next lock of the run is not
        // taken for the startup lock.
        _anyLockOpened = true;
        var context = HeartbeatBlockRules.WithActionId(_nextLockContext, endedId);
        _nextLockContext = null;
        // A window replaced just now takes priority over any stored handoff; both are then
        // cleared.
        var handoff = covered ?? _lockHandoff;
        _lockHandoff = null;
        // The booking id comes from the booking passed in. For a cancellation it comes from the
        // cancelled booking. Otherwise it comes from the handoff, or else the booking that last
        // ended.
        var eventBookingId = booking?.Id ??
            (reason == BookingLockReason.Cancellation ? _cancellationBookingId : null) ??
            (handoff?.BookingId ?? _nextLockEndedBookingId);
        if (handoff.HasValue) (context ??= new Dictionary<string, object?>())["replaced"] = BayEventOutbox.LockKindToken(handoff.Value.Reason);
        // The event is emitted before the window is shown, and the lock session is persisted once
        // the window is up.
        BayEventOutbox.Emit("sim_lock.locked", lockKind: reason, reason: locked, bookingId: eventBookingId, context: context);
        CloseStaffControls("the bay locked");
        win.Show();
        win.Activate();
        PersistLockSession();
        UpdateGuestOverlayVisibility();
    }

}
