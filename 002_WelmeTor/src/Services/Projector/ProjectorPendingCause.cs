namespace WelmeTor.Services.Projector;

/// <summary>
/// The cause of the last power command this node sent, held until the projector
/// reports the expected state or the window expires.
/// </summary>
public readonly record struct ProjectorPendingCause(
    string Reason,
    int? BookingId,
    string? CommandId,
    ProjectorPowerState Expected,
    bool IsRestart,
    DateTime ExpiresUtc,
    string? ActionId,
    PinPrincipal? Pin);
