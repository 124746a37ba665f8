/*
 * Supplies the times and local offset used for display. After Freeze, UtcNow, ServerNowUtc,
 * LocalOffset and ToLocal use the pinned instant and offset instead of the system and
 * booking-server clocks.
 */
namespace WelmeTor.Services;

public static class DisplayClock
{
    private static DateTime? _frozenUtc;
    private static TimeSpan _frozenOffset;

    public static bool IsFrozen => _frozenUtc.HasValue;

    public static DateTime UtcNow => _frozenUtc ?? DateTime.UtcNow;

    public static DateTime ServerNowUtc => _frozenUtc ?? BookingService.ServerNowUtc();

    public static TimeSpan LocalOffset => _frozenUtc.HasValue ? _frozenOffset : TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

    public static DateTime ToLocal(DateTime utc) =>
        _frozenUtc.HasValue ? utc + _frozenOffset : utc.ToLocalTime();

    public static void Freeze(DateTime utc, TimeSpan localOffset)
    {
        // Forcing the kind to Utc treats a local or unspecified input as UTC, with no conversion.
        _frozenUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        _frozenOffset = localOffset;
    }
}
