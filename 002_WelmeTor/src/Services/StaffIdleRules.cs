namespace WelmeTor.Services;

/// <summary>
/// When the staff page shuts itself, and what it says while it counts down. Pure so the
/// rule can be checked without anybody closing a window.
/// </summary>
public static class StaffIdleRules
{
    /// <summary>How long the page waits before closing itself.</summary>
    public static readonly TimeSpan CloseAfter = TimeSpan.FromSeconds(45);

    /// <summary>The last stretch of that, during which the page says it is about to close.</summary>
    public static readonly TimeSpan CountdownFor = TimeSpan.FromSeconds(10);

    /// <summary>
    /// What is left before the page closes on its own timer, never less than zero.
    /// </summary>
    public static TimeSpan Remaining(DateTime lastActivityUtc, DateTime nowUtc)
    {
        var left = CloseAfter - (nowUtc - lastActivityUtc);
        return left < TimeSpan.Zero ? TimeSpan.Zero : left;
    }

    /// <summary>
    /// True once nothing is left and the page should close.
    /// </summary>
    public static bool Closes(DateTime lastActivityUtc, DateTime nowUtc)
    {
        return Remaining(lastActivityUtc, nowUtc) == TimeSpan.Zero;
    }

    /// <summary>True while the window is about to close and the page should say so.</summary>
    public static bool Warns(DateTime lastActivityUtc, DateTime nowUtc)
    {
        var left = Remaining(lastActivityUtc, nowUtc);
        return left > TimeSpan.Zero && left <= CountdownFor;
    }

    /// <summary>The "Closes in m:ss" line, rounded up rather than truncated.</summary>
    public static string Text(DateTime lastActivityUtc, DateTime nowUtc) =>
        Text(Remaining(lastActivityUtc, nowUtc));

    /// <summary>
    /// What is left once the venue's shared staff absence (<see cref="StaffAwayRules"/>) is
    /// folded in: whichever of the two ends sooner.
    /// </summary>
    public static TimeSpan Left(DateTime lastActivityUtc, DateTime? awaySinceUtc, DateTime nowUtc)
    {
        var own = Remaining(lastActivityUtc, nowUtc);
        var venue = StaffAwayRules.Remaining(awaySinceUtc, nowUtc);
        return venue is { } left && left < own ? left : own;
    }

    public static bool Warns(TimeSpan left) => left > TimeSpan.Zero && left <= CountdownFor;

    public static string Text(TimeSpan left)
    {
        var seconds = (int)Math.Ceiling(left.TotalSeconds);
        return $"Closes in {seconds / 60}:{seconds % 60:00}";
    }
}

/// <summary>
/// What the staff page shows for a device's per device settings once it has them.
/// </summary>
/// <param name="CoveredSinceUtc">
/// When the per device settings were last found missing. Null while the device is covered.
/// </param>
/// <param name="RecoveredAtUtc">
/// When per device settings were last found intact. Null until that has happened this run.
/// </param>
public readonly record struct StaffCoverState(DateTime? CoveredSinceUtc, DateTime? RecoveredAtUtc);

/// <summary>
/// A window another program has given back, with its program, its window class and where it
/// was on the screen.
/// </summary>
public sealed record StaffCoverWindow(string Program, string ClassName, int Left, int Top, int Right, int Bottom, bool ClickThrough);
