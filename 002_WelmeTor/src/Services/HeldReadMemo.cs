namespace WelmeTor.Services;

/// <summary>Last-good memoize for the MONITOR UI's reads off the loaded (possibly
/// proxy-held) engine assemblies — a per-tick read must keep painting from LAST-GOOD, a
/// baseline (its type's <c>default</c>) is the caller's choice per read.</summary>
public sealed class HeldReadMemo
{
    private readonly Dictionary<string, object?> _last = new(StringComparer.Ordinal);

    /// <summary>Live read when not <paramref name="held"/> (refreshes last-good); else
    /// last-good, or <paramref name="missing"/> = true when none exists yet.</summary>
    public T? Read<T>(string key, bool held, Func<T?> read, out bool missing)
    {
        missing = false;
        if (!held)
        {
            T? live = read();
            lock (_last)
                _last[key] = live;
            return live;
        }
        lock (_last)
        {
            if (_last.TryGetValue(key, out object? kept))
                return kept is T t ? t : default;
        }
        missing = true;
        return default;
    }
}
