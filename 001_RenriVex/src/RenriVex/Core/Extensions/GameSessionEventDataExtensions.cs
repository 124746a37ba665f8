using Zaltaria.Events;

namespace RenriVex.Core.Extensions;

/// <summary>
/// Extension methods over the <see cref="GameSessionEventData"/> payload.
/// </summary>
public static class GameSessionEventDataExtensions
{
    /// <summary>
    /// Returns the property name of the first populated event field, or <c>null</c>
    /// if no event field is set (e.g. empty payload).
    /// </summary>
    public static string? WhichType(this GameSessionEventData data) => data switch
    {
        { GameResumed: not null } => nameof(data.GameResumed),
        { GameSessionCreated: not null } => nameof(data.GameSessionCreated),
        { GameSessionStarted: not null } => nameof(data.GameSessionStarted),
        { GameSessionEnded: not null } => nameof(data.GameSessionEnded),
        { RemoteGameSessionLinked: not null } => nameof(data.RemoteGameSessionLinked),
        { CourseSelected: not null } => nameof(data.CourseSelected),
        { PlayableHoleChanged: not null } => nameof(data.PlayableHoleChanged),
        { CourseInitialized: not null } => nameof(data.CourseInitialized),
        { PlayerListUpdated: not null } => nameof(data.PlayerListUpdated),
        { PlayerAdded: not null } => nameof(data.PlayerAdded),
        { PlayerUpdated: not null } => nameof(data.PlayerUpdated),
        { PlayerRemoved: not null } => nameof(data.PlayerRemoved),
        { PlayerAddedToTeam: not null } => nameof(data.PlayerAddedToTeam),
        { PlayerRemovedFromTeam: not null } => nameof(data.PlayerRemovedFromTeam),
        { TeamListUpdated: not null } => nameof(data.TeamListUpdated),
        { TeamAdded: not null } => nameof(data.TeamAdded),
        { TeamRemoved: not null } => nameof(data.TeamRemoved),
        { StrokeAdded: not null } => nameof(data.StrokeAdded),
        { StrokeRemoved: not null } => nameof(data.StrokeRemoved),
        { MulliganPerformed: not null } => nameof(data.MulliganPerformed),
        { HoleReset: not null } => nameof(data.HoleReset),
        { HoleScoreReset: not null } => nameof(data.HoleScoreReset),
        { HoleStarted: not null } => nameof(data.HoleStarted),
        { HoleEnded: not null } => nameof(data.HoleEnded),
        { PlayerTurnSet: not null } => nameof(data.PlayerTurnSet),
        { PlayerSkipped: not null } => nameof(data.PlayerSkipped),
        { GameTypeSelected: not null } => nameof(data.GameTypeSelected),
        { TournamentSelected: not null } => nameof(data.TournamentSelected),
        { MinigameSelected: not null } => nameof(data.MinigameSelected),
        { ChallengeSelected: not null } => nameof(data.ChallengeSelected),
        { LeagueSelected: not null } => nameof(data.LeagueSelected),
        { DynamicConfigChanged: not null } => nameof(data.DynamicConfigChanged),
        { GameConfigChanged: not null } => nameof(data.GameConfigChanged),
        { SystemConfigChanged: not null } => nameof(data.SystemConfigChanged),
        _ => null,
    };
}
