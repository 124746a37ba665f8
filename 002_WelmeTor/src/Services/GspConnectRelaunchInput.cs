namespace WelmeTor.Services;

/// <summary>
/// One observation and the standing state the relaunch decision needs, so the
/// behaviour is testable without a window or a process handle.
/// </summary>
public sealed record GspConnectRelaunchInput(
    bool KeepRunning,
    bool GsproRunning,
    bool GsproWindowPresent,
    bool ConnectRunning,
    DateTime? ConnectAbsentSinceUtc,
    DateTime? GsproWindowSinceUtc,
    DateTime NowUtc,
    bool StoppedByWelmeTor,
    bool ResetInFlight,
    int ConsecutiveFailures,
    DateTime? LastAttemptUtc,
    DateTime? LastSuccessUtc,
    bool NoConnectorAfterReset,
    bool StoodDown = false);
