namespace WelmeTor.Services;

/// <summary>One Windows Event Log record relevant to classifying the previous session's end: the log it came
/// from, its event ID, when it was created (UTC) and its message text.</summary>
public sealed record CrashEventRow(string Log, int EventId, DateTime TimeCreatedUtc, string Message);

/// <summary>A managed exception recovered from the previous session: where it was caught, its type and
/// message, and when it happened if known.</summary>
public sealed record ManagedCrashInfo(string Source, string ExceptionType, string ExceptionMessage, DateTime? CrashedAtUtc);

/// <summary>The structured result of classifying how the previous session ended. Every field except
/// <see cref="Kind"/> may be null when nothing corroborated it. <see cref="Source"/>,
/// <see cref="ExceptionType"/> and <see cref="ExceptionMessage"/> come from a recovered
/// <see cref="ManagedCrashInfo"/>; <see cref="FaultingModule"/> and <see cref="ExceptionCode"/> are null when
/// no native fault details were found.</summary>
public sealed record CrashClassification(
    string Kind,
    DateTime? EndedAtUtc,
    string? Source = null,
    string? ExceptionType = null,
    string? ExceptionMessage = null,
    string? FaultingModule = null,
    string? ExceptionCode = null,
    IReadOnlyList<int>? EventIds = null)
{
    public long? UptimeSeconds(DateTime startedAtUtc) =>
        EndedAtUtc is { } end ? Math.Max(0, (long)(end - startedAtUtc).TotalSeconds) : null;
}

/// <summary>What ended a session without a crash — the kind of ending, the action taken, the process that
/// initiated it (null when not known), the recorded shutdown reason, and the event IDs that showed it.</summary>
public sealed record SessionEndClassification(string Kind, string? Action, string? InitiatingProcess, string? ShutdownReason, IReadOnlyList<int>? EventIds);
