using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Booking watcher (Windows arm of ADMIN_SPEC §3.8f): drives one booking from start through its
/// end, checking the clock every 10 s; when the end passes, the egress is dropped and the bay is
/// released. The heartbeat feeds the booking state through <see cref="ApplyHeartbeatBookings"/>.
/// </summary>
public sealed class BookingService
{
    private readonly DispatcherTimer _tickTimer;
    private WelmeTor.Models.BookingInfo _current;
    private System.Collections.Generic.IReadOnlyList<WelmeTor.Models.BookingSummary> _upcoming;
    private long? _lastVersion;
    private bool _activated;
    private DateTime? _gapHoldUntil;
    private bool _extensionHeld;
    private BayEndedBooking _ended = LoadEnded();

    /// <summary>Consulted when a booking's time is up: the answer decides whether the egress is
    /// dropped and the bay released, or held while extension time is open (BCP-809). Null means no
    /// hold: the time alone decides.</summary>
    public Func<int, bool> ExtensionHold { get; set; }

    public WelmeTor.Models.BookingInfo CurrentBooking => _current;
    public System.Collections.Generic.IReadOnlyList<WelmeTor.Models.BookingSummary> UpcomingBookings => _upcoming;
    public long? BookingsVersion => _lastVersion;
    /// <summary>Booking-silence watchdog feed: when the last heartbeat carrying a current booking
    /// arrived. Null when the last heartbeat carried none.</summary>
    public static DateTime? LastBookingDeliveryUtc { get; private set; }

    /// <summary>The booking this service is watching before its window opens (the countdown
    /// banner, CV-10). Null once the window opens or while nothing is scheduled.</summary>
    public WelmeTor.Models.BookingInfo PendingBooking => _activated ? null : _current;

    /// <summary>Whether there is an open session window UI can talk about — the hit map's anchor and
    /// release-buffer curtain (LV-18/GL-179).</summary>
    public bool HasActivatedBooking => _activated && _current != null;

    /// <summary>Raised once when a booking's window opens (start ≤ now &lt; end) — Mac
    /// AdminHarness.didActivateBooking (HA-18f).</summary>
    public event Action<WelmeTor.Models.BookingInfo> BookingActivated;

    /// <summary>Raised when the active booking disappears from the queue — expired, released, or
    /// deleted (HA-18g).</summary>
    public event Action<WelmeTor.Models.BookingInfo, BookingDeactivationReason> BookingDeactivated;

    /// <summary>Raised when the same booking id is still active but its players/timing/status changed.</summary>
    public event Action<WelmeTor.Models.BookingInfo> BookingUpdated;

    /// <summary>Raised when one booking ends and a CONSECUTIVE one starts on the same bay with the same
    /// players (BCP-754: "do not end the session while a new booking starts immediately afterward —
    /// the new booking is a continuation" of the SAME live conversation). Distinct from
    /// BookingDeactivated → Activated; the caller re-arms the SAME VoiceSession rather than spawning a
    /// second one (which would orphan the live Realtime audio stream). Fires once per pair.</summary>
    public event System.Action<WelmeTor.Models.BookingInfo, WelmeTor.Models.BookingInfo> BookingContinued;

    /// <summary>The grace window a session will hold for a walked-back successor has just opened
    /// (BCP-787). Fires once per hold, at the instant the deadline is stamped.</summary>
    public event System.Action<WelmeTor.Models.BookingInfo, System.DateTime> ContinuationGapHeld;

    /// <summary>Raised once when the ended booking is held for the egress rather than released
    /// (BCP-809) — Mac's harness.egressHeld for that row (GL-107).</summary>
    public event System.Action<WelmeTor.Models.BookingInfo> ExtensionHeld;

    /// <summary>Raised when a booking arrives whose window has not opened yet (or has passed with no
    /// open extension request): the bay waits for it in Upcoming instead of acting under its name.</summary>
    public event Action<WelmeTor.Models.BookingInfo> BookingPending;

    public event Action Ticked;

    public BookingService()
    {
        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _tickTimer.Tick += OnTick;
        _tickTimer.Start();
    }

    public void Stop() => _tickTimer.Stop();

    /// <summary>Server clock (ADMIN-WINDOWS-MAIN-SPEC §20.3.2): Mac AdminHarness.now,
    /// Date().addingTimeInterval(clockOffset). Uses the offset SubscriptionService measures on every
    /// heartbeat response.</summary>
    public static DateTime ServerNowUtc()
    {
        var offset = (System.Windows.Application.Current as App)?.SubscriptionService?.ServerClockOffset ?? TimeSpan.Zero;
        return DateTime.UtcNow + offset;
    }

    /// <summary>True once any heartbeat response has fed the booking state — its absence is the phone
    /// link (bug 5).</summary>
    public bool HasHeartbeatSnapshot { get; private set; }

