namespace WelmeTor.Services;

/// <summary>
/// Decides when the staff-controls window closes because the operator was focused on something
/// else, and how long the still-showing page has until that happens.
///
/// Pure: the caller answers whether the foreground is ours, and these take the answer and
/// the clock — tested without Win32 and without waiting out a timer.
/// </summary>
public static class StaffAwayRules
{
    /// <summary>Away for this long closes the window.</summary>
    public static readonly TimeSpan CloseAfter = TimeSpan.FromSeconds(15);

    /// <summary>
    /// New away clock. Ours in front resets it to null; away keeps the FIRST moment and never
    /// restarts. <paramref name="nowUtc"/> is the caller's Utc clock.
    /// </summary>
    public static DateTime? Next(DateTime? awaySinceUtc, bool foregroundIsOurs, DateTime nowUtc) =>
        foregroundIsOurs ? null : awaySinceUtc ?? nowUtc;

    /// <summary>Time left before closing, never below zero — or null when not away.</summary>
    public static TimeSpan? Remaining(DateTime? awaySinceUtc, DateTime nowUtc)
    {
        if (awaySinceUtc is not { } since) return null;
        var left = CloseAfter - (nowUtc - since);
        return left < TimeSpan.Zero ? TimeSpan.Zero : left;
    }

    /// <summary>At or past the window.</summary>
    public static bool Closes(DateTime? awaySinceUtc, DateTime nowUtc) =>
        Remaining(awaySinceUtc, nowUtc) is { } left && left == TimeSpan.Zero;
}

/// <summary>
/// A locked, disconnected or logged-off desktop is away, and must close the panel regardless of
/// what the foreground window says.
/// </summary>
public static class StaffSessionRules
{
    /// <summary>Locked, disconnected or logged off → close; anything else → leave everything as it is.</summary>
    public static bool Closes(string reason) =>
        reason is "SessionLock" or "ConsoleDisconnect" or "RemoteDisconnect" or "SessionLogoff";
}
