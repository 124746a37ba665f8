/*
 * A value record for one change of AppAnswerState: its UTC time, the new state, its source, and
 * optional ids that default to null.
 */
namespace WelmeTor.Services
{
    public sealed record AppAnswerChange(
        DateTime AtUtc,
        AppAnswerState State,
        string Source,
        int? BookingId = null,
        bool Fresh = false,
        string? ActionId = null,
        string? EntryId = null,
        string? ChoiceId = null);
}