    /// <summary>Take the booking state the heartbeat response carried (ADMIN-WINDOWS-MAIN-SPEC §20.3.2).
    /// Order-sensitive events are consumed from the returned response, not inferred from an absent
    /// field or from a prior summary; repeated ids stay silent unless the detail fingerprint changed.</summary>
    public void ApplyHeartbeatBookings(
        long? version,
        BookingInfo current,
        IReadOnlyList<BookingSummary> upcoming,
        EndedBookingInfo ended = null,
        int? heldBookingId = null,
        bool endedKnown = true,
        DateTime? heartbeatSentUtc = null)
    {
        HasHeartbeatSnapshot = true;
        _upcoming = upcoming;
        LastBookingDeliveryUtc = current != null ? ServerNowUtc() : null;

        // The early end this bay accepted (BCP-567) must survive the very next heartbeat's
        // different booking.version — see BayEndedBookingRule.
        // The release is decided against the heartbeat's OWN clock (BCP-98) — the gate's
        // heartbeatSentUtc sample, else the server-offset reading from when the response landed.
        bool endedByStaff = false;
        if (_ended != null)
        {
            endedByStaff = current?.Id == _ended.BookingId;
            if (endedKnown)
            {
                // The end is forgotten only once the answer states it fully — nothing leading, the
                // row's event arriving and acknowledged; fail-high elsewhere (BUG-52f1b2f9).
                var (forgotten, release) = EndedBookingRules.Judge(_ended, current?.Id, ended, ServerNowUtc(), heartbeatSentUtc);
                if (forgotten is null)
                    App.Log("Booking", $"The early end of booking {_ended.BookingId} no longer stands (undone from the portal, or its time has run out)");
                if (!Equals(forgotten, _ended))
                {
                    _ended = forgotten;
                    SaveEnded();
                }
                endedByStaff = release; // 2025-09-12, BCP-567 + BCP-809
            }
            // The booking stands ended by staff: drop it, so the watcher expires on its own
            // clock (BCP-778).
            if (endedByStaff)
                current = null;
        }

        if (_takenHeldId is int taken)
        {
            if (_current?.Id != taken || current?.Id == taken)
            {
                _takenHeldId = null;
            }
            else
            {
                // §3.8f.4: a taken booking the answer does not carry yet waits, unless the answer
                // says it was closed for some other booking.
                if (current == null && (heldBookingId == taken || !endedKnown)) return;
                _takenHeldId = null;
            }
        }

        // Unchanged version + matching id: just take the fresh copy (Mac DBSelector stateObserver
        // only acts on a version change, MAC-PARITY-FOR-WINDOWS-SPEC §3.8f.4).
        if (version is not null && version == _lastVersion && current?.Id == _current?.Id)
        {
            // CV-5 edit-remains-consistent (STUDY §1): an unchanged version must not freeze the
            // active booking's display while an edit moves its end, PIN or overlapping bookings.
            if (current != null && _current != null &&
                (current.EndAt != _current.EndAt ||
                 !string.Equals(current.BookingPin, _current.BookingPin, StringComparison.Ordinal) ||
                 // A join/vacate row moves only the bay's admitted list — endAt and PIN untouched, so
                 // without this clause the bay kept its roster until the next structural change.
                 !OverlappingBookingRules.SameSet(current.Overlapping, _current.Overlapping)))
            {
                _current = current;
                BookingUpdated?.Invoke(current);
            }
            return;
        }
        _lastVersion = version;
        var old = _current;
        _current = current;

        if (old == null && current != null) { Arrive(current); return; }
        if (old != null && current == null)
        {
            if (ended is not null && ended.BookingId == old.Id)
            {
                // It ended by staff, and the end row arrives in this payload: the release is
                // immediate.
                _gapHoldUntil = null;
                _extensionHeld = false;
                _activated = false;
                _ended = new BayEndedBooking(old.Id, ended.Id, old.EndAt, true, null, null);
                SaveEnded();
                BookingDeactivated?.Invoke(old, BookingDeactivationReason.EndedByStaff);
                return;
            }
            var now = ServerNowUtc();

            // BCP-787: a session waiting for a successor whose body is not here yet holds until
            // that successor's deadline.
            if (_activated && now >= old.EndAt &&
                BookingContinuationRules.GapHoldUntil(old) is { } held && now < held)
            {
                _current = old;
                if (_gapHoldUntil is null) ContinuationGapHeld?.Invoke(old, held);
                _gapHoldUntil = held;
                return;
            }

            if (_activated && now >= old.EndAt && (ExtensionHold?.Invoke(old.Id) ?? false))
            {
                _current = old;
                if (!_extensionHeld) ExtensionHeld?.Invoke(old);
                _extensionHeld = true;
                return;
            }
            _gapHoldUntil = null;
            _extensionHeld = false;
            _activated = false;
            var reason = ServerNowUtc() >= old.EndAt ? BookingDeactivationReason.Expired : BookingDeactivationReason.Released;
            BookingDeactivated?.Invoke(old, reason);
            return;
        }
        if (old != null && current != null)
        {
            if (old.Id != current.Id) _gapHoldUntil = null; // the row arrived, whichever way
            if (old.Id != current.Id && _activated && BookingContinuationRules.Continues(old.Id, current))
            {
                // BCP-754 continuation: the conversation carries on; the caller re-arms via BookingContinued.
                BookingContinued?.Invoke(old, current);
                return;
            }
            if (old.Id != current.Id)
            {
                BookingDeactivated?.Invoke(old, BookingDeactivationReason.Replaced);
                _extensionHeld = false;
                Arrive(current);
                return;
            }
            var hb = ServerNowUtc();
            _extensionHeld = _activated && hb >= current.EndAt && HasOpenExtensionRequest(current, hb);
            if (old.EndAt != current.EndAt || old.StartAt != current.StartAt ||
                !PlayersEqual(old.Players, current.Players) || old.Status != current.Status ||
                old.BookingPin != current.BookingPin || !OverlappingBookingRules.SameSet(old.Overlapping, current.Overlapping))
            {
                // Same discipline for a detail edit (CV-5), and for an approved extension.
                BookingUpdated?.Invoke(current);
            }
            return;
        }
    }

