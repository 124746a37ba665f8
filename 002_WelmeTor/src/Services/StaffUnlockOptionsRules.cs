using WelmeTor.Models;
using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// The rules behind "Customer settings…" — which page appears pre-selected, what it offers, and
/// what the confirm builds. Kept out of the window so they are answerable without one.
/// </summary>
public static class StaffUnlockOptionsRules
{
    public const string ChoiceForBooking = "for_booking";
    public const string ChoiceNextBooking = "next_booking";

    /// <summary>Without a booking the default is to YIELD.</summary>
    public const bool PreselectedYields = true;

    public const int PreselectedMinutes = 60;

    /// <summary>One day.</summary>
    public const int MaxMinutes = 1440;

    public static readonly int[] PresetMinutes = [30, 60, 120, 240];

    /// <summary>The pre-selected duration: this booking when there is one, otherwise the
    /// pre-selected number of minutes.</summary>
    public static string InitialDurationChoice(Offer offer) =>
        offer.ForBooking ? ChoiceForBooking : PreselectedMinutes.ToString();

    /// <summary>How long an unanswered page waits.</summary>
    public static readonly TimeSpan Timeout = SimLockDisclaimerRules.Timeout;

    /// <summary>The "Who's this for?" purposes as wire tokens. Wire tokens, not labels, are what
    /// reports and the portal group by.</summary>
    public static readonly string[] Purposes = ["walk_in", "lesson", "maintenance", "event"];

    /// <summary>No mode chosen.</summary>
    public const string NoMode = "";

    public static string PurposeLabel(string token) => token switch
    {
        "walk_in" => "Walk-in", "lesson" => "Lesson",
        "maintenance" => "Maintenance", "event" => "Event",
        _ => token
    };

    public static Offer Resolve(bool hasBooking, bool hasProjector, bool gsproManaged, bool jalleliaManaged,
        StaffUnlockPageFacts? facts = null)
        => new(hasBooking, hasProjector, gsproManaged, jalleliaManaged, facts);

    /// <summary>
    /// The booking "Next booking" targets: the one that starts first among those still to come.
    ///
    /// Skipped: the excluded booking and one whose end is not after now. The unlock start is the
    /// booking start less the lead time; it is pushed to <paramref name="heldEndUtc"/> when that
    /// hold ends later. When <paramref name="heldBack"/> names this booking and ends in the
    /// future, the start is pushed past its end and the earlier start is kept as the opened-until
    /// time. Otherwise a start that is not in the future, without a hold, is skipped.
    /// </summary>
    public static StaffUnlockBookingFact? NextBooking(
        IEnumerable<(int Id, DateTime StartUtc, DateTime EndUtc)> known,
        int? excludeBookingId,
        DateTime? heldEndUtc,
        int unlockBeforeMinutes,
        DateTime nowUtc,
        (int BookingId, DateTime EndUtc)? heldBack = null)
    {
        var lead = TimeSpan.FromMinutes(Math.Clamp(unlockBeforeMinutes, 0, 240));
        StaffUnlockBookingFact? best = null;
        foreach (var (id, startUtc, endUtc) in known)
        {
            if (id == excludeBookingId || endUtc <= nowUtc) continue;
            var start = startUtc - lead;
            var heldUntilOurs = heldEndUtc is { } h && h > start;
            if (heldUntilOurs) start = heldEndUtc!.Value;
            DateTime? openedUntil = null;
            if (heldBack is { } hb && hb.BookingId == id && hb.EndUtc > nowUtc)
            {
                openedUntil = start;
                if (hb.EndUtc > start) start = hb.EndUtc;
            }
            if (start <= nowUtc && !heldUntilOurs) continue;
            // Earliest start wins.
            if (best == null || startUtc < best.StartUtc) best = new(startUtc, endUtc, start, heldUntilOurs, id, openedUntil);
        }
        return best;
    }

    /// <summary>True only for a staff-PIN unlock.</summary>
    public static bool Gates(UnlockKind kind) => kind == UnlockKind.StaffPin;

    // A time of day, NOT a number of minutes: "until 16:30" must survive a page left open across
    // DST or across midnight, both of which a minutes count gets wrong.
    /// <summary>
    /// "0930" → 09:30; anything that is not three or four digits up to 2359 is not a time of day.
    /// The last two digits are the minutes.
    /// </summary>
    public static TimeSpan? ParseEndTime(string entry)
    {
        if (entry.Length is not (3 or 4) || !entry.All(char.IsDigit)) return null;
        string field = entry;
        int h = int.Parse(field[..^2]), m = int.Parse(entry[^2..]);
        return h <= 23 && m <= 59 ? new TimeSpan(h, m, 0) : null;
    }

