using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// How much of the bay's activity counts as busy when a background task decides whether to
/// defer. Recording trips while a player is at the laptop is the accepted cost of never
/// competing with one: an update is restartable whenever the bay says so, and a capture is not.
/// </summary>
public enum BayBusyTier
{
    /// <summary>
    /// Only genuine capture/upload activity counts. Used once the update deadline has passed:
    /// a booking that merely exists must not hold back an update that is already due.
    /// </summary>
    Minimal = 1,

    /// <summary>
    /// Any of: a recent shot (within <see cref="BayActivityGate.LiveWithin"/>), a booking in
    /// progress or imminent, a capture in flight, an upload in flight, a telemetry sync under way.
    /// </summary>
    Full = 0,
}

/// <summary>Single definition of the busy tiers' wire tokens, as sent in the
/// <c>app_update.deferred</c> event's <c>tier</c> field.</summary>
public static class BayBusyTierWire
{
    public static string Token(BayBusyTier tier) => tier switch
    {
        BayBusyTier.Minimal => "minimal",
        BayBusyTier.Full => "full",
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "No wire token for this tier."),
    };
}

/// <summary>
/// Decides whether the bay is mid-session — the single definition the automatic updater and any
/// future deferrable background work ask, so 'busy' means the same thing in every place that
/// defers.
///
/// Every signal here is supplied by the caller; this class reads them and never adds one.
/// </summary>
public sealed class BayActivityGate
{
    /// <summary>A shot this recent means someone is live at the bay.</summary>
    public static readonly TimeSpan LiveWithin = TimeSpan.FromMinutes(30);

    /// <summary>A booking starting this soon is about to become a session regardless of what the
    /// shot feed says yet.</summary>
    public static readonly TimeSpan BookingImminentWithin = TimeSpan.FromMinutes(15);

    private readonly Func<DateTime> _nowUtc;
    private readonly Func<DateTime?> _lastShotUtc;
    private readonly Func<bool> _hasCurrentBooking;
    private readonly Func<IEnumerable<DateTime>> _upcomingBookingStarts;
    private readonly Func<bool> _hasCaptureInFlight;
    private readonly Func<bool> _hasUploadInFlight;
    private readonly Func<bool> _isSyncInFlight;

    public BayActivityGate(
        Func<DateTime> nowUtc,
        Func<DateTime?> lastShotUtc,
        Func<bool> hasCurrentBooking,
        Func<IEnumerable<DateTime>> upcomingBookingStarts,
        Func<bool> hasCaptureInFlight,
        Func<bool> hasUploadInFlight,
        Func<bool> isSyncInFlight)
    {
        _nowUtc = nowUtc;
        _lastShotUtc = lastShotUtc;
        _hasCurrentBooking = hasCurrentBooking;
        _upcomingBookingStarts = upcomingBookingStarts;
        _hasCaptureInFlight = hasCaptureInFlight;
        _hasUploadInFlight = hasUploadInFlight;
        _isSyncInFlight = isSyncInFlight;
    }

    /// <returns>True when the bay should be treated as in use at <paramref name="tier"/>.</returns>
    public bool IsBusy(BayBusyTier tier) => BusyReason(tier) is not null;

    /// <summary>
    /// The reason the bay is busy, or null when it is not. A reason rather than a bool so a
    /// deferral can say <i>why</i> it is waiting.
    /// </summary>
    public string? BusyReason(BayBusyTier tier)
    {
        // Tier-independent: an in-flight job is the one thing an update must never
        // interrupt, so nothing about 'how urgent is the update' changes the answer.
        if (_hasCaptureInFlight())
        {
            return "capture_in_flight";
        }

        if (_hasUploadInFlight())
        {
            return "upload_in_flight";
        }

        if (tier == BayBusyTier.Minimal)
        {
            return null;
        }

        var now = _nowUtc();

        if (_lastShotUtc() is { } shot && now - shot < LiveWithin)
        {
            return "shot_recent";
        }

        if (_hasCurrentBooking())
        {
            return "booking_active";
        }

        var upcoming = _upcomingBookingStarts();
        if (upcoming is not null)
        {
            foreach (var start in upcoming)
            {
                if (start > now && start - now <= BookingImminentWithin)
                {
                    return "booking_imminent";
                }
            }
        }

        if (_isSyncInFlight())
        {
            return "sync_in_flight";
        }

        return null;
    }
}
