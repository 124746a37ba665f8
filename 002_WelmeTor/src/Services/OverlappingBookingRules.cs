using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Which bookings a held bay's start pipeline accepts a PIN from (BOOK-1501): the primary
/// booking's own <c>booking_pin</c> and each overlapping booking's. Each PIN is valid until
/// its own booking's end.
/// </summary>
public static class OverlappingBookingRules
{
    public readonly record struct Candidate(int BookingId, string Pin, DateTime ExpiresUtc);

    /// <summary>
    /// The bookings whose PINs may start the primary's pipeline: its own
    /// <c>booking_pin</c> and each overlapping booking's. A candidate without a PIN is
    /// skipped, not left to match an empty one, and an overlap repeating the primary is
    /// skipped too.
    /// </summary>
    public static IReadOnlyList<Candidate> Candidates(BookingInfo primary)
    {
        var candidates = new List<Candidate>();
        if (!string.IsNullOrEmpty(primary.BookingPin))
            candidates.Add(new Candidate(primary.Id, primary.BookingPin, primary.EndAt));

        foreach (var o in primary.Overlapping ?? Array.Empty<OverlappingBooking>())
        {
            if (string.IsNullOrEmpty(o.BookingPin) || o.Id == primary.Id) continue;
            candidates.Add(new Candidate(o.Id, o.BookingPin, o.EndAt));
        }
        return candidates;
    }

    /// <summary>
    /// The booking a typed PIN belongs to, or <c>null</c> for a wrong or expired one.
    /// Constant-time byte comparison, with no case folding.
    /// </summary>
    public static int? Match(IReadOnlyList<Candidate> candidates, string pin, DateTime nowUtc)
    {
        var typed = System.Text.Encoding.UTF8.GetBytes(pin);
        foreach (var c in candidates)
        {
            if (nowUtc > c.ExpiresUtc) continue;
            var held = System.Text.Encoding.UTF8.GetBytes(c.Pin);
            if (typed.Length == held.Length
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(typed, held))
                return c.BookingId;
        }
        return null;
    }

    /// <summary>
    /// Whether two overlap lists describe the same non-primary bookings, in the same order,
    /// for deciding if the diagnostics need restating and for the BOOK-1501 reconcile.
    /// </summary>
    public static bool SameSet(IReadOnlyList<OverlappingBooking>? a, IReadOnlyList<OverlappingBooking>? b)
    {
        var left = a ?? Array.Empty<OverlappingBooking>();
        var right = b ?? Array.Empty<OverlappingBooking>();
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
        {
            if (left[i].Id != right[i].Id
                || !string.Equals(left[i].BookingPin, right[i].BookingPin, StringComparison.Ordinal)
                || left[i].EndAt != right[i].EndAt || left[i].StartAt != right[i].StartAt)
                return false;
        }
        return true;
    }
}