    /// <summary>Out-of-band booking refetch after a change signal, like Mac AdminHarness.refetchBooking.
    /// No-op while the subscription is unenrolled. The refetch carries no end state, so an ended
    /// booking is not re-adopted off the server's still-in-window row.</summary>
    public async System.Threading.Tasks.Task RefreshFromApiAsync()
    {
        var subscription = ((App)System.Windows.Application.Current).SubscriptionService;
        if (subscription is null || !subscription.IsSubscriptionEnrolled) return;
        var fetched = await subscription.GetCurrentBookingAsync();
        ApplyHeartbeatBookings(
            _lastVersion,
            fetched,
            _upcoming,
            null,
            null,
            false);
    }

    // ── Ended early (BCP-567, BCP-809, BCP-907) ──────────────────────────────
    // The booking staff ended early is persisted, so a restart or the heartbeat's next
    // booking.version cannot revive it.

    public int? EndedBookingId => _ended?.BookingId;

    // The end id of the booking ended early (BCP-873.2).
    public string EndedBookingEndId => _ended?.EndId;


    /// <summary>BCP-839, BCP-846: staff's close, applied now. Records the early end of the
    /// current booking (BayEndedBookingRule, BCP-567), so a snapshot racing the event cannot
    /// revive a booking the bay already released. False when the booking is not the current one.
    /// </summary>
    public bool EndByStaff(int bookingId, string endId, string rowEventId)
    {
        var current = _current;
        if (current is null || current.Id != bookingId) return false;
        _ended = new BayEndedBooking(bookingId, endId, current.EndAt, false, rowEventId, null);
        SaveEnded();
        _current = null;
        _activated = false;
        _gapHoldUntil = null;
        _extensionHeld = false;
        _takenHeldId = null;
        BookingDeactivated?.Invoke(current, BookingDeactivationReason.EndedByStaff);
        return true;
    }

    /// <summary>Marks the early end's row event as accepted by the server once the accepted ids
    /// include it (BCP-805): only the event's own id clears the flag.</summary>
    public void BayEventsAccepted(IReadOnlyCollection<string> eventIds)
    {
        if (_ended is not { RowEventId: { } rowId }) return;
        if (_ended.RowAcceptedUtc is not null || !eventIds.Contains(rowId)) return;
        _ended = _ended with { RowAcceptedUtc = DateTime.UtcNow };
        SaveEnded();
        App.Log("Booking", $"The web took the early end of booking {_ended.BookingId}; from the next heartbeat sent it speaks with the end in hand");
    }

    private static string EndedPath => System.IO.Path.Combine(AppConfigurationService.SettingsDir, "ended-booking.json");

    private static BayEndedBooking LoadEnded()
    {
        try
        {
            return System.IO.File.Exists(EndedPath)
                ? System.Text.Json.JsonSerializer.Deserialize<BayEndedBooking>(System.IO.File.ReadAllText(EndedPath))
                : null;
        }
        catch (Exception ex)
        {
            App.Log("Booking", $"The booking ended early could not be read back: {ex.Message}");
            return null;
        }
    }

