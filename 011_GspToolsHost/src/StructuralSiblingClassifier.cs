/*
 * Decides which GSPro shot rows are duplicates or computer no-op putts, and trims shot lists to
 * one row per player attempt. Classify judges one row against the rows before it, so callers must
 * pass the earlier rows in the player's file order. FilterReal and FilterForwardable work over a
 * whole list in one pass, keeping the first row for each (Player, Hole, HoleShot) key in input
 * order. The filters do not call Classify, so they never drop a no-op putt on that ground alone.
 */
using GspTools.Core.Models.Round;

namespace GspTools.Host;

/// <summary>
/// Flags GSPro shot rows as a non-<see cref="SiblingKind.Real">Real</see>
/// <see cref="SiblingKind.Sibling">Sibling</see>, for history surfaces (shot detail,
/// course detail, bag card, journal reads).
///
/// Two signals: a computer-played no-op putt, and a row that shares <c>Hole</c> +
/// <c>HoleShot</c> with an earlier, non-mulligan row of the same player under a different
/// <c>ShotID</c>. On a real course a player plays a hole once, so two distinct member rows on one
/// <c>(Hole, HoleShot)</c> means one of them is a synthetic duplicate of the other. Rows that
/// resend the SAME <c>ShotID</c> still count as ONE attempt and stay <c>Real</c>.
///
/// These flags exist so supplementary insights (critic, repeated-miss) and normal score / handicap
/// reads can exclude rows that didn't really happen, while the literal artifact readers stay strict.
/// </summary>
public static class StructuralSiblingClassifier
{
    /// <summary>
    /// Classifies a row, considering it together with the rows already seen EARLIER for the same
    /// player in that player's file ordering. The earlier rows ARE the evidence: only "I already
    /// have a row claiming this exact shot attempt" can tell a mirrored row from a genuine one.
    /// </summary>
    public static SiblingKind Classify(NormalizedShot row, IEnumerable<NormalizedShot> earlierRows)
    {
        // A row with no player index can't be matched to a player's earlier rows, so it is always
        // Real.
        if (row.PlayerIndex is not { } playerIndex)
            return SiblingKind.Real;
        // The no-op putt test needs no earlier rows, so it runs before the scan.
        if (IsComputerPlayedPutt(row))
            return SiblingKind.Sibling;
        // Only Good and OutOfBounds results use the global-shot check and the final check after
        // the loop.
        bool holedOutResult = row.ShotResult is ShotResultCode.Good or ShotResultCode.OutOfBounds;
        // Ends up as the last earlier row that reached the bottom of the loop body, or stays null
        // if none did.
        NormalizedShot? rowingEarlier = null;
        foreach (var earlier in earlierRows)
        {
            // Only a non-mulligan row of the same player and hole with a different ShotId counts.
            // A resend of the same ShotId is skipped here, so it stays Real.
            if (earlier.PlayerIndex != playerIndex || earlier.Hole != row.Hole ||
                earlier.ShotId == row.ShotId || earlier.IsMulligan)
                continue;
            // Any earlier claim of this member's exact (Hole, HoleShot) attempt position marks
            // the row as the mirror.
            if (earlier.HoleShot == row.HoleShot)
                return SiblingKind.Sibling;
            // For example, an earlier row with HoleShot 2 and the current row with HoleShot 3 both
            // at GlobalShot 7, and the row has no ShotCounter: the row is a Sibling.
            if (holedOutResult)
            {
                // A row without a shot counter can't prove two attempts: an equal global shot
                // makes it the pair's mirror.
                if (row.ShotCounter is null && earlier.GlobalShot == row.GlobalShot)
                    return SiblingKind.Sibling;
            }
            // This is reached only when the HoleShot differs and no return was taken.
            rowingEarlier = earlier;
        }
        // Applies only when the row has a ShotCounter, an earlier candidate exists, and
        // ShotLaunch.NoneBetween reports true for it and the row.
        if (holedOutResult && row.ShotCounter is { } c && rowingEarlier is not null &&
            ShotLaunch.NoneBetween(rowingEarlier, row))
            return SiblingKind.Sibling;
        return SiblingKind.Real;
    }

    /// <summary>
    /// Compared against ClubIndex in IsComputerPlayedPutt.
    /// </summary>
    private const int PutterClubIndex = 26;
    // Computer no-op auto-putts are recorded with start and end (nearly) equal; a real
    // tap-in traces a readable line.
    private const double MovementEpsilonMeters = 0.01;

    /// <summary>
    /// True only for a computer no-op putt: club 26 (Putter) with
    /// <c>IsPutt</c> false and no movement (start == end to within a
    /// centimetre).
    /// </summary>
    private static bool IsComputerPlayedPutt(NormalizedShot row)
    {
        if (row.ClubIndex != PutterClubIndex || row.IsPutt)
            return false;
        // If either position is missing, no movement can be shown, so the row is not treated as a
        // no-op putt.
        if (row.StartPos is not { } start || row.EndPos is not { } end)
            return false;
        double dx = start.X - end.X, dy = start.Y - end.Y, dz = start.Z - end.Z;
        // Squared distances avoid a square root. For example, dx = dy = 0.006 gives 0.000072,
        // which is under 0.0001 (about 8.5 mm of travel), so the row counts as no movement.
        return dx * dx + dy * dy + dz * dz <
            MovementEpsilonMeters * MovementEpsilonMeters;
    }

    /// <summary>
    /// Keeps the first row per (Player, Hole, HoleShot) and drops later ones. Unlike Classify, the
    /// key ignores ShotId, so a resend with the same ShotId is dropped too.
    /// </summary>
    public static IReadOnlyList<NormalizedShot> FilterReal(IEnumerable<NormalizedShot> shots)
    {
        // HashSet.Add returns false for a key already held, which is what drops a repeat.
        var held = new HashSet<(int Player, int Hole, int HoleShot)>();
        var result = new List<NormalizedShot>();
        foreach (var row in shots)
        {
            // Playerless rows and mulligans are outside the scored round stream. Keep them as-is:
            // mulligan HoleShot repeats are legitimate, and playerless rows can't safely dedup.
            if (row.PlayerIndex is not { } playerIndex || row.IsMulligan)
            {
                result.Add(row);
                continue;
            }
            // For example, with two rows (0, 3, 2) the first is added and the second is skipped,
            // so input order decides which row survives.
            if (held.Add((playerIndex, row.Hole, row.HoleShot)))
                result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Insight/coaching read set.
    ///
    /// Identity: <c>PlayerNameShared</c> rows, playerless rows and mulligans stay kept; for the
    /// same (Player, Hole, HoleShot) the first row is kept.
    /// </summary>
    public static IReadOnlyList<NormalizedShot> FilterForwardable(IEnumerable<NormalizedShot> shots)
    {
        // Same dedup key as FilterReal. The only difference is the extra PlayerNameShared
        // pass-through below.
        var held = new HashSet<(int Player, int Hole, int HoleShot)>();
        var result = new List<NormalizedShot>();
        foreach (var row in shots)
        {
            // PlayerNameShared rows bypass the key entirely and do not claim a key, so a later
            // unshared row with the same key is still kept.
            if (row.PlayerNameShared || row.PlayerIndex is not { } playerIndex || row.IsMulligan)
            {
                result.Add(row);
                continue;
            }
            if (held.Add((playerIndex, row.Hole, row.HoleShot)))
                result.Add(row);
        }
        return result;
    }
}
