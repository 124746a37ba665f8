using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Value snapshot of the in-app shot-tagging selection (PRD US-002). A
/// null <see cref="Club"/> with a <see cref="Category"/> is an "Any · X"
/// category selection; both null is "Any player · Any" — the default
/// state (US-001), whose shots carry no guest and carry no context.
/// </summary>
public sealed record PracticeSelection(
    int? PlayerSlot,
    string? PlayerName,
    ClubDefinition? Club,
    ClubCategory? Category)
{
    /// <summary>Default state: nothing selected.</summary>
    public static readonly PracticeSelection Empty = new(null, null, null, null);
}
