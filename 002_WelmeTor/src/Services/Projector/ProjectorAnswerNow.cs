namespace WelmeTor.Services.Projector;

/// <summary>One machine's current answer.</summary>
public readonly record struct ProjectorAnswerNow(
    ProjectorAnswerPower Power,
    string Source,
    int? BookingId,
    string? ActionId,
    string? HoldReason,
    string? EntryId = null)
{
    public bool Asked => this.Source == "manual";

    public bool ChosenByAPerson => this.Source is "manual" or "staff_use" or "staff_lock";

    /// <summary>Stable key: the action id, else power, source and booking.</summary>
    public string Identity => this.ActionId is { Length: > 0 } actionId
        ? actionId
        : FormattableString.Invariant(
            $"{this.Power}|{this.Source}|{this.BookingId}");
}
