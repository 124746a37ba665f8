namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// What to do when a new shot arrives while a practice session may already
/// exist. See <see cref="PracticeResumeRules"/>.
/// </summary>
public enum PracticeResumeAction
{
    /// <summary>No open practice record. Open a new one.</summary>
    Start,

    /// <summary>A practice record matching mode and range is still open and fresh. Reuse it.</summary>
    Continue,

    /// <summary>Something about it has gone stale. Close it properly, then open a new one.</summary>
    CloseThenStart,
}

/// <summary>
/// The pure decision behind <see cref="PracticeResumeAction"/>.
/// </summary>
public static class PracticeResumeRules
{
    /// <summary>
    /// Decide how the next shot relates to a persisted practice session.
    /// </summary>
    /// <param name="persisted">The record; <c>null</c> when none.</param>
    /// <param name="kind">The kind the next (or current) practice record will carry.</param>
    /// <param name="rangeLoadEpoch">The device's current range-load epoch.</param>
    /// <param name="roundExitEpoch">The device's current round-exit epoch.</param>
    /// <param name="nowUtc">Now.</param>
    /// <param name="inactivityTimeout">The backstop window.</param>
    public static (PracticeResumeAction Action, string Reason) Decide(
        PracticeSessionStore.Record? persisted,
        string kind,
        int rangeLoadEpoch,
        int roundExitEpoch,
        DateTime nowUtc,
        TimeSpan inactivityTimeout)
    {
        if (persisted is null)
        {
            return (PracticeResumeAction.Start, "nothing persisted");
        }
        if (persisted.Kind != kind)
        {
            return (PracticeResumeAction.CloseThenStart, $"mode changed from {persisted.Kind} to {kind}");
        }
        if (persisted.RangeLoadEpoch != rangeLoadEpoch)
        {
            return (PracticeResumeAction.CloseThenStart, "the range was re-entered (or GSPro restarted)");
        }
        if (persisted.RoundExitEpoch != roundExitEpoch)
        {
            // A round exit happened since the record was written, so the next
            // shot belongs to a new session.
            return (PracticeResumeAction.CloseThenStart, "GSPro tore the session down (or restarted)");
        }
        if (nowUtc - persisted.LastSeenUtc > inactivityTimeout)
        {
            return (PracticeResumeAction.CloseThenStart,
                $"quiet for {(nowUtc - persisted.LastSeenUtc).TotalMinutes:F0} min, past the inactivity backstop");
        }
        return (PracticeResumeAction.Continue, "same range, still fresh");
    }
}
