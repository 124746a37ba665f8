namespace WelmeTor.Services;

/// <summary>
/// A single door-handling, policy or waiver event.
/// </summary>
public sealed record BayEvent(
    string EventId,
    string Name,
    DateTime OccurredAtUtc,
    string? LockKind,
    string? Reason,
    string? Actor,
    int? Attempts,
    int? BookingId,
    Dictionary<string, object?>? Context);

/// <summary>Outcome of posting a batch of bay events.</summary>
public sealed record BayEventPostResult(
    bool Success,
    IReadOnlyList<string> Accepted,
    IReadOnlyList<(string EventId, string Reason)> Rejected,
    bool Paused);
