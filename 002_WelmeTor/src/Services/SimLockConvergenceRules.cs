using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// The decision rules that converge the sim-lock controller and its windows on the ONE booking
/// state -- the seam between what the client (Windows service) sees and what the user sees
/// (window). The lock window is a consumer of <c>lockedBooking</c>; these rules say when that
/// consumer yields and under which rules the window settles. Pure (no WPF, no sockets), so
/// the convergence contract is pinned by unit tests instead of being arguable later.
/// </summary>
public static class SimLockConvergenceRules
{
    /// <summary>
    /// How long the lock window waits to see its booking id be deactivated before it treats
    /// the idle fallback as the releaser. Past this the window releases honestly: it does not
    /// hang a customer's station forever.
    /// </summary>
    public static readonly TimeSpan AwaitDeactivationLimit = TimeSpan.FromSeconds(value: 10);

    /// <summary>
    /// Convergence rule 1 -- true when the bay carries a booking and that booking is not the
    /// one the unlock named.
    /// </summary>
    public static bool LetsInTheBookingAtAnUnlocksEnd(int? bookingWithTheBay, int? unlockedBookingId)
        => bookingWithTheBay.HasValue && bookingWithTheBay != unlockedBookingId;

    /// <summary>
    /// Convergence rule 1a -- a booking-only witness passes the window only when the window
    /// yields and the reason is a booking violation, or an unclassified reason whose raw token
    /// is <c>booking_updated</c>.
    /// </summary>
    public static bool BookingOnlyLockPassesWindow(BookingLockReason reason, string? reasonToken, bool windowYields)
        => windowYields && (reason == BookingLockReason.BookingViolation
            || (reason == BookingLockReason.Unknown && reasonToken == "booking_updated"));

    /// <summary>
    /// Convergence rule 2 -- whether a delivered invalidation is stale. A booking id to ignore
    /// (<paramref name="ignoreId"/>) wins over the commit stamp (<paramref name="ignoreBeforeUtc"/>):
    /// when both ids are known, the delivery is stale exactly when it names the ignored id;
    /// otherwise it is stale when it was updated at or before the ignore stamp.
    /// </summary>
    public static bool StaleDelivery(
        string? deliveredId,
        DateTime? deliveredUpdatedAtUtc,
        string? ignoreId,
        DateTime? ignoreBeforeUtc)
    {
        // Booking line while our line window is up.
        if (ignoreId is not null && deliveredId is not null)
            return deliveredId == ignoreId;
        // Instant-commit window only matters when its snapshot has a real instant; then
        // release only invalidations AFTER that instant.
        if (ignoreBeforeUtc is { } before && deliveredUpdatedAtUtc is { } at)
            return at <= before;
        return false;
    }

    /// <summary>
    /// The backoff idle fallback's gate. The fallback may release the lock only once the
    /// service's truths match the window's own:
    /// <list type="bullet">
    /// <item><description><b>no snapshot</b> → <see cref="IdleLockVerdict.AwaitFirstSnapshot"/>:
    /// not a tick has been answered, so "idle" is unknown.</description></item>
    /// <item><description><b>the service has an activated booking the window does not know</b> →
    /// <see cref="IdleLockVerdict.AwaitActivation"/>.</description></item>
    /// <item><description><b>the window knows a booking but the service has deactivated it</b> →
    /// <see cref="IdleLockVerdict.AwaitDeactivation"/>, bounded by
    /// <see cref="AwaitDeactivationLimit"/>.</description></item>
    /// <item><description><b>otherwise</b> → <see cref="IdleLockVerdict.Proceed"/>.</description></item>
    /// </list></summary>
    public static IdleLockVerdict IdleLockGate(
        bool hasHeartbeatSnapshot,
        bool serviceHasActivatedBooking,
        bool windowKnowsActiveBooking,
        TimeSpan? awaitingDeactivationFor = null)
    {
        if (!hasHeartbeatSnapshot)
            return IdleLockVerdict.AwaitFirstSnapshot;
        if (serviceHasActivatedBooking && !windowKnowsActiveBooking)
            return IdleLockVerdict.AwaitActivation;
        if (!serviceHasActivatedBooking && windowKnowsActiveBooking
            && (awaitingDeactivationFor ?? TimeSpan.Zero) < AwaitDeactivationLimit)
        {
            return IdleLockVerdict.AwaitDeactivation;
        }
        return IdleLockVerdict.Proceed;
    }
}
