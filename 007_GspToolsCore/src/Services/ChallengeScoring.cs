using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

/// <summary>
/// Per-shot scoring. Distances here are plain 3-D euclidean in GSPro coordinates.
/// </summary>
public static class ChallengeScoring
{
    // Under this many metres from the pin counts as holed.
    private const double ZeroDistanceMeters = 0.1;

    /// <summary>
    /// Skill score from 0 to 1000; 1000 = holed out. Null for putts.
    /// A shot that finishes closer than <see cref="ZeroDistanceMeters"/> has its
    /// distance zeroed first.
    /// </summary>
    public static double? SkillScore(double startDistance, double restDistance, bool isPutt)
    {
        if (isPutt || startDistance <= 0)
            return null;
        if (restDistance < ZeroDistanceMeters)
            restDistance = 0;

        var score = (startDistance - restDistance * 3) / startDistance * 1000;
        return score > 999 ? 1000 : Math.Max(0, score);
    }

    /// <summary>Euclidean distance in the shot's own length unit (GSPro metres on disk).</summary>
    public static double Distance3D(Position3D a, Position3D b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>A hole's pin position; null if the hole isn't in the snapshot.</summary>
    public static Position3D? PinFor(RoundSnapshot snapshot, int holeNumber)
    {
        foreach (var hole in snapshot.Holes)
            if (hole.Number == holeNumber)
                return hole.PinPos;
        return null;
    }

    /// <summary>
    /// Pin-relative stats for one shot; null if the shot has no start or end point.
    /// </summary>
    public static ShotMetrics? ForShot(NormalizedShot shot, Position3D pin)
    {
        var start = shot.StartPos;
        var end = shot.EndPos;
        if (start == null || end == null)
            return null;

        var startDistance = Distance3D(start, pin);
        var toPin = Distance3D(end, pin);

        return new ShotMetrics
        {
            ToPin = toPin,
            StartToPin = startDistance,
            SkillScore = SkillScore(startDistance, toPin, shot.IsPutt),
            StrokesGained = StrokesGainedBaseline.ForShot(
                startDistance, shot.StartingSurface, toPin, shot.EndingSurface),
            GreenHit = shot.EndingSurface == SurfaceType.Green,
        };
    }
}

/// <summary>One shot's pin-relative numbers. GSPro metres; convert at the display edge.</summary>
public sealed class ShotMetrics
{
    public required double ToPin { get; init; }
    public required double StartToPin { get; init; }

    /// <summary>0-1000 skill score; null for putts.</summary>
    public double? SkillScore { get; init; }

    /// <summary>Strokes gained for this shot; 0 is par, positive is good.</summary>
    public required double StrokesGained { get; init; }

    /// <summary>Whether this shot ended on a green.</summary>
    public required bool GreenHit { get; init; }
}
