namespace WelmeTor.Services;

/// Written just before the silent installer starts, so the next process can tell whether the
/// install took (<see cref="AutoUpdateScheduler.ResumeAfterRestart"/>).
public sealed record UpdateInstallMarker(string TargetVersion, string FromVersion, DateTime StartedUtc,
    string? RequestId, bool BayWasBusy);
