using System.Text.Json;
using System.Windows;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;

namespace WelmeTor.Windows;

// Let-ins, admissions and the bay's entries: who is let in without a PIN, which entry
// stands at the bay and when it ends, and the unlock state restored after a restart.
public partial class MainWindow : Window
{
    private static string LetInAheadPath => Path.Combine(AppConfigurationService.SettingsDir, "let-in-ahead.json");

    private static string LetInIdsPath => Path.Combine(AppConfigurationService.SettingsDir, "let-in-ids.json");

    private static LetInAhead LoadLetInAhead()
    {
        try
        {
            return File.Exists(LetInAheadPath)
                ? JsonSerializer.Deserialize<LetInAhead>(File.ReadAllText(LetInAheadPath))
                : null;
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The let-in arranged before the restart could not be read: {ex.Message}");
            return null;
        }
    }

    private void SetLetInAhead(LetInAhead letIn)
    {
        _letInAhead = letIn;
        try
        {
            if (letIn is null)
            {
                if (File.Exists(LetInAheadPath)) File.Delete(LetInAheadPath);
                return;
            }
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(LetInAheadPath, JsonSerializer.Serialize(letIn));
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The let-in could not be saved: {ex.Message}");
        }
    }

    private static List<string> LoadLetInIds()
    {
        try
        {
            if (File.Exists(LetInIdsPath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LetInIdsPath)) ?? [];
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The let-ins already taken could not be read: {ex.Message}");
        }
        return [];
    }

