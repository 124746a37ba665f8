using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// One kiosk session's failed guesses at the lock PIN, for the lock log: how many, the lock they were
/// made at, the first booking they were made for, and the distinct guesses typed on the guest surface.
/// </summary>
public sealed class PinRejectionBurst
{
    /// <summary>The most guesses a burst keeps by value.</summary>
    public const int MaxAttempts = 20;
    private readonly List<string> _attempts = new();
    private PinPrincipal _managedMatch;
    private string _pinSource;
    private DateTime? _pinInstalledAtUtc;
    private DateTime? _pinDeliveredAtUtc;
    /// <summary>The most recent guess's character count.</summary>
    private int? _lastAttemptLength;

    public int Count { get; private set; }
    public BookingLockReason LockKind { get; private set; }
    public int? BookingId { get; private set; }
    public bool IsEmpty => Count == 0;
    /// <summary>The distinct guesses kept so far, in order (never more than <see cref="MaxAttempts"/>).</summary>
    public IReadOnlyList<string> Attempts => _attempts;

    /// <summary>
    /// Counts one failed guess. The credential's source and install time are read at the burst's first
    /// guess. Guesses are kept by value only from the guest surface, and a guess that matched a managed
    /// PIN is kept as whom it matched, never by value.
    /// </summary>
    public void Note(BookingLockReason lockKind, int? bookingId, string pin, bool guestSurface, PinPrincipal managedMatch,
        Func<(string PinSource, DateTime? PinInstalledAtUtc)> credential, DateTime? deliveredAtUtc)
    {
        if (Count == 0)
        {
            // Read once, at the burst's first guess, never per guess.
            var artifacts = credential();
            _pinSource = artifacts.PinSource;
            _pinInstalledAtUtc = artifacts.PinInstalledAtUtc;
            _pinDeliveredAtUtc = deliveredAtUtc;
        }
        Count++;
        LockKind = lockKind;
        BookingId ??= bookingId;
        _lastAttemptLength = pin.Length;
        if (!guestSurface)
        {
            return;
        }
        // A guess that matched a managed PIN is kept as whom it matched; only the others are kept by value.
        if (managedMatch != null)
        {
            _managedMatch ??= managedMatch;
            return;
        }
        if (_attempts.Count < MaxAttempts && !_attempts.Contains(pin, StringComparer.Ordinal))
        {
            _attempts.Add(pin);
        }
    }
    public Dictionary<string, object> ToContext()
    {
        var context = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["booking_pin_source"] = _pinSource,
            ["pin_attempt_length"] = _lastAttemptLength,
        };
        if (_pinInstalledAtUtc is { } installedAt)
        {
            context["booking_pin_installed_at"] = WireTime.Iso(installedAt);
        }
        if (_pinDeliveredAtUtc is { } deliveredAt)
        {
            context["booking_pin_delivered_at"] = WireTime.Iso(deliveredAt);
        }
        if (_attempts.Count > 0)
        {
            context["pin_attempts"] = _attempts.ToList();
        }
        // A guess that matched a managed PIN goes out under whom it matched.
        return ManagedPinRules.Attribute(_managedMatch, context);
    }
}
