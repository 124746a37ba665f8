using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Decision rules for chaining consecutive bookings into one session — PURE: no
/// file, clock, or network access, so the policy can be pinned by unit tests rather
/// than reading as incidental constants scattered through the capture loop.
/// </summary>
public static class BookingContinuationRules
{
    /// <summary>
    /// Largest tolerated start-minus-held-end gap for a same-party follow-on
    /// session.
    /// </summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Safety margin for a deferred association (<see cref="GapHoldUntil"/>):
    /// headroom beyond the longest gap we are willing to bridge, so a successor
    /// that arrives a little late but still inside the gap is still associated.
    /// </summary>
    public static readonly TimeSpan GapDeliverySlack = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Client session-association rule: a later booking continues the held
    /// session when its <c>ContinuesBookingId</c> is the held booking.
    /// </summary>
    public static bool Continues(int? heldBookingId, BookingInfo incoming)
        => heldBookingId is int held && incoming.ContinuesBookingId == held;

    /// <summary>
    /// Grace-window continuation test — PURE so the window predicate is pinned
    /// independent of the clock. A link naming the grace booking, inside the
    /// grace window, carries the session over. Window open =
    /// <paramref name="nowUtc"/> strictly BEFORE <paramref name="graceUntilUtc"/>
    /// (exclusive: exactly at the deadline the grace has just failed).
    /// </summary>
    public static bool ContinuesDuringGrace(
        int? graceBookingId, DateTime? graceUntilUtc, DateTime nowUtc, BookingInfo incoming)
        => graceUntilUtc is { } deadline && nowUtc < deadline && Continues(graceBookingId, incoming);

    /// <summary>
    /// The moment a held session may no longer carry forward: <c>SessionEndAt</c>
    /// when the server declared a session window that extends beyond
    /// <c>EndAt</c>, otherwise <c>EndAt</c>.
    /// </summary>
    public static DateTime SessionEnd(BookingInfo booking)
        => booking.SessionEndAt is { } sessionEnd && sessionEnd > booking.EndAt
            ? sessionEnd
            : booking.EndAt;

    /// <summary>
    /// True when the booking's session ends at its own <c>EndAt</c>, i.e. no
    /// longer declared session window extends past it.
    /// </summary>
    public static bool IsLastLink(BookingInfo booking)
        => SessionEnd(booking) == booking.EndAt;

    /// <summary>
    /// How long a held booking that is not the last link waits for its
    /// successor: <c>EndAt</c> plus <see cref="MaxGap"/> plus
    /// <see cref="GapDeliverySlack"/>. A last link holds nothing (null).
    /// </summary>
    public static DateTime? GapHoldUntil(BookingInfo held)
        => IsLastLink(held) ? null : held.EndAt + MaxGap + GapDeliverySlack;

    /// <summary>
    /// Player names allowed for a booking: none when the booking lists no
    /// players, its own players when nothing is carried, otherwise its players
    /// united with the carried names.
    /// </summary>
    public static IReadOnlyList<string> AllowedNames(
        IReadOnlyCollection<string> carriedNames, BookingInfo booking)
    {
        if (booking.Players.Count == 0)
            return Array.Empty<string>();
        if (carriedNames.Count == 0)
            return booking.Players.Select(p => p.Name).ToList();
        return Union(booking.Players.Select(p => p.Name), carriedNames);
    }

    /// <summary>
    /// Names carried forward past a held booking: its players united with the
    /// names already carried.
    /// </summary>
    public static IReadOnlyList<string> Carry(
        IReadOnlyCollection<string> carriedNames, BookingInfo held)
        => Union(held.Players.Select(p => p.Name), carriedNames);

    private static List<string> Union(IEnumerable<string> first, IEnumerable<string> second)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in first.Concat(second))
        {
            if (!string.IsNullOrWhiteSpace(name) && seen.Add(PlayerNameNormalizer.Normalize(name)))
                result.Add(name);
        }
        return result;
    }
}
