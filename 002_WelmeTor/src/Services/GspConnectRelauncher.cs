namespace WelmeTor.Services;

/// <summary>
/// What the relaunch rule decided to do this tick.
///
/// Plain English: <see cref="NotNow"/> means "nothing to do this tick, stay silent".
/// <see cref="Fire"/> means "launch GSPconnect via its Launch script".
/// <see cref="Hold"/> means "the bay is down and the rule has given up relaunching until
/// something changes"; the Detail says what is holding it, for the
/// GSPconnect-watchdog log.
/// </summary>
public enum GspConnectRelaunchVerdict
{
    NotNow,
    Fire,
    Hold,
}

/// <summary>
/// Decides whether GSPconnect should be relaunched right now and why not otherwise, as a
/// pure function of an immutable snapshot (<see cref="GspConnectRelaunchInput"/>: laid out
/// with every condition on its own line). No clocks, no processes, no file system. The
/// caller supplies NowUtc and every timestamp in the snapshot per call.
///
/// Plain English: run it through this table, first row that matches wins:
///
/// 1. keep running is off (because shut off from the portal), or GSPconnect
///    is already up, or a Reset is mid-flight, so stay silent.
/// 2. GSP Pro is not running, or its window is at no size yet (it is
///    still starting), so stay silent.
/// 3. Someone stood the bay down over remote access, so Hold.
/// 4. Someone stopped GSPconnect between sessions from the portal's
///    Stop GSPro, so Hold: relaunching it would undo that
///    separate, deliberate action.
/// 5. The GSPpro log has told us the last reset launched no connector
///    (mouse-control mode writes "No GSP session running..."), so Hold:
///    relaunching now against GSPro running startup apps again is
///    the exact overlay-blocked state seen on the front bay after the
///    round-3 fix shipped.
/// 6. Three relaunches in a row each failed, so Hold until GSPconnect
///    next runs, or GSP Pro starts again (the inputs reset the count then).
/// 7. A success within the last 30s, or a relaunch tried within the last
///    two minutes; the backoff, so stay silent.
/// 8. Settle: unless both the start of GSPconnect's absence and the
///    appearance of GSP Pro's window are known, stay silent. Otherwise,
///    measured from whichever of the two is later, stay silent until
///    <see cref="SettleDelay"/> has passed, then Fire.
/// </summary>
public static class GspConnectRelaunchRule
{
    /// <summary>How long GSPconnect must have been absent with GSP Pro's window
    /// up (measured from whichever began later) before a relaunch.</summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(15);

    /// <summary>A success within this span answers NotNow: matches the inbound start
    /// endpoint's age gate, so ordinary starts stay distinct from re-injects.</summary>
    public static readonly TimeSpan ConnectorAppearsWithin = TimeSpan.FromSeconds(30);

    /// <summary>Minimum time between relaunch attempts, so one failed
    /// relaunch does not churn straight into the next.</summary>
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromMinutes(2);

    /// <summary>Consecutive failed relaunches at which the rule holds.</summary>
    public const int MaxConsecutiveFailures = 3;

    public const string StoodDownDetail =
        "GSPro start and stop is stood down on this bay; not relaunching GSPconnect until the stand-down ends";

    public static GspConnectRelaunchDecision Decide(GspConnectRelaunchInput i)
    {
        if (!i.KeepRunning || i.ConnectRunning || i.ResetInFlight)
            return NotNow;

        if (!i.GsproRunning || !i.GsproWindowPresent)
            return NotNow;

        if (i.StoodDown)
            return Hold(StoodDownDetail);

        if (i.StoppedByWelmeTor)
            return Hold("GSPconnect was stopped from the portal; not relaunching until it next runs");

        if (i.NoConnectorAfterReset)
            return Hold("GSPro started no connector after the last reset (mouse-control mode?); not relaunching until GSPconnect next runs or GSPro restarts");

        if (i.ConsecutiveFailures >= MaxConsecutiveFailures)
            return Hold($"{MaxConsecutiveFailures} relaunches failed in a row; not relaunching until GSPconnect next runs or GSPro restarts");

        if (i.LastSuccessUtc is { } last && i.NowUtc - last < ConnectorAppearsWithin)
            return NotNow;
        if (i.LastAttemptUtc is { } attempt && i.NowUtc - attempt < RetryBackoff)
            return NotNow;

        // Absence under observation: GSPconnect down now, and GSP Pro
        // running with its window up. Settle is measured from that episode
        // starting (connect absence began or GSPro window appeared,
        // whichever is later).
        if (i.ConnectAbsentSinceUtc is not { } absentSince ||
            i.GsproWindowSinceUtc is not { } gsproSince)
        {
            return NotNow;
        }

        var settleStart = absentSince > gsproSince ? absentSince : gsproSince;
        if (i.NowUtc - settleStart < SettleDelay)
            return NotNow;

        // Every gate is met: launch GSPconnect via its Launch script.
        return new GspConnectRelaunchDecision(GspConnectRelaunchVerdict.Fire, Detail: null);
    }

    private static GspConnectRelaunchDecision Hold(string detail) =>
        new(GspConnectRelaunchVerdict.Hold, detail);

    private static readonly GspConnectRelaunchDecision NotNow =
        new(GspConnectRelaunchVerdict.NotNow, Detail: null);
}

public sealed record GspConnectRelaunchDecision(GspConnectRelaunchVerdict Verdict, string? Detail);
