using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Services;

/// <summary>
/// Points in time derived from a stroke record:
///
///   strike = CreatedAtUtc - 300 ms
///   launch = CreatedAtUtc
///   rest   = CreatedAtUtc + TimeToRestSec*1000
/// </summary>
public static class ShotTiming
{
    /// <summary>The bay measurement lead: the stroke record is created this long
    /// after the strike.</summary>
    public static readonly TimeSpan BayImpactLead = TimeSpan.FromMilliseconds(300);

    /// <summary>Strike estimate: CreatedAtUtc − 300 ms.</summary>
    public static DateTimeOffset StrikeAt(StrokeModel stroke) => stroke.CreatedAtUtc - BayImpactLead;

    public static DateTimeOffset LaunchAt(StrokeModel stroke) => stroke.CreatedAtUtc;

    /// <summary>Ball at rest = CreatedAtUtc + the replay's TimeToRest.</summary>
    public static DateTimeOffset RestAt(StrokeModel stroke, Trajectory replay)
        => RestAt(stroke.CreatedAtUtc, replay.TimeToRest ?? 0f);

    public static DateTimeOffset RestAt(DateTimeOffset createdAt, float timeToRestSec)
        => createdAt
            + TimeSpan.FromMilliseconds(timeToRestSec * 1000.0);
}
