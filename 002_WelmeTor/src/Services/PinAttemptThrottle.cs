namespace WelmeTor.Services;

/// <summary>
/// "Too many wrong PINs in a while, not right now either": the counting and the cooldown only, with the
/// clock passed in. The shape of the rule lives here once, and the thing listening on the network decides
/// what to DO with it.
/// </summary>
public sealed class PinAttemptThrottle
{
    private readonly int _maxFailures;
    private readonly TimeSpan _window;
    private readonly TimeSpan _cooldown;
    private readonly List<DateTime> _failures = new();
    private DateTime _throttledUntilUtc = DateTime.MinValue;

    public PinAttemptThrottle(int maxFailures, TimeSpan window, TimeSpan cooldown)
    {
        _maxFailures = maxFailures;
        _window = window;
        _cooldown = cooldown;
    }

    /// <summary>Whole seconds until a client may try again.</summary>
    public int RetryInSeconds(DateTime nowUtc) =>
        Math.Max(0, (int)Math.Ceiling((_throttledUntilUtc - nowUtc).TotalSeconds));

    /// <summary>Counts one failure; true when this failure is the one that starts the cooldown.</summary>
    public bool RegisterFailure(DateTime nowUtc)
    {
        _failures.RemoveAll(at => nowUtc - at > _window);
        _failures.Add(nowUtc);
        if (_failures.Count < _maxFailures)
        {
            return false;
        }
        _throttledUntilUtc = nowUtc + _cooldown;
        _failures.Clear();
        return true;
    }

    /// <summary>Forgets the failures counted so far.</summary>
    public void Clear() => _failures.Clear();
}
