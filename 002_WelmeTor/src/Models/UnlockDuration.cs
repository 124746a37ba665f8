namespace WelmeTor.Models;

/// <summary>
/// How long a staff Unlock holds the machine, with the booking it belongs to.
/// </summary>
/// <remarks>
/// <para><b>Equality is by value.</b> Two Durations with the same kind and the
/// same values are the same decision.</para>
/// </remarks>
public readonly record struct UnlockDuration(
    UnlockDurationKind Kind,
    int? Minutes = null,
    TimeSpan? EndTimeLocal = null,
    DateTime? AbsoluteUtc = null,
    bool Yields = false,
    bool AtItsTime = false,
    bool AwaitsBooking = false)
{
    /// <summary>
    /// The staff pressed Unlock with no number chosen. Carries no end time.
    /// </summary>
    public static UnlockDuration UntilBooking => new(UnlockDurationKind.UntilBooking);

    /// <summary>
    /// Unlock for the booking named by <c>LetInBookingId</c> and stop at its end.
    /// </summary>
    public static UnlockDuration ThisBooking => new(UnlockDurationKind.ThisBooking);

    /// <summary>
    /// Unlock for the booking and <b>hold</b> until the Bay finishes its checkout.
    /// </summary>
    public static UnlockDuration ThroughBooking => new(UnlockDurationKind.ThroughBooking);

    /// <summary>A finite stretch: unlock now, lock after this many minutes.</summary>
    public static UnlockDuration ForMinutes(int minutes) => new(UnlockDurationKind.Minutes, Minutes: minutes);

    /// <summary>
    /// Unlock now and relock at an explicit local time of day.
    /// </summary>
    public static UnlockDuration AtLocalTime(TimeSpan time) => new(UnlockDurationKind.AtLocalTime, EndTimeLocal: time);

    /// <summary>Unlock now and relock at an explicit UTC instant.</summary>
    public static UnlockDuration At(DateTime utc) => new(UnlockDurationKind.At, AbsoluteUtc: utc);

    /// <summary>
    /// True for the kinds that are bound to a booking rather than to a fixed
    /// length or instant.
    /// </summary>
    public bool OpenEnded => Kind < UnlockDurationKind.Minutes;
}
