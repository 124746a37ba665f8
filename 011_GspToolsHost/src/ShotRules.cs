using GspTools.Core.Models.Round;

namespace GspTools.Host;

/// <summary>
/// Built-in outcome rules for <see cref="ShotRuleEngine"/>: chip-ins, long putts,
/// wrong-way strokes and approaches that finish inside the gimme radius.
/// </summary>
public static class ShotRules
{
    private const int PutterClubIndex = 26;

    private const int PuttingSurface = 5;

    /// <summary>
    /// A shot ending within this horizontal distance of the pin counts as at the cup.
    /// </summary>
    private const double CupToleranceMeters = 0.1;

    /// <summary>
    /// Without position data, a holed shot's <c>DistanceToPin</c> must be within this much.
    /// </summary>
    private const double HolingCoherenceToleranceMeters = 1.0;

    /// <summary>
    /// A shot whose start and end are closer than this never moved.
    /// </summary>
    private const double MovementEpsilonMeters = 0.01;

    /// <summary>
    /// <c>GimmiesIndex</c> → gimme radius in feet.
    /// </summary>
    private static readonly double[] GimmeRadiusFeet =
        [2.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 16.0, 18.0, 20.0];

    private const double FeetToMeters = 0.3048;

    /// <summary>
    /// The gimme radius in meters from the player's active <see cref="RoundSettingsInfo"/>,
    /// or <see langword="null"/> when there are no settings or the index is out of range —
    /// callers treat that as "rule doesn't fire."
    /// </summary>
    private static double? GimmeRadiusMeters(RoundSettingsInfo? settings)
    {
        if (settings?.GimmiesIndex is not int index
            || index < 0
            || index >= GimmeRadiusFeet.Length)
        {
            return null;
        }
        return GimmeRadiusFeet[index] * FeetToMeters;
    }

    /// <summary>
    /// Whether the shot finished at the cup: by horizontal distance from the pin when the
    /// pin and the shot's end position are known, otherwise by the shot's recorded
    /// distance to the pin after the stroke.
    /// </summary>
    private static bool FinishedAtCup(NormalizedShot shot, RoundSnapshot? round)
    {
        Position3D? pin = PinFor(shot, round);
        if (pin is not null
            && shot.EndPos is { } endPosition)
        {
            return HorizontalDistanceSquared(endPosition, pin) <= CupToleranceMeters * CupToleranceMeters;
        }

        // No snapshot context or no end position — fall back to the distance check.
        return shot.DistanceToPin <= HolingCoherenceToleranceMeters;
    }

    /// <summary>
    /// The pin position for <paramref name="shot"/>'s own hole, from the given
    /// <see cref="RoundSnapshot"/>. Null when there is no snapshot, or the snapshot has
    /// no entry for this shot's hole number.
    /// </summary>
    private static Position3D? PinFor(NormalizedShot shot, RoundSnapshot? round)
    {
        if (round is null)
        {
            return null;
        }
        foreach (HoleSnapshot hole in round.Holes)
        {
            if (hole.Number == shot.Hole)
            {
                return hole.PinPos;
            }
        }
        return null;
    }

