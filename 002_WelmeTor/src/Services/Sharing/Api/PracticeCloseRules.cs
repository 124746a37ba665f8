namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Why a practice session is being closed, so the upload decision can be
/// made on something better than "nothing was shot".
/// </summary>
public enum PracticeCloseReason
{
    /// <summary>A real round started.</summary>
    RealRoundStarted,

    /// <summary>GSPro's process exited.</summary>
    GsProExited,

    /// <summary>GSPro is back at its main menu.</summary>
    ReturnedToMenu,

    /// <summary>No activity for the backstop window.</summary>
    InactivityTimeout,

    /// <summary>WelmeTor is shutting down.</summary>
    Shutdown,
}

/// <summary>
/// What to do about the server-side round for a practice session that is
/// closing. See <see cref="PracticeCloseReason"/>.
/// </summary>
public enum PracticeFinalUpload
{
    /// <summary>Finalize the server round with <c>round/ended</c>.</summary>
    Upload,

    /// <summary>No server round is tracked and nothing was shot, so there
    /// is nothing to report.</summary>
    SkipNothingToReport,

    /// <summary>A real round started while the tracked server round carried
    /// no shot and no guest: the round was handed over unused, so it is not
    /// finalized.</summary>
    SkipHandoverUnused,
}

/// <summary>
/// The pure decision behind <see cref="PracticeCloseReason"/> /
/// <see cref="PracticeFinalUpload"/>.
/// </summary>
public static class PracticeCloseRules
{
    /// <param name="reason">Why the session is closing.</param>
    /// <param name="hasServerRound">Whether a server round id is tracked.</param>
    /// <param name="totalShots">Local shot count for the session.</param>
    /// <param name="hasGuest">Whether a guest was counted.</param>
    public static PracticeFinalUpload Decide(PracticeCloseReason reason, bool hasServerRound, int totalShots, bool hasGuest)
    {
        // Nothing reached the server for this session: silence.
        if (!hasServerRound && totalShots == 0)
        {
            return PracticeFinalUpload.SkipNothingToReport;
        }

        // Nothing was shot on this side and no guest was counted either, and a
        // real round has started — the tracked server round was handed over
        // without being used.
        if (reason == PracticeCloseReason.RealRoundStarted && hasServerRound && totalShots == 0 && !hasGuest)
        {
            return PracticeFinalUpload.SkipHandoverUnused;
        }

        // Everything else with a server round (or local shots) to report.
        return PracticeFinalUpload.Upload;
    }

    /// <summary>A short stable sentence for the log line.</summary>
    public static string Describe(PracticeCloseReason reason) => reason switch
    {
        PracticeCloseReason.RealRoundStarted => "real round started",
        PracticeCloseReason.GsProExited => "GSPro exited",
        PracticeCloseReason.ReturnedToMenu => "returned to GSPro's main menu",
        PracticeCloseReason.InactivityTimeout => "inactivity timeout",
        PracticeCloseReason.Shutdown => "shutdown",
        _ => reason.ToString(),
    };
}
