/*
 * Turns a heartbeat's ended_booking object into an EndedBookingInfo, and judges heartbeat by
 * heartbeat whether a BayEndedBooking lock is kept, shown or stood down. It also decides when a
 * held or ahead booking may take the bay. Every method is a pure function of its arguments and
 * takes the server's UTC time as a parameter. Judge takes the previous state and returns the next
 * one, so the caller must store the returned state and pass it to the following call.
 */
using System.Globalization;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// Pure decisions for the ended-booking lock — UI side effects stay out, so the
/// behaviour can be unit tested without WPF.
/// </summary>
public static class EndedBookingRules
{
    /// <summary>The lock reason on the wire.</summary>
    public const string LockReason = "booking_ended_early";

    /// <summary>
    /// ended_booking from a heartbeat payload, or null when the payload carries
    /// none (no ended booking, or a non-object payload). booking_id must be a
    /// number; an id is accepted as a string or a number, and "" / missing rejects.
    /// A missing or unreadable ended_at gives DateTime.MinValue.
    /// </summary>
    public static EndedBookingInfo? Parse(JsonElement heartbeat)
    {
        // Any non-object payload, or an ended_booking that is absent or not an object (for example
        // JSON null), gives null.
        if (heartbeat.ValueKind != JsonValueKind.Object ||
            !heartbeat.TryGetProperty("ended_booking", out var ended) ||
            ended.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // TryGetInt32 also rejects fractions and values outside Int32, so 12.5 or 3000000000 give
        // null.
        if (!ended.TryGetProperty("booking_id", out var bookingIdElement) ||
            bookingIdElement.ValueKind != JsonValueKind.Number ||
            !bookingIdElement.TryGetInt32(out var bookingId))
        {
            return null;
        }
        // A numeric id is kept as its raw JSON text, so 42 becomes "42" and 42.0 stays "42.0"; a
        // boolean, object or null id leaves id null.
        string? id = null;
        if (ended.TryGetProperty("id", out var idElement))
            id = idElement.ValueKind == JsonValueKind.String ? idElement.GetString()
               : idElement.ValueKind == JsonValueKind.Number ? idElement.GetRawText()
               : null;
        // An absent id and an empty string both reject the whole entry.
        if (string.IsNullOrEmpty(id)) return null;

        // AssumeUniversal reads a string without an offset as UTC; a string with an offset such as
        // +02:00 is shifted back to UTC.
        var endedAt = ended.TryGetProperty("ended_at", out var atElement)
            && atElement.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(atElement.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsedAt)
            ? parsedAt.UtcDateTime : DateTime.MinValue;

        return new EndedBookingInfo(id, bookingId, endedAt);
    }

    /// <summary>
    /// One heartbeat's verdict on an ended-booking lock.
    ///   - no lock, or the server time is past the original end: stand down;
    ///   - the heartbeat delivers the same booking: the lock is acknowledged and
    ///     shown while the bay's current booking is still that booking;
    ///   - an acknowledged lock no longer delivered: stand down;
    ///   - the bay's current booking is another one: the lock is kept, not shown;
    ///   - a heartbeat sent after the row was accepted no longer lists it: stand down;
    ///   - otherwise the lock is kept and shown.
    /// state=null and shown=false for stand-down.
    /// </summary>
    public static (BayEndedBooking? state, bool shown) Judge(
        BayEndedBooking? state,
        int? currentBookingId,
        EndedBookingInfo? delivered,
        DateTime serverNowUtc,
        DateTime? heartbeatSentUtc)
    {
        // These two checks run before anything else, so a lock can never outlive its original end
        // even while heartbeats keep delivering the same booking.
        if (state is null) return (null, false);
        if (serverNowUtc >= state.OriginalEndUtc) return (null, false);

        // A null currentBookingId never equals an int, so withGuest is false when the bay has no
        // current booking.
        bool withGuest = currentBookingId == state.BookingId;

        // The match is by BookingId only; the delivered Id and EndedAtUtc are not compared.
        if (delivered is not null && delivered.BookingId == state.BookingId)
        {
            // The copy is made only on the first delivery; once Acknowledged is set, the same
            // instance comes back.
            if (!state.Acknowledged) state = state with { Acknowledged = true };
            // Example: the lock is for booking 7 and the bay has moved on to booking 8, so the
            // lock is kept but not shown.
            return (state, withGuest);
        }

        // An acknowledged row the heartbeat no longer carries is done.
        if (state.Acknowledged) return (null, false);

        // Only a heartbeat sent after the row was accepted counts as evidence
        // that the row is gone.
        if (!withGuest) return (state, false);
        // Example: the row was accepted at 10:00:05 and a heartbeat sent at 10:00:09 does not list
        // it, so the lock stands down; a heartbeat sent at 10:00:03 predates acceptance, so the
        // lock is kept and shown.
        if (state.RowAcceptedUtc is DateTime accepted && heartbeatSentUtc is DateTime sent &&
            sent > accepted)
        {
            return (null, false);
        }
        return (state, true);
    }

    /// <summary>
    /// Whether the held booking takes the bay now: no booking is current, its
    /// time has arrived, and it has an entry id equal to the standing one.
    /// </summary>
    public static bool TakesBayNow(HeldBookingInfo? held, DateTime serverNowUtc, int? currentBookingId, string? standingEntryId) =>
        held is not null &&
        currentBookingId is null &&
        serverNowUtc >= held.TakesBayAtUtc &&
        held.EntryId is { Length: > 0 } heldEntry &&
        heldEntry == standingEntryId;

    /// <summary>
    /// Whether an ahead booking may take the bay: no booking is current, nothing
    /// stands in the bay, its take-over time has arrived and the booking has not
    /// ended yet.
    /// </summary>
    public static bool AheadTakesBayNow(AheadBookingInfo? ahead, DateTime serverNowUtc, int? currentBookingId, bool somethingStandsHere) =>
        ahead is not null &&
        currentBookingId is null &&
        !somethingStandsHere &&
        serverNowUtc >= ahead.TakesBayAtUtc &&
        serverNowUtc < ahead.Booking.EndAt;
}
