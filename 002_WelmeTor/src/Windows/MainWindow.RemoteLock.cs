using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;
using WelmeTor.Services.Jallelia;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    /// <summary>The facts the staff unlock page shows: the projector's last
    /// reading, whether the simulator and the launch monitor are running, the
    /// booking the lock stands for, and the unlock options against the next
    /// booking.</summary>
    private StaffUnlockPageFacts BuildStaffUnlockFacts(BookingInfo? lockBooking)
    {
        var now = BookingService.ServerNowUtc();

        // Booking entries: the current booking, the upcoming ones, and a held
        // booking that is still standing at the bay.
        var unlockBefore = CurrentBookingOptions().UnlockBeforeMinutes;
        var leadMinutes = Math.Clamp(unlockBefore ?? 0, 0, 240);
        var entries = new List<(int bookingId, DateTime start, DateTime end)>();
        var current = _bookingService.CurrentBooking;
        if (current != null) entries.Add((current.Id, current.StartAt, current.EndAt));
        foreach (var entry in _bookingService.UpcomingBookings ?? Array.Empty<BookingSummary>())
            entries.Add((entry.Id, entry.StartAt, entry.EndAt));
        (int, DateTime)? hold = null;
        var delivered = _heartbeat.HeldBooking;
        if (delivered != null && HeldBookingEntryStanding(delivered) is { } behind)
        {
            hold = (delivered.Booking.Id, delivered.TakesBayAtUtc);
            if (entries.All(e => e.bookingId != delivered.Booking.Id))
                entries.Add((delivered.Booking.Id, delivered.Booking.StartAt, delivered.Booking.EndAt));
        }
        var lockEntry = lockBooking ?? _activeBooking;
        var options = StaffUnlockOptionsRules.NextBooking(
            entries, lockEntry?.Id, lockEntry?.EndAt, leadMinutes, now, hold);
        // The booking the lock stands for, NULL when the lock has none.
        StaffUnlockBookingFact? startsSoon = lockBooking is { } lockNow
            ? new StaffUnlockBookingFact(
                lockNow.StartAt,
                lockBooking!.EndAt,
                lockNow.StartAt - TimeSpan.FromMinutes(leadMinutes),
                false,
                null,
                null)
            : null;

        // The projector's own last reading. No connection to the unit (or no
        // projector at the bay) is no reading.
        var control = _projectorControl;
        var projector = control is { IsActive: true } live
            ? live.Status.Power switch
            {
                ProjectorPowerState.On or ProjectorPowerState.Warming => ProjectorReading.On,
                ProjectorPowerState.Off or ProjectorPowerState.Cooling => ProjectorReading.Off,
                _ => ProjectorReading.None,
            }
            : ProjectorReading.None;

        var simulator = _playerSync?.GsproRunning ?? false;
        var launchMonitor = _jalleliaLifecycle.LauncherRunning;
        return new StaffUnlockPageFacts(projector, simulator, launchMonitor, startsSoon, options);
    }

    /// <summary>
    /// The hosts the bay's devices use: the projector and every enabled
    /// camera source. Duplicates are fine.
    /// </summary>
    private IReadOnlyList<string> ConfiguredNetworkHosts()
    {
        var hosts = new List<string>();
        var projectorHost = _projectorControl?.ConfiguredHost;
        if (projectorHost != null) hosts.Add(projectorHost);
        var sources = ((App)Application.Current).CurrentSettings?.Video?.RtspCameras?.Sources;
        if (sources != null)
        {
            foreach (var source in sources)
            {
                if (source.Enabled && !string.IsNullOrWhiteSpace(source.Url)
                    && Uri.TryCreate(source.Url.Trim(), UriKind.Absolute, out var uri) && uri.Host.Length > 0)
                    hosts.Add(uri.Host);
            }
        }
        return hosts;
    }

    /// <summary>
    /// The remote lock state. It is an overlay, not a mode: the booking flow
    /// keeps running underneath, and ending the hold restores normal locking.
    /// </summary>
    private void OnRemoteLockStateReceived(
        RemoteUnlockInfo? unlock,
        RemoteLockInfo? hold,
        PendingLockCommand? lockCommand)
    {
        ApplyLockCommand(lockCommand);

        // A delivery that predates the remote lock command is a stale copy
        // and may not reseal what was cut.
        if (hold != null)
        {
            if (SimLockConvergenceRules.StaleDelivery(
                    hold.Id, hold.UpdatedAtUtc, _remoteLockIgnoreId, _remoteLockIgnoreBeforeUtc))
            {
                App.Log("BookingLock", "Ignoring stale remote hold (predates the remote lock command)");
                hold = null;
            }
            else
            {
                // A newer hold consumes the guard.
                _remoteLockIgnoreBeforeUtc = null;
                _remoteLockIgnoreId = null;
            }
        }
        if (unlock != null && hold != null)
        {
            // A lock hold and a window delivered together: the newer wins.
            var holdIsNewer = (hold.UpdatedAtUtc ?? DateTime.MinValue) >
                (unlock.UpdatedAtUtc ?? DateTime.MinValue);
            App.Log("BookingLock",
                $"Remote unlock window and remote hold both delivered — applying the newer ({(holdIsNewer ? "hold" : "unlock window")})");
            if (holdIsNewer) unlock = null; else hold = null;
        }
        try
        {
        ApplyRemoteHold(hold);
        ApplyRemoteUnlock(unlock);
        EnforceSimLockState();
        }
        finally
        {
        // The lock context lives only for this state moment and must not
        // leak into a later unrelated lock.
        _nextLockContext = null;
        }
    }

    /// <summary>
    /// The remote hold: a full bay lock from outside.
    /// </summary>
    private void ApplyRemoteHold(RemoteLockInfo? hold)
    {
        // The local hold: an empty poll does not replace it.
        if (hold == null && _remoteLockIsLocal && _remoteLock != null && !_remoteLockDismissed) return;
        // The web's delivery of the lock taken at this bay: the same hold now,
        // followed from here.
        if (hold is not null && _remoteLockIsLocal && _remoteLock is { } localHold
            && ((hold.Id != null && string.Equals(hold.Id, localHold.Id, StringComparison.Ordinal))
                || hold.ExpiresAtUtc == localHold.ExpiresAtUtc))
        {
            App.Log("BookingLock",
                "The staff-key-only lock opened at this bay is delivered by the web now; its copy is followed from here");
            _remoteLock = hold;
            ForgetLocalHold();
            return;
        }

        if (hold == null)
        {
            ForgetLocalHold();
            if (_remoteLock != null)
            {
                EntryEndedAtBay(_remoteLock.Id);
                App.Log("BookingLock", "Remote hold no longer delivered — normal locking resumes");
                _endedHoldActionId = _remoteLock.Id;
            }
            _remoteLock = null;
            _remoteLockDismissed = false;
            _restoredDismissedHoldUpdatedAt = null;
            return;
        }

        // Same hold across polls: nothing to redo, including the dismissal.
        // A hold with different content replaces the old one.
        if (_remoteLock == null ||
            _remoteLock.UpdatedAtUtc != hold.UpdatedAtUtc)
        {
            if (_remoteLock != null && _remoteLock.Id != hold.Id)
            {
                EntryEndedAtBay(_remoteLock.Id);
            }
            ForgetLocalHold();
            _remoteLock = hold;
        }
        else
        {
            _remoteLock = hold;
            return;
        }

        // A hold staff dismissed before a restart stays dismissed when it is
        // still the one delivered; a different hold surfaces as always.
        if (_restoredDismissedHoldUpdatedAt is { } restoredAt)
        {
            _restoredDismissedHoldUpdatedAt = null;
            if (hold.UpdatedAtUtc == restoredAt)
            {
                _remoteLockDismissed = true;
                App.Log("BookingLock",
                    "Restart: the remote hold staff dismissed is still the one delivered — stays dismissed");
                return;
            }
            else
            {
                App.Log("BookingLock",
                    "Restart: a different remote hold is delivered — the dismissal before the restart is void");
                _remoteLockDismissed = false;
            }
        }
        else
        {
            _remoteLockDismissed = false;
        }

        // Lapsed at the bay while undelivered — do not start a lock now.
        if (BookingService.ServerNowUtc() >= hold.ExpiresAtUtc)
        {
            return;
        }

        App.Log("BookingLock",
            $"Remote hold until {hold.ExpiresAtUtc:HH:mm:ss}Z — revoking unlock grants" +
            (hold.Actions is { } act
                // Logged as delivered; no actions means the hold carried no
                // action gates at all.
                ? $" (actions: projector={Show(act.Projector)} simulator={Show(act.Simulator)} launch_monitor={Show(act.LaunchMonitor)})"
                : "") +
            (hold.Purpose is null ? "" : " purpose=" + hold.Purpose));

        _nextLockContext = WindowModelRules.PortalStaffLockContext(hold,
            LockEventContext(DescribeStandingUnlock(), hold.Purpose, hold.Actions, null, hold.Mode));

        // The hold revokes the remote window and the unlock grants locally.
        var revokedWindow = EndRemoteWindowLocally(null);
        RevokeUnlockGrants(
            "a lock hold began",
            revokedWindow,
            hold.Actions?.Projector);
        ApplyLockActions(hold.Actions, projectorCause: "a lock hold asked for the projector off",
            actionId: hold.Id);
    }

    /// <summary>
    /// What a hold's action gates were as delivered, for the log line.
    /// </summary>
    private static string Show(bool? value) => value?.ToString().ToLowerInvariant() ?? "n/a";

    private void ApplyLockActions(
        RemoteLockActions? actions,
        string? projectorCause,
        string? actionId)
    {
        if (actions == null) return;

        if (actions.Projector == true)
        {
            _projectorControl?.RequestOff(projectorCause, actionId);
        }
    }

    /// <summary>Adds how the session ended, when it did, to a lock event's
    /// context.</summary>
    private static Dictionary<string, object> WithEnded(
        Dictionary<string, object> context, (string Cause, DateTime? ExpiresAtUtc)? ended)
    {
        if (ended is { Cause: var cause, ExpiresAtUtc: var expiresAt })
        {
            context["ended"] = cause;
            if (expiresAt is { } expires)
                context["ended_expires_at"] = WireTime.Iso(expires);
        }
        return context;
    }

    private void EndWindowSession(string cause)
    {
        // A staff unlock made at the bay is not the window's to close: it
        // stands until its own end.
        if (_simLockUnlockGrant)
        {
            App.Log("BookingLock", $"{cause}: a staff unlock made at the bay still stands, so the bay stays in use");
            PersistLockSession();
            return;
        }
        EndUnlockSession(cause, stood: true);
    }

    /// <summary>
    /// Ends the locally held remote unlock window without waiting for the
    /// deactivation to arrive. Returns if there was a window to end.
    /// </summary>
    private bool EndRemoteWindowLocally(DateTime? ignoreDeliveriesBefore,
        bool bookingTookBay = false)
    {
        var hadWindow = _remoteUnlockExpiresUtc != null;
        var windowId = _remoteUnlockActionId;
        if (hadWindow) EntryEndedAtBay(windowId, bookingTookBay);

        _remoteUnlockExpiresUtc = null;
        _remoteUnlockActionId = null;
        _remoteUnlockLapsed = false;
        _remoteUnlockLapsedActionId = null;
        _remoteUnlockActedUpdatedAt = null;
        _remoteUnlockThroughBooking = false;
        _remoteUnlockThroughActionId = null;
        _remoteUnlockUntilBooking = false;
        if (ignoreDeliveriesBefore is { } cutoff)
        {
            _remoteUnlockIgnoreBeforeUtc = cutoff;
            _remoteUnlockIgnoreId = hadWindow ? windowId : null;
        }
        return hadWindow;
    }

    /// <summary>
    /// A delivered unlock for a specific booking: the bay is handed back as
    /// though the booking's own PIN had been keyed, and no window opens. A
    /// window still standing is ended first.
    /// </summary>
    private void ApplyForBookingUnlock(RemoteUnlockInfo info, int forBookingId)
    {
        var ackKey = (forBookingId, info.UpdatedAtUtc);
        if (EndRemoteWindowLocally(null))
        {
            App.Log("BookingLock", $"Remote unlock window replaced by an unlock for booking {forBookingId}");
            EndUnlockSession("the portal window became an unlock for this booking", stood: true);
        }
        if (_forBookingUnlockActed == ackKey) return;

        // Only the booking that holds the bay may be let in, and never under
        // a lock hold.
        var current = _bookingService.CurrentBooking;
        if (current?.Id != forBookingId || HoldInForce)
        {
            if (_forBookingUnlockIgnored != ackKey)
            {
                _forBookingUnlockIgnored = ackKey;
                App.Log("BookingLock",
                    HoldInForce
                        ? $"Remote unlock for booking {forBookingId} ignored: a lock hold is in force"
                        : $"Remote unlock for booking {forBookingId} ignored: the bay holds {(current is not null ? $"booking {current.Id}" : "no booking")}");
            }
            return;
        }
        _forBookingUnlockActed = ackKey;
        _forBookingUnlockIgnored = null;

        // Vouch for the booking as its own PIN would.
        _unlockedBookingId = current.Id;
        _unlockedBookingPin = current.BookingPin;

        var choices = StaffUnlockOptionsRules.FromRemote(info) with
        {
            Duration = UnlockDuration.ThisBooking
        };
        App.Log("BookingLock",
            $"Remote unlock for booking {current.Id}: the booking is unlocked as by its own PIN, no window" +
            $" (projector={Show(choices.Projector)} simulator={Show(choices.Simulator)} launch_monitor={Show(choices.LaunchMonitor)} purpose={choices.Purpose ?? "none"})");
        if (_activeLockWindow != null)
        {
            _activeLockWindow.TeardownActor = "remote_command";
            _activeLockWindow.TeardownContext = HeartbeatBlockRules.WithActionId(
                StaffUnlockOptionsRules.EventContext(choices, null, true, false, null), info.Id);
            _activeLockWindow.ForceClose();
            _activeLockWindow = null;
        }

        // The extras asked for: projector, simulator, launch monitor.
        if (info.Actions != null)
        {
            ApplyUnlockChoices(choices, "remote_unlock", ProjectorCommandOrigin.RemoteUnlock, all: false,
                actionId: info.Id);
        }
    }

    /// <summary>
    /// The remote unlock window: null ends the window (the expiry or the
    /// kiosk's cancel); a delivery opens or updates it. Actions apply once per
    /// delivery stamp.
    /// </summary>
    private void ApplyRemoteUnlock(RemoteUnlockInfo? info)
    {
        if (info == null)
        {
            if (BayUnlockIdRules.EndedByWeb(_unlockIds))
                EndOwnUnlockFromWeb();
        }
        else
        {
            // The bay's own staff unlocks, delivered back by the web.
            switch (BayUnlockIdRules.Judge(info.Id, _unlockIds))
            {
                case DeliveredUnlock.Echo:
                    if (!_unlockIds.Echoed)
                    {
                        _unlockIds = BayUnlockIdRules.MarkEchoed(_unlockIds);
                        SaveUnlockIds();
                        App.Log("BookingLock", $"The web has recorded the bay's staff unlock {info.Id} and delivers it back");
                    }
                    return;
                case DeliveredUnlock.Stale:
                    if (_staleUnlockLogged != info.Id)
                    {
                        _staleUnlockLogged = info.Id;
                        App.Log("BookingLock", $"Ignoring the bay's own ended staff unlock {info.Id}, still being delivered");
                    }
                    return;
            }
        }

        if (info == null)
        {
            _forBookingUnlockActed = null;
            _forBookingUnlockIgnored = null;

            if (_remoteUnlockExpiresUtc != null)
            {
                _remoteUnlockExpiresUtc = null;
                _remoteUnlockLapsed = true;
                _remoteUnlockLapsedActionId = _remoteUnlockActionId;
                _remoteUnlockActionId = null;
                _remoteUnlockActedUpdatedAt = null;
                var wasUntilBooking = _remoteUnlockUntilBooking;
                _remoteUnlockUntilBooking = false;
                App.Log("BookingLock", "Remote unlock window ended — normal locking resumes");
                EndWindowSession("remote unlock window ended");
                // A window that did not run until a booking lets the booking
                // in at its end, no PIN.
                if (!wasUntilBooking && SimLockConvergenceRules.LetsInTheBookingAtAnUnlocksEnd(
                        _activeBooking?.Id ?? EarlyUnlockBooking()?.Id,
                        _unlockedBookingId))
                {
                    _admitNextBookingBy = "remote_command";
                    _admitNextBookingActionId = _remoteUnlockLapsedActionId;
                }
            }
            return;
        }

        // A delivery predating a lock on the bay is a stale echo and may not
        // reopen a window the bay cut.
        if (SimLockConvergenceRules.StaleDelivery(
                info.Id, info.UpdatedAtUtc, _remoteUnlockIgnoreId, _remoteUnlockIgnoreBeforeUtc))
        {
            App.Log("BookingLock", "Ignoring stale remote unlock window (it predates a lock on the bay: a lock command or the tray's lock)");
            return;
        }
        _remoteUnlockIgnoreBeforeUtc = null;
        _remoteUnlockIgnoreId = null;

        // An unlock for a specific booking is not a window.
        if (info.ForBookingId is { } forBookingId)
        {
            ApplyForBookingUnlock(info, forBookingId);
            return;
        }

        _forBookingUnlockActed = null;
        _forBookingUnlockIgnored = null;
        var reopening = _remoteUnlockExpiresUtc != null;
        _remoteUnlockExpiresUtc = info.ExpiresAtUtc;
        // The remembered entry, by its own id: every close path of this
        // window ends this entry.
        _remoteUnlockActionId = info.Id;
        _remoteUnlockLapsed = false;
        _remoteUnlockLapsedActionId = null;

        // A fresh window (or one changed by staff) sets whether the next
        // booking is let in through it; re-serves of the unchanged stamp
        // leave it as it is.
        if (!reopening || (info.UpdatedAtUtc != null && info.UpdatedAtUtc != _remoteUnlockActedUpdatedAt))
        {
            _remoteUnlockThroughBooking = info.ThroughBooking;
            _remoteUnlockThroughActionId = info.ThroughBooking ? info.Id : null;
        }

        _remoteUnlockUntilBooking = info.UntilBooking;

        var choices = StaffUnlockOptionsRules.FromRemote(info);
        var initialActivation = !reopening;
        if (initialActivation)
        {
            App.Log("BookingLock",
                $"Remote unlock window active until {info.ExpiresAtUtc:HH:mm:ss}Z" +
                (info.UntilBooking ? " (or the next booking)" : ""));
            // A staff unlock standing on the bay ends here; its kind and end
            // go into the lock event's context.
            (string Cause, DateTime? ExpiresAtUtc)? ended = _simLockUnlockGrant
                ? ( _simLockGrantKind == MainWindow.GrantExpiryKind.ManualPin
                        ? "manual_pin" : "staff_unlock",
                    _simLockGrantExpiresUtc)
                : null;
            if (_simLockUnlockGrant)
            {
                App.Log("BookingLock", $"The portal window replaces the unlock that stood on the bay ({ended?.Cause ?? "?"}" +
                    $"{(ended?.ExpiresAtUtc is { } until ? $", it ran until {until:HH:mm:ss}Z" : ", it had no end")})");
                ClearStaffGrant(false);
                _admitNextBookingBy = null;
                _admitNextBookingActionId = null;
            }
            _projectorControl?.OnUnlockBegan(
                ProjectorCommandOrigin.RemoteUnlock, false, actionId: info.Id);
            // A booking that stands at the bay under a window that runs until
            // the next booking stays let in.
            if (info.UntilBooking)
            {
                if (_bookingService.CurrentBooking is { } holdingBooking && _unlockedBookingId != holdingBooking.Id)
                {
                    _unlockedBookingId = holdingBooking.Id;
                    _unlockedBookingPin = holdingBooking.BookingPin;
                    App.Log("BookingLock",
                        $"Booking {holdingBooking.Id} has the bay under the new window: it stays let in, and its own locks keep working" +
                        (info.ThroughBooking ? "; the next booking is the one let in without a PIN" : ""));
                }
            }
            // The open lock page closes, naming the window's id.
            if (_activeLockWindow != null)
            {
                _activeLockWindow.TeardownActor = "remote_command";
                var isModelStaffUse = WindowModelRules.IsModelStaffUse(info);
                _activeLockWindow.TeardownContext = HeartbeatBlockRules.WithActionId(WithEnded(
                    isModelStaffUse
                        ? WindowModelRules.PortalStaffUseContext(info)
                        : StaffUnlockOptionsRules.EventContext(
                            choices,
                            new DateTime?(info.ExpiresAtUtc),
                            _activeLockWindow.Booking != null,
                            info.YieldsToBooking ?? info.UntilBooking,
                            mode: info.Mode ?? ""),
                    ended),
                    info.Id);
                _activeLockWindow.ForceClose();
                _activeLockWindow = null;
            }
            else if (ended != null)
            {
                // Without a lock page, the replaced unlock is reported as an
                // event of its own.
                var endedWindowModel = WindowModelRules.IsModelStaffUse(info);
                var context = HeartbeatBlockRules.WithActionId(WithEnded(
                    endedWindowModel
                        ? WindowModelRules.PortalStaffUseContext(info)
                        : StaffUnlockOptionsRules.EventContext(choices,
                            new DateTime?(info.ExpiresAtUtc), false, info.YieldsToBooking ?? info.UntilBooking,
                            mode: info.Mode ?? ""),
                    ended),
                    info.Id);
                BayEventOutbox.Emit("sim_lock.unlocked", null, null, actor: "remote_command",
                    bookingId: _bookingService.CurrentBooking?.Id, context: context);
            }
        }

        // Every delivery re-serves the unchanged stamp until the window
        // updates — actions apply once per stamp, exactly as the hold's.
        var fresh = !reopening ||
            (info.UpdatedAtUtc != null && info.UpdatedAtUtc != _remoteUnlockActedUpdatedAt);
        if (!fresh) return;
        _remoteUnlockActedUpdatedAt = info.UpdatedAtUtc;
        if (info.Actions == null) return;

        App.Log("BookingLock",
            $"Remote unlock actions: projector={choices.Projector?.ToString() ?? "n/a"} simulator={choices.Simulator?.ToString() ?? "n/a"} launch_monitor={choices.LaunchMonitor?.ToString() ?? "n/a"} purpose={choices.Purpose ?? "none"}");
        ApplyUnlockChoices(choices, "remote_unlock", ProjectorCommandOrigin.RemoteUnlock, all: true,
            actionId: info.Id);
    }
}
