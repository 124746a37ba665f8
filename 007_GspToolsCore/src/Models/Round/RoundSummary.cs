namespace GspTools.Core.Models.Round;

/// <summary>
/// One row from the user's GSP round list. Not to be confused with
/// RoundSnapshot - this is round LIST data, not a live snapshot.
/// </summary>
public sealed class RoundSummary
{
    public int Id { get; init; }

    public int RoundStatus { get; init; }

    /// <summary>
    /// Round type: 0=Regular, 1=ScramblePlay, 2=MatchPlay, 3=AltShot,
    /// 4=BestBallPlay, 5=Stableford, 6=Shamble, 240=VideoWall,
    /// 252=LongDrive, 253=SkillsTest, 254=OnCoursePractice,
    /// 255=DrivingRange.
    /// </summary>
    public int RoundType { get; init; }

    public int NumberOfPlayers { get; init; }
    public int ActiveHole { get; init; }
    public DateTime? DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public string PlayerName { get; init; } = "";
    public string PlayerId { get; init; } = "";
    public string CourseName { get; init; } = "";
    public string CourseCode { get; init; } = "";
}
