using System.Linq;
using GspTools.Core.Models.Round;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Builds the <c>trajectory_simplified_json</c> upload document. One provider value per
/// document: <c>gspro</c> when shipping raw, <c>x-golf</c> when shipping simplified.
/// </summary>
internal static class ShotTrajectory
{
    /// <summary>GSPro raw points shipped as-is.</summary>
    public const string GsproSource = "gspro";

    public static object? DocumentForGspro(NormalizedShot shot)
    {
        var traj = shot.Trajectory;
        if (traj is null || traj.Count < 2) return null;
        return Document(GsproSource, traj.Select(p => (p.X, p.Y, p.Z)));
    }

    public static object? DocumentForZaltaRia(
        IReadOnlyList<(double X, double Y, double Z)> simplified)
    {
        if (simplified.Count < 2) return null;
        return Document("x-golf", simplified);
    }

    internal static object Document(string source, IEnumerable<(double X, double Y, double Z)> points)
        => new { source, points = points.Select(p => new[] { Round3(p.X), Round3(p.Y), Round3(p.Z) }).ToArray() };

    private static double Round3(double v)
    {
        var r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
        return r == 0d ? 0d : r;
    }
}