    private static double HorizontalDistanceSquared(Position3D a, Position3D b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static double DistanceSquared(Position3D a, Position3D b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        double dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Whether 'shot' is a stroke of its own rather than a repeat of the row before it
    /// on the hole.
    /// </summary>
    private static bool IsGenuineHolingStroke(NormalizedShot shot, IReadOnlyList<NormalizedShot> holeShots)
    {
        if (shot.ShotCounter is null)
        {
            // Without a ShotCounter, a second row at the same GlobalShot marks a repeat.
            int seenCount = 0;
            foreach (NormalizedShot candidate in holeShots)
            {
                if (candidate.GlobalShot == shot.GlobalShot && ++seenCount > 1)
                {
                    return false;
                }
            }
            return true;
        }

        NormalizedShot? precedingRow = null;
        foreach (NormalizedShot other in holeShots)
        {
            if (other.ShotId == shot.ShotId)
            {
                break;
            }

            precedingRow = other;
        }
        // No launch between the preceding row and this one means the same stroke.
        return precedingRow is null || !ShotLaunch.NoneBetween(precedingRow, shot);
    }

    /// <summary>
    /// A clean chip-in: a holed, non-putt stroke after the tee shot that travelled more
    /// than <paramref name="minMeters"/> and finished at the cup.
    /// </summary>
    public static ShotRule ChipIn(double minMeters = 0) => new()
    {
        LastShotOnly = true,
        Name = "ChipIn",
        Trigger = RoundEventType.HoleUpdate,
        EmitAs = "ChipIn",
        IncludeMulligans = false,
        IncludeGimmes = false,
        RoundCondition = (s, holeShots, round) =>
            s.IsHoled
            && s.HoleShot > 1
            && s.StartingSurface != PuttingSurface
            && !s.IsPutt
            && s.ClubIndex != PutterClubIndex
            && s.TotalDistance > minMeters
            && IsGenuineHolingStroke(s, holeShots)
            && FinishedAtCup(s, round),
    };

    /// <summary>
    /// A holed putt from the putting surface longer than <paramref name="minMeters"/>,
    /// unless computer putting is on.
    /// </summary>
    public static ShotRule LongPutt(double minMeters = 9) => new()
    {
        LastShotOnly = true,
        Name = "LongPutt",
        Trigger = RoundEventType.HoleUpdate,
        EmitAs = "LongPutt",
        IncludeMulligans = false,
        IncludeGimmes = false,
        RoundCondition = (s, holeShots, round) =>
            s.IsPutt
            && s.IsHoled
            && s.StartingSurface == PuttingSurface
            && s.TotalDistance > minMeters
            // Null settings (no snapshot context) keeps firing.
            && round?.Settings?.IsComputerPutting != true
            && IsGenuineHolingStroke(s, holeShots)
            && FinishedAtCup(s, round),
    };

    /// <summary>
    /// A stroke after the tee shot, played from at least <paramref name="minMeters"/>
    /// from the pin, that finished farther from the pin than where it started.
    /// </summary>
    public static ShotRule WrongWay(double minMeters = 70) => new()
    {
        LastShotOnly = true,
        Name = "WrongWay",
        Trigger = RoundEventType.HoleUpdate,
        EmitAs = "WrongWay",
        IncludeMulligans = false,
        IncludeGimmes = false,
        RoundCondition = (shot, holeShots, round) =>
        {
            if (shot.ShotResult != 0)
            {
                return false;
            }
            if (shot.HoleShot <= 1)
            {
                return false;
            }

            // The preceding stroke's distance to the pin is where this one started.
            double? precedingDistance = null;
            for (int index = holeShots.Count - 1; index >= 0; index--)
            {
                NormalizedShot other = holeShots[index];
                if (other.HoleShot == shot.HoleShot - 1)
                {
                    precedingDistance = other.DistanceToPin;
                    break;
                }
            }
            if (precedingDistance is not { } precedingDistanceMeters
                || precedingDistanceMeters < minMeters)
            {
                return false;
            }

            // Horizontal (x/z) distance from the pin when positions and the pin are
            // known; otherwise falls back to DistanceToPin.
            Position3D? currentStart = shot.StartPos;
            Position3D? currentEnd = shot.EndPos;
            if (currentStart is not null && currentEnd is not null)
            {
                // No travel between the shot's recorded start and end — it never moved.
                if (DistanceSquared(currentStart, currentEnd) < MovementEpsilonMeters * MovementEpsilonMeters)
                {
                    return false;
                }
                Position3D? pin = PinFor(shot, round);
                if (pin is not null)
                {
                    return HorizontalDistanceSquared(currentEnd, pin)
                        > HorizontalDistanceSquared(currentStart, pin);
                }
            }

            return shot.DistanceToPin > precedingDistanceMeters;
        },
    };

    /// <summary>
    /// A non-putt stroke longer than <paramref name="minMeters"/> that finished within
    /// the player's gimme radius of the pin. Never fires without round settings.
    /// </summary>
    public static ShotRule GimmeApproach(double minMeters = 50) => new()
    {
        LastShotOnly = true,
        Name = "GimmeApproach",
        Trigger = RoundEventType.HoleUpdate,
        EmitAs = "GimmeApproach",
        IncludeGimmes = false,
        IncludeMulligans = false,
        RoundCondition = (shot, holeShots, round) =>
        {
            if (GimmeRadiusMeters(round?.Settings) is not { } radiusMeters)
            {
                return false;
            }
            return shot.ShotResult == 0
                && !shot.IsPutt
                && shot.ClubIndex != PutterClubIndex
                && shot.TotalDistance > minMeters
                && shot.DistanceToPin <= radiusMeters;
        },
    };
}