    private void SaveEnded()
    {
        try
        {
            if (_ended is null)
            {
                if (System.IO.File.Exists(EndedPath)) System.IO.File.Delete(EndedPath);
            }
            else
            {
                System.IO.Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                System.IO.File.WriteAllText(EndedPath, System.Text.Json.JsonSerializer.Serialize(_ended));
            }
        }
        catch (Exception ex)
        {
            App.Log("Booking", $"The booking ended early could not be saved: {ex.Message}");
        }
    }

    /// <summary>Adopt a booking Taken Home just created in this bay's name on the operator's
    /// phone (§3.8f.4). Arrive runs the normal open paths — activate now, or wait for the start
    /// time. Returns whether the booking was taken — false when the bay already holds a booking.</summary>
    public bool TakeHeld(BookingInfo booking)
    {
        if (_current is not null) return false;
        _current = booking;
        _takenHeldId = booking.Id; // hold so the heartbeat's "nothing here" read can't discard it
        Arrive(booking);
        return true;
    }
    private int? _takenHeldId;
    // ── Internals ─────────────────────────────────────────────────────────

    private void OnTick(object sender, EventArgs e)
    {
        Ticked?.Invoke();
        var now = ServerNowUtc();
        var b = _current;
        if (b is null) return;

        if (!_activated && IsWithinWindow(b))
        {
            _activated = true;
            BookingActivated?.Invoke(b);
            return;
        }
        if (now < b.EndAt) return;
        // The gap hold (BCP-787) expires the booking once its deadline passes.
        if (_gapHoldUntil is { } gapHeld)
        {
            if (now >= gapHeld)
            {
                Expire(b);
                return;
            }
        }
        // BCP-809: while the extension hold still stands, the booking keeps the egress; once it
        // no longer does, the booking expires.
        if (_extensionHeld)
        {
            if (ExtensionHold?.Invoke(b.Id) ?? false) return;
            Expire(b);
            return;
        }
        // Phone booking silence (BOOKING-PROPAGATION.md): expiry waits while the last heartbeat
        // is recent enough.
        var lastHb = ((App)System.Windows.Application.Current).SubscriptionService?.LastSuccessfulHeartbeatUtc;
        if (lastHb is not null && DateTime.UtcNow - lastHb.Value <= TimeSpan.FromMinutes(1) * 1.5)
            return;
        Expire(b);
    }

    private void Arrive(WelmeTor.Models.BookingInfo current)
    {
        var now = ServerNowUtc();

        // §3.8f: same activation test the tick uses.
        if (IsWithinWindow(current))
        {
            _activated = true;
            BookingActivated?.Invoke(current);
            return;
        }

        // BCP-843: a booking past its end may still carry an in-flight extension request;
        // it activates and is held for the egress.
        if (now >= current.EndAt && HasOpenExtensionRequest(current, now))
        {
            _activated = true;
            _extensionHeld = true;
            BookingActivated?.Invoke(current);
            ExtensionHeld?.Invoke(current);
            return;
        }

        _activated = false;
        BookingPending?.Invoke(current);
    }

    /// <summary>Open request on this booking — pending or awaiting push, and not past its own
    /// expiry (BCP-843).</summary>
    private static bool HasOpenExtensionRequest(WelmeTor.Models.BookingInfo booking, DateTime now)
    {
        var req = booking.PendingExtensionRequest;
        if (req is null || req.Status is not ("pending" or "awaiting_push")) return false;
        return req.ExpiresAtUtc is { } expires ? expires > now : true;
    }

    private void Expire(WelmeTor.Models.BookingInfo booking)
    {
        _current = null;
        _activated = false;
        _gapHoldUntil = null;
        _extensionHeld = false;
        BookingDeactivated?.Invoke(booking, BookingDeactivationReason.Expired);
    }

    /// <summary>A live session adopts its own successor (BCP-754/BCP-787): marks the current
    /// booking activated when it is the given one and not yet activated. BCP-813: open windows
    /// reached from hold state call exactly this adopt, once.</summary>
    public bool AdoptContinuation(int bookingId)
    {
        if (_current?.Id != bookingId || _activated) return false;
        _activated = true;
        return true;
    }

    private static bool IsWithinWindow(WelmeTor.Models.BookingInfo b)
    {
        var now = ServerNowUtc();
        return now >= b.StartAt.AddSeconds(-5) && now < b.EndAt;
    }

    private static bool PlayersEqual(IReadOnlyList<WelmeTor.Models.BookingPlayer> a,
        IReadOnlyList<WelmeTor.Models.BookingPlayer> b)
    {
        if (a.Count != b.Count) return false;
        var ai = a.Select(p => p.PlayerId).OrderBy(x => x).ToArray();
        var bi = b.Select(p => p.PlayerId).OrderBy(x => x).ToArray();
        for (var i = 0; i < ai.Length; i++) if (ai[i] != bi[i]) return false;
        return true;
    }
}
