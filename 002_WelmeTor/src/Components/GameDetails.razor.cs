/*
 * Holds the game values and the layout choice a parent passes in; HasAny tells whether there is
 * anything to show.
 */
using Microsoft.AspNetCore.Components;

namespace WelmeTor.Components;

public partial class GameDetails
{
    [Parameter] public string? GameType { get; set; }
    [Parameter] public string? LeagueNight { get; set; }
    [Parameter] public string? Course { get; set; }
    [Parameter] public string? PlayerNames { get; set; }
    [Parameter] public string? Notes { get; set; }
    [Parameter] public GameDetailsFormat Format { get; set; }

    /// <summary>
    /// True when at least one of the five values is non-null and non-empty; a whitespace-only
    /// string still counts as set.
    /// </summary>
    public bool HasAny =>
        !string.IsNullOrEmpty(GameType) ||
        !string.IsNullOrEmpty(LeagueNight) ||
        !string.IsNullOrEmpty(Course) ||
        !string.IsNullOrEmpty(PlayerNames) ||
        !string.IsNullOrEmpty(Notes);
}
