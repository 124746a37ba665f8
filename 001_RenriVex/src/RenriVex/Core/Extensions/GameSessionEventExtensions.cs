using Google.Protobuf;
using Zaltaria.Events;

namespace RenriVex.Core.Extensions;

/// <summary>
/// Extension methods over the wire-level <see cref="GameSession"/> envelope.
/// </summary>
public static class GameSessionEventExtensions
{
    /// <summary>
    /// Returns the field name of the populated message oneof case of the envelope,
    /// or <c>null</c> when no case is set.
    /// </summary>
    public static string? WhichEventData(this GameSession wrapper) => wrapper.MessageCase switch
    {
        GameSession.MessageOneofCase.GameResumed => nameof(wrapper.GameResumed),
        GameSession.MessageOneofCase.GameSessionCreated => nameof(wrapper.GameSessionCreated),
        GameSession.MessageOneofCase.GameSessionStarted => nameof(wrapper.GameSessionStarted),
        GameSession.MessageOneofCase.GameSessionEnded => nameof(wrapper.GameSessionEnded),
        GameSession.MessageOneofCase.RemoteGameSessionLinked => nameof(wrapper.RemoteGameSessionLinked),
        GameSession.MessageOneofCase.CourseSelected => nameof(wrapper.CourseSelected),
        GameSession.MessageOneofCase.PlayableHoleChanged => nameof(wrapper.PlayableHoleChanged),
        GameSession.MessageOneofCase.CourseInitialized => nameof(wrapper.CourseInitialized),
        GameSession.MessageOneofCase.PlayerListUpdated => nameof(wrapper.PlayerListUpdated),
        GameSession.MessageOneofCase.PlayerAdded => nameof(wrapper.PlayerAdded),
        GameSession.MessageOneofCase.PlayerUpdated => nameof(wrapper.PlayerUpdated),
        GameSession.MessageOneofCase.PlayerRemoved => nameof(wrapper.PlayerRemoved),
        GameSession.MessageOneofCase.PlayerAddedToTeam => nameof(wrapper.PlayerAddedToTeam),
        GameSession.MessageOneofCase.PlayerRemovedFromTeam => nameof(wrapper.PlayerRemovedFromTeam),
        GameSession.MessageOneofCase.TeamListUpdated => nameof(wrapper.TeamListUpdated),
        GameSession.MessageOneofCase.TeamAdded => nameof(wrapper.TeamAdded),
        GameSession.MessageOneofCase.TeamRemoved => nameof(wrapper.TeamRemoved),
        GameSession.MessageOneofCase.StrokeAdded => nameof(wrapper.StrokeAdded),
        GameSession.MessageOneofCase.StrokeRemoved => nameof(wrapper.StrokeRemoved),
        GameSession.MessageOneofCase.MulliganPerformed => nameof(wrapper.MulliganPerformed),
        GameSession.MessageOneofCase.HoleReset => nameof(wrapper.HoleReset),
        GameSession.MessageOneofCase.HoleScoreReset => nameof(wrapper.HoleScoreReset),
        GameSession.MessageOneofCase.HoleStarted => nameof(wrapper.HoleStarted),
        GameSession.MessageOneofCase.HoleEnded => nameof(wrapper.HoleEnded),
        GameSession.MessageOneofCase.PlayerTurnSet => nameof(wrapper.PlayerTurnSet),
        GameSession.MessageOneofCase.PlayerSkipped => nameof(wrapper.PlayerSkipped),
        GameSession.MessageOneofCase.GameTypeSelected => nameof(wrapper.GameTypeSelected),
        GameSession.MessageOneofCase.TournamentSelected => nameof(wrapper.TournamentSelected),
        GameSession.MessageOneofCase.MinigameSelected => nameof(wrapper.MinigameSelected),
        GameSession.MessageOneofCase.ChallengeSelected => nameof(wrapper.ChallengeSelected),
        GameSession.MessageOneofCase.LeagueSelected => nameof(wrapper.LeagueSelected),
        GameSession.MessageOneofCase.DynamicConfigChanged => nameof(wrapper.DynamicConfigChanged),
        GameSession.MessageOneofCase.GameConfigChanged => nameof(wrapper.GameConfigChanged),
        GameSession.MessageOneofCase.SystemConfigChanged => nameof(wrapper.SystemConfigChanged),
        GameSession.MessageOneofCase.None => null,
        _ => null,
    };
}
