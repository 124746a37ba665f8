namespace GspTools.Core.Models.Round;

/// <summary>
/// One executed shot, normalized from GSP's upload payload — a
/// player's shot, a mulligan retry, or a putt — flattened into
/// scalar units and display labels so consumers never deal with raw
/// codes.
/// </summary>
public sealed class NormalizedShot
{
    public string ShotId { get; init; } = "";
    public int RoundId { get; init; }

    public string Player { get; init; } = "";
    public string UserGuid { get; init; } = "";
    public int? PlayerIndex { get; init; }

    /// <summary>
    /// Non-null only when the player slot is unambiguous. The name alone
    /// is ambiguous when the same guest account appears more than once
    /// in a round.
    /// </summary>
    public int? UnambiguousPlayerIndex => PlayerNameShared ? null : PlayerIndex;

    /// <summary>
    /// True for guest players that GSP exposes as one active guest name
    /// across multiple player slots.
    /// </summary>
    public bool PlayerNameShared { get; init; }

    /// <summary>
    /// 1-based hole (1-18).
    /// </summary>
    public int Hole { get; init; }

    public int HoleShot { get; init; }
    public int GlobalShot { get; init; }

    /// <summary>
    /// GSP's counter of attempts on this hole. Null when no live
    /// counter value is available.
    /// </summary>
    public int? ShotCounter { get; init; }

    public int ShotResult { get; init; }
    public bool IsMulligan { get; init; }

    public int ClubIndex { get; init; }
    public double TotalDistance { get; init; }
    public double DistanceToPin { get; init; }
    public int StartingSurface { get; init; }
    public int EndingSurface { get; init; }
    public bool IsPutt { get; init; }
    public bool IsHoled { get; init; }
    public bool IsGimme { get; init; }
    public bool WaterHit { get; init; }
    public bool LeavesHit { get; init; }
    public bool HitFlag { get; init; }
    public Position3D? StartPos { get; init; }
    public Position3D? EndPos { get; init; }
    public IReadOnlyList<Position3D>? Trajectory { get; init; }

    // GSP's own derived metrics, converted to course units. Null where
    // GSP reported no valid value.
    public double? ToPin { get; init; }
    public double? SkillScore { get; init; }
    public double? StrokesGained { get; init; }

    // Shot-result data GSP reports alongside the shot.
    public double BallSpeed { get; init; }
    public double Carry { get; init; }
    public double? GameCarry { get; init; }
    public double LaunchAngle { get; init; }
    public double TotalSpin { get; init; }
    public double SpinAxis { get; init; }
    public double Azimuth { get; init; }
    public double LmBallSpeed { get; init; }
    public double LmCarry { get; init; }
    public double LmLaunchAngle { get; init; }
    public double LmTotalSpin { get; init; }
    public double LmBackSpin { get; init; }
    public double LmSideSpin { get; init; }
    public double LmSpinAxis { get; init; }
    public bool IsMouse { get; init; }
    public double TimeToTouchdown { get; init; }
    public double TimeToRest { get; init; }

    // Display labels.
    public string EndingSurfaceLabel { get; init; } = "";
    public string MaterialHit { get; init; } = "";
}
