using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTor.Models;
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;

namespace WelmeTor.Services;

/// <summary>
/// Stateless trigger rules for X-Golf. Positions and terrain on a shot are ball
/// positions.
/// </summary>
public static class ZaltaRiaShotRules
{
    private const double MovementEpsilonMeters = 0.01;

    public static IReadOnlyList<string> Match(
        ZaltaRiaShot shot,
        ZaltaRiaRoundSnapshot round,
        AutoTriggerOptions options)
    {
        var rules = new List<string>();
        if (round.IsDrivingRange) return rules; // driving range never triggers
        if (!shot.CountsForScore) return rules;

        var cup = CupFor(round, shot.HoleNumber);

        if (options.ChipIn.Enabled && IsChipIn(shot, options.ChipIn.ThresholdMeters ?? 0))
            rules.Add("ChipIn");
        if (options.LongPutt.Enabled && IsLongPutt(shot, options.LongPutt.ThresholdMeters ?? 9))
            rules.Add("LongPutt");
        if (options.WrongWay.Enabled && IsWrongWay(shot, cup, options.WrongWay.ThresholdMeters ?? 70))
            rules.Add("WrongWay");
        return rules;
    }

    private static bool IsChipIn(ZaltaRiaShot shot, double minMeters)
        => shot.HoleIn
        && !shot.IsPutt
        && shot.Club != ClubId.PT
        && shot.ShotNumber > 1
        && !StartedOnGreen(shot) // chips/pitches start OFF the green
        && Travel(shot) > minMeters;

    private static bool IsLongPutt(ZaltaRiaShot shot, double minMeters)
        => shot.HoleIn
        && shot.IsPutt
        && shot.StartedTerrain == BallLandingTerrain.Green
        && Travel(shot) > minMeters;

    private static bool IsWrongWay(ZaltaRiaShot shot, Vector3? cup, double minMeters)
    {
        if (cup is not { } cupPos) return false; // no baseline for this hole
        // Only measured strokes; concede and penalty count for score but are not played shots.
        if (!shot.IsMeasured || shot.IsConcede || shot.IsPenalty) return false;
        // Holed ball travelling toward the pin = not wrong
        if (shot.HoleIn) return false;
        // Opening stroke pushes/fades away from the pin by design
        if (shot.ShotNumber <= 1) return false;
        // Need an actual movement start → landing for a navigational comparison
        if (Travel(shot) < MovementEpsilonMeters) return false;
        var startDistance = Horizontal(shot.Start, cupPos);
        if (startDistance < minMeters) return false;
        return Horizontal(shot.End, cupPos) > startDistance;
    }

    /// <summary>
    /// Whether the stroke set off from a putting surface.
    /// </summary>
    private static bool StartedOnGreen(ZaltaRiaShot shot)
        => shot.StartedTerrain is BallLandingTerrain.Green
            or BallLandingTerrain.Fringe
            or BallLandingTerrain.PracticeGreen;

    public static double Travel(ZaltaRiaShot shot) => Horizontal(shot.Start, shot.End);

    /// <summary>
    /// The hole's cup, or null if the snapshot carries none — a zero vector means "not
    /// carried", never a real position at the range origin.
    /// </summary>
    public static Vector3? CupFor(ZaltaRiaRoundSnapshot round, int holeNumber)
    {
        foreach (var hole in round.Holes)
        {
            if (hole.Number != holeNumber) continue;
            return hole.Cup.X != 0f || hole.Cup.Y != 0f || hole.Cup.Z != 0f ? hole.Cup : null;
        }

        return null;
    }

    /// <summary>
    /// Horizontal (x,z) distance.
    /// </summary>
    public static double Horizontal(Vector3 a, Vector3 b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