    private void RememberLetInId(string id)
    {
        _letInIds.Add(id);
        while (_letInIds.Count > LetInIdsKept) _letInIds.RemoveAt(0);
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(LetInIdsPath, JsonSerializer.Serialize(_letInIds));
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"The let-ins already taken could not be saved: {ex.Message}");
        }
    }

    /// <summary>An entry (a portal window, a hold, a staff unlock, a let-in) is over at the bay: the
    /// apps, the projector and the mode it held let go of it.</summary>
    private void EntryEndedAtBay(string id, bool bookingTookBay = false)
    {
        if (string.IsNullOrEmpty(id)) return;
        _appWindows.EntryEnded(id, ignoreAnswers: !bookingTookBay);
        _projectorControl?.EntryEnded(id);
        _appMode.HolderEnded(null, id);
    }

    /// <summary>The staff lock opened at the bay as the apps' entry, until it expires.</summary>
    private void OpenLockEntry(StaffLockChoice choice, string id, DateTime expires)
    {
        var state = LockAppState(choice);
        if (state.Count > 0) _appWindows.OpenEntry(id, "staff_lock", state, expires);
    }

    /// <summary>What a staff lock asks of each app: an app the lock turns off is closed, one it
    /// leaves is held. An app with no choice is left out.</summary>
    private static Dictionary<string, string> LockAppState(StaffLockChoice choice)
    {
        var state = new Dictionary<string, string>();
        if (choice.Simulator is { } simulatorOff) state["gspro"] = AppWindowRules.EntryState(simulatorOff ? false : null);
        if (choice.LaunchMonitor is { } monitorOff) state["jallelia"] = AppWindowRules.EntryState(monitorOff ? false : null);
        return state;
    }

    /// <summary>Who decides the bay's windows now: a staff lock, a staff use, or the bookings.</summary>
    private WindowOwner CurrentWindowOwner() =>
        HoldInForce ? WindowOwner.StaffLock
        : UnlockStands ? WindowOwner.StaffUse
        : WindowOwner.Bookings;

    /// <summary>What stands in front of the held booking: the entry it was held behind, while that
    /// entry is still the one standing at the bay; null once it no longer stands.</summary>
    private HeldBehind? HeldBookingEntryStanding(HeldBookingInfo held)
    {
        if (string.IsNullOrEmpty(held.EntryId)) return null;
        if (HoldInForce && _remoteLock?.Id == held.EntryId) return HeldBehind.StaffLock;
        if (_remoteUnlockExpiresUtc is not null && _remoteUnlockActionId == held.EntryId) return HeldBehind.PortalUse;
        if (_simLockUnlockGrant && _unlockIds.Current == held.EntryId) return HeldBehind.OwnUse;
        return null;
    }

    /// <summary>The held booking takes the bay once its time has come and the entry it was held
    /// behind is the one standing here.</summary>
    private void TakeHeldBookingIfDue()
    {
        var held = _heartbeat.HeldBooking;
        if (held is null) return;
        var standing = HeldBookingEntryStanding(held) is not null ? held.EntryId : null;
        if (!EndedBookingRules.TakesBayNow(held, BookingService.ServerNowUtc(), _bookingService.CurrentBooking?.Id, standing))
            return;
        App.Log("BookingLock", $"Booking {held.Booking.Id}, held behind entry {held.EntryId}, takes the bay now");
        _bookingService.TakeHeld(held.Booking);
    }

    /// <summary>The start, end and unlock time of a booking the bay knows of, by id.</summary>
    private StaffUnlockBookingFact NextBookingFact(int bookingId, BookingInfo booking = null)
    {
        var lead = TimeSpan.FromMinutes(Math.Clamp(CurrentBookingOptions().UnlockBeforeMinutes ?? 0, 0, 240));
        var known = new[] { booking, _bookingService.CurrentBooking, _bookingService.PendingBooking, _heartbeat.HeldBooking?.Booking }
            .FirstOrDefault(b => b?.Id == bookingId);
        if (known is not null)
            return new StaffUnlockBookingFact(known.StartAt, known.EndAt, known.StartAt - lead, false, known.Id);
        var upcoming = _bookingService.UpcomingBookings?.FirstOrDefault(b => b.Id == bookingId);
        return upcoming is null
            ? null
            : new StaffUnlockBookingFact(upcoming.StartAt, upcoming.EndAt, upcoming.StartAt - lead, false, upcoming.Id);
    }

    /// <summary>The audit row of a staff unlock: its expiry, duration and toggles; a let-in of the
    /// next booking also gets its own let-in id.</summary>
    private Dictionary<string, object> UnlockRowContext(StaffUnlockChoices choices, bool hasBooking, out bool isLetIn)
    {
        var expiry = StaffUnlockOptionsRules.ExpiryUtc(choices.Duration, BookingService.ServerNowUtc(), StaffLocalOffset());
        var context = StaffUnlockOptionsRules.EventContext(choices, expiry, hasBooking, choices.Duration.Yields);
        isLetIn = choices.Duration.Kind == UnlockDurationKind.NextBookingLetIn && choices.LetInBookingId is not null;
        return isLetIn
            ? WindowModelRules.LetInContext(Guid.NewGuid().ToString(), choices.Duration.AtItsTime ? WindowModelRules.FormAtItsTime : WindowModelRules.FormNow, context)
            : context;
    }

    /// <summary>A staff unlock that runs through the next booking arms its admission: that booking
    /// is let in without a PIN.</summary>
    private void ArmAdmission(UnlockDuration? duration)
    {
        var through = duration is { } d && (d.Kind == UnlockDurationKind.ThroughBooking || d.AwaitsBooking);
        _admitNextBookingBy = through ? "staff_pin" : null;
        _admitNextBookingActionId = null;
    }

    /// <summary>Lets the booking in without a PIN when an admission is armed for it (an unlock that
    /// ran through it, or a let-in). True when the booking was admitted now.</summary>
    private bool AdmitIfThrough(BookingInfo booking)
    {
        if (booking is null || _unlockedBookingId == booking.Id) return false;
        var by = _admitNextBookingBy ?? (_remoteUnlockThroughBooking ? "remote_command" : null);
        if (by is null) return false;
        var actionId = _admitNextBookingBy is not null ? _admitNextBookingActionId : _remoteUnlockThroughActionId;
        _admitNextBookingBy = null;
        _admitNextBookingActionId = null;
        _remoteUnlockThroughBooking = false;
        _remoteUnlockThroughActionId = null;
        _unlockedBookingId = booking.Id;
        _unlockedBookingPin = booking.BookingPin;
        App.Log("BookingLock", $"Booking {booking.Id} is let in without a PIN ({by})");
        var context = HeartbeatBlockRules.WithActionId(null, actionId);
        if (_activeLockWindow is { } standing && standing.Booking?.Id == booking.Id)
        {
            standing.TeardownActor = by;
            standing.TeardownContext = context;
            standing.ForceClose();
            _activeLockWindow = null;
        }
        else
        {
            BayEventOutbox.Emit("sim_lock.unlocked", BookingLockReason.Reserved, "admitted", by, null, booking.Id, context);
        }
        PersistLockSession();
        return true;
    }

    /// <summary>The let-in the heartbeat delivers for the booking that holds the bay, taken once.</summary>
    private void ApplyDeliveredLetIn()
    {
        if (_bookingService.CurrentBooking is { } booking) AcceptDeliveredLetIn(booking);
    }

    private void AcceptDeliveredLetIn(BookingInfo booking)
    {
        var letIn = _heartbeat.LetIn ?? _heartbeat.HeldBooking?.LetIn ?? _heartbeat.AheadBooking?.LetIn;
        if (letIn is null || letIn.BookingId != booking.Id
            || WindowModelRules.IsWithdrawn(letIn.Id, _heartbeat.WithdrawnLetIns))
            return;
        var verdict = WindowModelRules.Judge(letIn, _letInIds, booking.Id,
            _unlockedBookingId == booking.Id, HoldInForce, BookingService.ServerNowUtc());
        if (verdict == WindowModelRules.LetInVerdict.Wait) return;
        RememberLetInId(letIn.Id);
        if (verdict == WindowModelRules.LetInVerdict.Nothing) return;
        _admitNextBookingBy = "let_in";
        _admitNextBookingActionId = letIn.Id;
        AdmitIfThrough(booking);
    }

    /// <summary>Staff arranged to let the next booking in at its time: kept until it arrives.</summary>
    private void ArrangeLetIn(StaffUnlockChoices choices, PinPrincipal principal, BookingInfo booking)
    {
        if (choices.LetInBookingId is not int bookingId) return;
        var now = BookingService.ServerNowUtc();
        var letInId = Guid.NewGuid().ToString();
        var fact = NextBookingFact(bookingId, booking);
        // The let-in row, as the one for a booking let in ahead, in the at-its-time form.
        BayEventOutbox.Emit("sim_lock.unlocked", null, null, "staff_pin", null, bookingId,
            ManagedPinRules.Attribute(principal, WindowModelRules.LetInContext(letInId, WindowModelRules.FormAtItsTime,
                StaffUnlockOptionsRules.EventContext(choices, null, booking is not null))));
        SetLetInAhead(new LetInAhead(bookingId, letInId, true, now, fact?.EndUtc ?? now.AddHours(12.0),
            principal?.Id, principal?.Name));
        App.Log("BookingLock", $"Booking {bookingId} will be let in at its time (let-in {letInId}, PIN '{principal?.Name}')");
        PersistLockSession();
    }

    /// <summary>A let-in arranged at the bay: lapsed at its end, or let in once its booking takes the bay.</summary>
    private void ApplyArrangedLetIn()
    {
        if (_letInAhead is not { } letIn) return;
        var now = BookingService.ServerNowUtc();
        if (now >= letIn.EndUtc)
        {
            App.Log("BookingLock", $"The let-in {letIn.LetInId} for booking {letIn.BookingId} ran out");
            EntryEndedAtBay(letIn.LetInId);
            SetLetInAhead(null);
            return;
        }
        if (!letIn.AtItsTime) return;
        var booking = _activeBooking ?? EarlyUnlockBooking();
        if (booking?.Id != letIn.BookingId || !WindowModelRules.BookingTakesBayNow(booking.StartAt, now)) return;
        _admitNextBookingBy = "staff_pin";
        _admitNextBookingActionId = letIn.LetInId;
        SetLetInAhead(null);
        AdmitIfThrough(booking);
    }

    /// <summary>The unlock state saved before the restart, applied once the first booking snapshot
    /// is in.</summary>
    private void TryRestoreLockSession()
    {
        if (_lockSessionRestoreDone || !_bookingService.HasHeartbeatSnapshot) return;
        _lockSessionRestoreDone = true;
        if (_lockSessionToRestore is not { } saved) return;
        var restore = LockSessionRestoreRules.Resolve(saved,
            _bookingService.CurrentBooking ?? _bookingService.PendingBooking,
            PinService.ManualPinExpiresUtc, BookingService.ServerNowUtc(),
            Math.Clamp(CurrentBookingOptions().UnlockBeforeMinutes ?? 0, 0, 240));
        foreach (var note in restore.Notes) App.Log("BookingLock", "Restart: " + note);
        if (restore.MemoBookingId is { } memo)
        {
            _unlockedBookingId = memo;
            _unlockedBookingPin = restore.MemoPin;
        }
        if (restore.Grant)
        {
            _simLockUnlockGrant = true;
            _simLockGrantExpiresUtc = restore.GrantExpiresUtc;
            _simLockGrantKind = restore.GrantKind switch
            {
                LockSessionRecord.KindManualPin => GrantExpiryKind.ManualPin,
                LockSessionRecord.KindStaffChoice => GrantExpiryKind.StaffChoice,
                _ => GrantExpiryKind.None,
            };
            _simLockGrantYields = restore.GrantYields;
            _simLockGrantUnderBookingId = saved.ActiveBookingId;
            _lockSessionUseOptions = restore.UseOptions;
        }
        _admitNextBookingBy = restore.AdmitNextBookingBy;
        _admitNextBookingActionId = restore.AdmitNextBookingActionId;
        _relockGraceUntil = restore.RelockGraceUntil;
        _restoredDismissedHoldUpdatedAt = restore.DismissedHoldUpdatedAt;
        _projectorControl?.SettleRestoredUnlockSession(UnlockStands);
        PersistLockSession();
    }

    /// <summary>Staff ended the booking on the bay from Staff controls: the bay lets it go now, and
    /// the lock that follows names the end.</summary>
    private void EndBookingByStaff(PinPrincipal pin)
    {
        if (_bookingService.CurrentBooking is not { } booking) return;
        var endId = Guid.NewGuid().ToString();
        var context = ManagedPinRules.Attribute(pin, new Dictionary<string, object> { ["end_id"] = endId });
        var rowEventId = BayEventOutbox.Emit("booking.ended_by_staff", null, EndedBookingRules.LockReason, "staff_pin",
            null, booking.Id, context);
        App.Log("Booking", $"Staff ended booking {booking.Id} (PIN '{pin?.Name}')");
        _endedBookingLockContext = context;
        if (!_bookingService.EndByStaff(booking.Id, endId, rowEventId))
            _endedBookingLockContext = null;
    }
    /// <summary>
    /// The lock window closed: a PIN's unlock becomes the bay's unlock (a booking's memo, a manual
    /// PIN's window, a staff unlock with its timing, a let-in), its events are written as one batch
    /// and <see cref="LockDismissed"/> is raised; a close with no PIN is written as its teardown.
    /// </summary>
    private void OnLockWindowClosed(BookingLockWindow window)
    {
        if (!_isExiting) Controls.BookingLockPanel.FlushRejectedBurst();

        var eventBookingId = LockEventBookingId(window);
        // A guest PIN that matched an overlapping booking names that booking in the unlock event.
        if (window.UnlockedByPin && window.UnlockedWith == UnlockKind.GuestPin
            && PinService.LastMatchedBookingId is int fitted && window.Booking is { } shown
            && fitted != shown.Id)
        {
            App.Log("BookingLock", $"Unlocked with overlapping booking {fitted}'s PIN while booking {shown.Id} is shown");
            eventBookingId = fitted;
        }

        if (window.UnlockedByPin)
        {
            if (window.Booking is { } b)
            {
                _unlockedBookingId = b.Id;
                if (window.ModeAsked) _modeAskedBookingId = b.Id;
                _unlockedBookingPin = b.BookingPin;
                if (window.UnlockChoices is { } chosen && chosen.Duration.Kind != UnlockDurationKind.ThisBooking)
                {
                    _simLockUnlockGrant = true;
                    _simLockGrantExpiresUtc = StaffUnlockOptionsRules.ExpiryUtc(
                        chosen.Duration, BookingService.ServerNowUtc(), StaffLocalOffset());
                    _simLockGrantKind = GrantExpiryKind.StaffChoice;
                    _simLockGrantYields = _simLockGrantExpiresUtc.HasValue && chosen.Duration.Yields;
                    ArmAdmission(chosen.Duration);
                    App.Log("BookingLock", _simLockGrantExpiresUtc is { } holdEnd
                        ? $"Staff unlock during booking {b.Id} holds until {holdEnd:HH:mm:ss}Z" +
                          (_simLockGrantYields ? ", or until the next booking takes the bay" : ", through any booking inside it")
                        : $"Staff unlock during booking {b.Id} holds until the next booking");
                }
                else if (window.UnlockChoices is not null && _simLockUnlockGrant)
                {
                    // An ordinary unlock clears any grant.
                    ClearStaffGrant(false);
                }
            }
            else
            {
                _simLockUnlockGrant = true;
                if (window.UnlockedWith == UnlockKind.ManualPin)
                {
                    _simLockGrantExpiresUtc = PinService.ManualPinExpiresUtc;
                    _simLockGrantKind = GrantExpiryKind.ManualPin;
                    _simLockGrantYields = false; // a manual code holds its window, whoever books into it
                    if (_simLockGrantExpiresUtc is { } mEnd)
                        App.Log("BookingLock", $"Manual-PIN unlock grant holds until {mEnd:HH:mm:ss}Z");
                }
                else
                {
                    _simLockGrantExpiresUtc = window.UnlockChoices is { } staffUntil
                        ? StaffUnlockOptionsRules.ExpiryUtc(staffUntil.Duration, BookingService.ServerNowUtc(), StaffLocalOffset())
                        : null;
                    _simLockGrantKind = window.UnlockChoices is not null ? GrantExpiryKind.StaffChoice : GrantExpiryKind.None;
                    _simLockGrantYields = _simLockGrantExpiresUtc.HasValue && window.UnlockChoices?.Duration.Yields == true;
                    ArmAdmission(window.UnlockChoices?.Duration);
                    App.Log("BookingLock", _simLockGrantExpiresUtc is { } staffEnd
                        ? $"Staff unlock holds until {staffEnd:HH:mm:ss}Z" +
                          (_simLockGrantYields ? ", or until the next booking takes the bay" : ", superseding any booking inside it")
                        : _admitNextBookingBy is null
                            ? "Staff unlock holds until the next booking"
                            : "Staff unlock holds through the next booking — it will be let in without a PIN");
                }
            }

            // A staff unlock at the bay supersedes the portal window: end the portal row here.
            (string Act, DateTime Exp)? yieldedWindowTo = null;
            if (window.UnlockedWith == UnlockKind.StaffPin && _remoteUnlockExpiresUtc is { } yielded)
            {
                EndRemoteWindowLocally(BookingService.ServerNowUtc());
                yieldedWindowTo = ("remote_window", yielded);
                App.Log("BookingLock", $"The staff unlock at the bay replaces the portal window (it ran until {yielded:HH:mm:ss}Z): staff's choice is the unlock from here");
            }
            if (window.LockReason == BookingLockReason.Hold && _remoteLock is not null)
            {
                _remoteLockDismissed = true;
                EntryEndedAtBay(_remoteLock.Id);
                try { if (File.Exists(LocalHoldPath)) File.Delete(LocalHoldPath); }
                catch { /* best effort */ }
                App.Log("BookingLock", "Hold ended at the bay with a staff key");
            }
            App.Log("BookingLock", $"Lock dismissed reason={window.LockReason} by={window.UnlockedWith}");
            LockDismissed?.Invoke(new LockDismissedEventArgs(
                window.LockReason, window.UnlockedWith, window.Booking, window.UnlockChoices, window.UnlockedBy));
            if (!_isExiting && window.Booking is { } rearmedBooking
                && (window.UnlockedWith == UnlockKind.GuestPin || window.UnlockedWith == UnlockKind.ManualPin))
            {
                _projectorControl?.RearmBookingOn(rearmedBooking.Id);
            }
            if (!_isExiting) Dispatcher.BeginInvoke(new Action(ObserveBayUse));
            using (BayEventOutbox.Together())
            {
                string minted = null;
                if (!_isExiting)
                {
                    var isLetIn = false;
                    var entryAudit = window.UnlockChoices is { } rowChoices
                        ? UnlockRowContext(rowChoices, window.Booking != null, out isLetIn)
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
                            entryAudit["unlock_id"] = minted = MintUnlockId();
                        }
                    }
                    var heartbeatActionId = window.UnlockedWith == UnlockKind.ManualPin
                        ? PinService.ManualPinActionId
                        : window.UnlockedWith == UnlockKind.StaffPin && window.LockReason == BookingLockReason.Hold
                            ? _remoteLock?.Id
                            : null;
                    entryAudit = HeartbeatBlockRules.WithActionId(entryAudit, heartbeatActionId);
                    var unlockAction = window.UnlockedWith switch
                    {
                        UnlockKind.GuestPin => "booking_pin",
                        UnlockKind.ManualPin => "manual_pin",
                        _ => "staff_pin",
                    };
                    BayEventOutbox.Emit("sim_lock.unlocked", window.LockReason, null, unlockAction, null,
                        (isLetIn ? window.UnlockChoices?.LetInBookingId : null) ?? eventBookingId, entryAudit);
                    if (isLetIn
                        && window.UnlockChoices is { } letInChoices
                        && letInChoices.Duration.Kind == UnlockDurationKind.NextBookingLetIn
                        && letInChoices.LetInBookingId is int letIn
                        && entryAudit?["let_in_id"] is string letInId)
                    {
                        var nextBooking = NextBookingFact(letIn);
                        SetLetInAhead(new LetInAhead(letIn, letInId, false,
                            BookingService.ServerNowUtc(),
                            nextBooking?.EndUtc ?? BookingService.ServerNowUtc().AddHours(12),
                            window.UnlockedBy?.Id, window.UnlockedBy?.Name));
                        minted = letInId;
                        App.Log("BookingLock", $"Booking {letIn} let in ahead of its time (let-in {letInId}): the bay is held open for it");
                    }
                    if (window.ModeInForceTapped)
                    {
                        ChooseModeInForce("lock_screen", window.Booking?.Id, null);
                    }
                }
                if (!_isExiting && window.UnlockChoices is { } pickedTimes)
                {
                    ApplyUnlockChoices(pickedTimes, "staff_choice", ProjectorCommandOrigin.StaffUnlock,
                        _simLockUnlockGrant, null, minted, _simLockGrantExpiresUtc, window.UnlockedBy);
                }
                else if (!_isExiting && _simLockUnlockGrant)
                {
                    _projectorControl?.OnUnlockBegan(ProjectorCommandOrigin.StaffUnlock, true);
                }
                PersistLockSession();
                // A staff key at the bay opens the staff controls once the lock closes.
                if (!_isExiting && window.OpenStaffControlsAfter && window.UnlockedBy is { } staffPin)
                {
                    var staffScreen = window.UnlockedOnScreen ?? System.Windows.Forms.Screen.PrimaryScreen;
                    Dispatcher.BeginInvoke(new Action(() => ShowStaffControls(staffPin, staffScreen)));
                }
            }
        }
        else if (!_isExiting && window.TeardownActor != "replaced")
        {
            // Teardown without an unlock: a lock that closes with no deciding PIN.
            BayEventOutbox.Emit("sim_lock.unlocked", window.LockReason, null,
                window.TeardownActor ?? "unknown", null, window.TeardownBookingId ?? eventBookingId,
                window.TeardownContext);
        }
        if (window.LockReason == BookingLockReason.Cancellation)
        {
            _cancellationNoticeUntil = null;
            _cancellationBookingId = null;
        }
        if (_activeLockWindow == window) _activeLockWindow = null;
        UpdateGuestOverlayVisibility();
    }

    /// <summary>
    /// What an unlock asked for, applied: the projector on (standing with the unlock when
    /// <paramref name="all"/>), the apps' state (as the entry opened at the bay for the bay's own
    /// standing unlock; as one-off requests otherwise, the portal's entry coming with its answer),
    /// and the mode it chose.
    /// </summary>
    private void ApplyUnlockChoices(StaffUnlockChoices choices, string source, ProjectorCommandOrigin origin, bool all,
        string actionId = null, string unlockId = null, DateTime? until = null, PinPrincipal pin = null)
    {
        var entryId = unlockId ?? actionId;
        if (choices.Projector is { } projectorOn)
            _projectorControl?.OnUnlockBegan(origin, projectorOn, all, entryId);
        var state = new Dictionary<string, string>();
        if (choices.Simulator is { } simulator) state["gspro"] = AppWindowRules.EntryState(simulator);
        if (choices.LaunchMonitor is { } launchMonitor) state["jallelia"] = AppWindowRules.EntryState(launchMonitor);
        if (all && origin == ProjectorCommandOrigin.StaffUnlock && entryId is not null && state.Count > 0)
        {
            _appWindows.OpenEntry(entryId, source, state, until);
        }
        else
        {
            foreach (var (app, want) in state)
                _appLifecycle.RequestByStaff(AppSoftwareId(app), want == AppWindowRules.EntryState(true), pin, source,
                    actionId, null, Guid.NewGuid().ToString());
        }
        _lockSessionUseOptions = new LockSessionUseOptions(choices.Simulator == true, choices.LaunchMonitor == true, null);
        if (entryId is not null && ChooseEntryMode(choices.Mode, entryId, pin, false) is { } modeChoice)
            _appMode.Report(modeChoice, pin);
    }
}