    /// <summary>The one rule the custom row shares with the portal (≤ 24h). The window refuses
    /// instead of rounding.</summary>
    public static string? Validate(UnlockDuration duration) => duration.Kind switch
    {
        UnlockDurationKind.Minutes when duration.Minutes is not { } m || m is < 1 or > MaxMinutes =>
            $"Enter 1 to {MaxMinutes} minutes.",
        UnlockDurationKind.EndTime when duration.EndTimeLocal is null => "Enter a time as HHMM, 24-hour clock.",
        UnlockDurationKind.Absolute when duration.AbsoluteUtc is not { } => "No end time.",
        _ => null
    };

    /// <summary>
    /// The expiry a choice means, computed HERE and nowhere else. Minutes are clamped to
    /// 1‥MaxMinutes from now. "HHMM" is today's local time, or tomorrow's when it has passed, with
    /// the offset passed in, and is capped at 24h from now.
    /// </summary>
    public static DateTime? ExpiryUtc(UnlockDuration duration, DateTime nowUtc, TimeSpan localOffset)
    {
        switch (duration.Kind)
        {
            case UnlockDurationKind.Minutes when duration.Minutes is { } minutes:
                return nowUtc.AddMinutes(Math.Clamp(minutes, 1, MaxMinutes));
            case UnlockDurationKind.EndTime when duration.EndTimeLocal is { } time:
                var localNow = nowUtc + localOffset;
                var candidate = localNow.Date + time;
                if (candidate <= localNow) candidate = candidate.AddDays(1);
                var inUtc = candidate - localOffset;
                var ceiling = nowUtc.AddMinutes(MaxMinutes);
                return inUtc > ceiling ? ceiling : inUtc;
            case UnlockDurationKind.Absolute:
                return duration.AbsoluteUtc;
            default:
                return null;
        }
    }

    /// <summary>
    /// Seed the choices from the portal's answer. A mapping, not a decision.
    /// </summary>
    public static StaffUnlockChoices FromRemote(RemoteUnlockInfo info) =>
        new(
            info.ThroughBooking ? UnlockDuration.ThroughBooking : info.UntilBooking ? UnlockDuration.UntilBooking : UnlockDuration.At(info.ExpiresAtUtc),
            info.Actions?.Projector, info.Actions?.Simulator, info.Actions?.LaunchMonitor,
            NormalizePurpose(info.Purpose));

    public static string? NormalizePurpose(string? purpose)
    {
        var trimmed = purpose?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// The audit context for an unlock: the expiry, whether it runs until a booking, the duration,
    /// the chosen toggles and purpose, and the mode.
    /// </summary>
    /// <param name="yields">Whether the unlock keeps clear of a booking.</param>
    /// <param name="mode">Caller-owned verdict. null falls back to ModeOf(Duration) for callers
    /// that have no bookings in hand.</param>
    public static Dictionary<string, object?> EventContext(StaffUnlockChoices choices,
        DateTime? expiryUtc, bool reserved, bool yields = false, string? mode = null)
    {
        var context = EventContextCore(choices, expiryUtc, reserved, yields);
        var resolved = mode ?? ModeOf(choices.Duration);
        if (resolved.Length > 0)
        {
            context["mode"] = resolved;
            if (resolved == "set_time") context["yields_to_booking"] = yields;
        }
        return context;
    }

    public static string ModeOf(UnlockDuration duration) => duration.Kind switch
    {
        UnlockDurationKind.ThisBooking => "this_booking",
        UnlockDurationKind.UntilBooking => ChoiceNextBooking,
        UnlockDurationKind.ThroughBooking => "through_booking",
        _ => "set_time"
    };

    private static Dictionary<string, object?> EventContextCore(StaffUnlockChoices choices,
        DateTime? expiryUtc, bool reserved, bool yields)
    {
        var context = new Dictionary<string, object?>
        {
            ["expires_at"] = expiryUtc is { } expiry ? WireTime.Iso(expiry) : null,
            ["until_booking"] = choices.Duration.Kind != UnlockDurationKind.ThisBooking
                                && (expiryUtc is null || yields),
            ["duration_minutes"] = choices.Duration.Kind is UnlockDurationKind.Minutes ? choices.Duration.Minutes : null,
        };
        if (reserved) context[ChoiceForBooking] = choices.Duration.Kind == UnlockDurationKind.ThisBooking;
        if (choices.Duration.Kind is UnlockDurationKind.ThroughBooking) context["through_booking"] = true;
        // The same three toggles, every kind.
        context["projector"] = choices.Projector;
        context["simulator"] = choices.Simulator;
        context["launch_monitor"] = choices.LaunchMonitor;
        if (choices.Purpose is not null) context["purpose"] = choices.Purpose;
        return context;
    }

    public sealed record Offer(bool ForBooking, bool ShowProjector, bool ShowSimulator, bool ShowLaunchMonitor,
        StaffUnlockPageFacts? Facts = null, StaffModeOffer? Modes = null, bool AppsNotChosen = false);
}
