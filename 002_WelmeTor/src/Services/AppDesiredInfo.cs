/*
 * Record bundling a desired answer state with its source, changes, validity deadline and optional
 * identifiers.
 */
namespace WelmeTor.Services;

public sealed record AppDesiredInfo(
    AppAnswerState State,
    string Source,
    DateTime? SinceUtc,
    string ActionId,
    IReadOnlyList<AppAnswerChange> Changes,
    DateTime GoodUntilUtc,
    int? BookingId = null,
    bool Fresh = false,
    string? EntryId = null,
    string? ChoiceId = null);
