/*
 * Computes from UTC instants passed in how long a paid extension holds the bay and how long its
 * result stays on screen. OpenUntil and SettledUntil each produce an end instant, and Stands tests
 * an instant against that end, so a null end never stands. ExtensionPollSchedule lengthens the
 * wait between decision polls as failures repeat.
 */
namespace WelmeTor.Services;

/// <summary>
/// The hold a paid time extension puts on a bay.
///
/// OpenUntil is when the hold ends: the extension's own expires_at plus a margin
/// for the heartbeat that carries the decision back, or the default TTL when no
/// expiry is available. SettledUntil is how long a settled result stays on
/// screen. Stands is whether a hold is standing at that instant.
/// </summary>
public static class ExtensionHoldRules
{
    /// <summary>
    /// The hold's own bound, used when the cloud published no expiry for the extension.
    /// </summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Slack beyond the extension's own expires_at, for the heartbeat that carries
    /// the cloud's decision back to the agent.
    /// </summary>
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    /// <summary>How long a completed extension's result stays on screen.</summary>
    public static readonly TimeSpan CompletedBridge = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a failed / declined / expired extension's result stays on screen.
    /// </summary>
    public static readonly TimeSpan FailureNotice = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The margin is added in both cases. Example: an expiry at 12:10 gives 12:11; no expiry at
    /// 12:00 gives 12:00 + 20 min + 1 min = 12:21.
    /// </summary>
    public static DateTime OpenUntil(DateTime? expiresAtUtc, DateTime nowUtc) =>
        (expiresAtUtc ?? nowUtc + DefaultTtl) + ExpiryMargin;

    /// <summary>
    /// How long a settled result stays, from the cloud's status string — null when
    /// the status is not a settled one.
    /// </summary>
    public static DateTime? SettledUntil(string status, DateTime nowUtc) => status switch
    {
        "completed" => nowUtc + CompletedBridge,
        "declined" or "failed" or "expired" => nowUtc + FailureNotice,
        _ => null
    };

    /// <summary>Whether a hold is standing at this instant.</summary>
    public static bool Stands(DateTime? untilUtc, DateTime nowUtc) =>
        untilUtc is { } until && nowUtc < until;
}

/// <summary>
/// How often the paid-extension screen polls for the extension's decision.
/// Intervals double with consecutive failures, capped at Max.
/// </summary>
public static class ExtensionPollSchedule
{
    public static readonly TimeSpan Base = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan Max = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The wait before the NEXT poll, given how many in a row have failed
    /// (0 right after a success).
    /// </summary>
    public static TimeSpan Delay(int consecutiveFailures)
    {
        // Zero and negative counts both give the 10 s base.
        if (consecutiveFailures <= 0) return Base;
        // Failures 1 and 2 give factors 2 and 4 (20 s and 40 s); 3 or more give 8, which is 80 s
        // and is cut to the 60 s cap. Fixing the factor at 8 also keeps the shift from overflowing
        // for large counts.
        int factor = consecutiveFailures >= 3 ? 8 : 1 << consecutiveFailures;
        var delay = TimeSpan.FromTicks(Base.Ticks * factor);
        return delay > Max ? Max : delay;
    }
}
