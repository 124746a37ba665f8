namespace GspTools.Core.Models.Round;

/// <summary>
/// Immutable view of the active round at one instant, with display
/// names already translated from indices through the
/// <see cref="RoundLabels"/> tables.
/// </summary>
public sealed class RoundSnapshot
{
    // Round identity
    public int RoundId { get; init; }
    public string PlayerName { get; init; } = "";
    public string Course { get; init; } = "";
    public int GameTypeIndex { get; init; }
    public string Status { get; init; } = "";
    public string GameType { get; init; } = "";
    public string CourseName { get; init; } = "";
    public bool IsPractice { get; init; }
    public bool IsDrivingRange { get; init; }
    /// <remarks>False for the non-round game types (240 and above).</remarks>
    public bool IsStrokeScored => RoundKinds.IsStrokeScored(GameTypeIndex, Settings?.GameModeIndex);

    /// <summary>
    /// Hole the game is focused on (1-18).
    /// </summary>
    public int CurrentHole { get; init; }

    public int ActivePlayerIndex { get; init; }

    public IReadOnlyDictionary<int, int> Pars { get; init; } = new Dictionary<int, int>();

    public RoundSettingsInfo Settings { get; init; }
    public IReadOnlyList<PlayerSnapshot> Players { get; init; } = Array.Empty<PlayerSnapshot>();
    public IReadOnlyList<HoleSnapshot> Holes { get; init; } = Array.Empty<HoleSnapshot>();
    public IReadOnlySet<int> Completed { get; init; } = new HashSet<int>();
    public int FrontPar { get; init; }
    public int BackPar { get; init; }
    public int TotalPar { get; init; }
    public IReadOnlyList<int> Front9 { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> Back9 { get; init; } = Array.Empty<int>();

    public int? ShotCount { get; init; }

    // Tracking
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> Mulligans { get; init; } = new Dictionary<string, IReadOnlyDictionary<int, int>>();
    public IReadOnlyList<string> ShotIds { get; init; } = Array.Empty<string>();

    public int RangeLoadEpoch { get; init; }

    public int RoundExitEpoch { get; init; }

    public bool IsResumed { get; init; }

    /// <remarks>Most recent activity timestamp. Null when none is known.</remarks>
    public DateTime? LastActivity { get; init; }
}
