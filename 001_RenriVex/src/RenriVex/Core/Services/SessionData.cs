using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Serialization;

namespace RenriVex.Core.Services;

/// <summary>
/// One session loaded from its folder: the session and its state, the players, strokes,
/// scorecards, holes and teams, the replay ids, the dynamics, and the lookups the queries need.
/// </summary>
public sealed class SessionData
{
    /// <summary>The session id.</summary>
    public required string SessionId { get; init; }

    /// <summary>The session folder.</summary>
    public required string Path { get; init; }

    /// <summary>The game session.</summary>
    public GameSessionModel Session { get; init; } = null!;

    /// <summary>The game session state, when loaded.</summary>
    public GameSessionStateModel? State { get; init; }

    /// <summary>The players file content.</summary>
    public PlayersFileContent Players { get; init; } = new();

    /// <summary>The stroke records, in the written order.</summary>
    public IReadOnlyList<StrokeEntry> Strokes { get; init; } = [];

    /// <summary>The scorecards by player id.</summary>
    public IReadOnlyDictionary<string, ScorecardModel> Scorecards { get; init; } =
        new Dictionary<string, ScorecardModel>();

    /// <summary>The holes.</summary>
    public IReadOnlyList<HoleModel> Holes { get; init; } = [];

    /// <summary>The teams.</summary>
    public IReadOnlyList<TeamModel> Teams { get; init; } = [];

    /// <summary>The stroke ids that have a replay file.</summary>
    public IReadOnlySet<string> ReplayIds { get; init; } = new HashSet<string>();

    /// <summary>The dynamics configuration, when present.</summary>
    public DynamicsConfig? Dynamics { get; init; }

    /// <summary>The stroke with the id, as on disk.</summary>
    public StrokeModel? Stroke(string id)
    {
        StrokeEntry? entry = Strokes.FirstOrDefault(e => e.Stroke.Id == id);
        return entry?.Stroke;
    }

    /// <summary>The session's replay file for a stroke id, whether or not it is there.</summary>
    public string ReplayPath(string strokeId)
    {
        return System.IO.Path.Combine(Path, "replay", strokeId + ".xga");
    }
}
