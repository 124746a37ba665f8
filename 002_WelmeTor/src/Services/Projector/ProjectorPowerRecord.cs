namespace WelmeTor.Services.Projector;

/// <summary>One recorded change of the projector power answer.</summary>
public sealed record ProjectorAnswerChange(
    DateTime AtUtc,
    ProjectorAnswerPower Power,
    string Source,
    int? BookingId,
    string? HoldReason,
    string? ActionId = null,
    string? EntryId = null);

/// <summary>Projector power the machine wants.</summary>
public sealed record ProjectorDesiredInfo(
    ProjectorAnswerPower Power,
    string Source,
    DateTime? SinceUtc,
    int? BookingId,
    string? ActionId,
    string? HoldReason,
    IReadOnlyList<ProjectorAnswerChange> Changes,
    DateTime GoodUntilUtc,
    string? EntryId = null);
