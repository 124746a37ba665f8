namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// One row as currentRound.dat holds it — the shot id plus the round it was written to. The
/// <c>RoundId</c> is what the <c>round_ids</c> field in the emitted event aggregates by.
/// </summary>
public sealed record WatchedRow(string ShotId, int RoundId);

/// <summary>
/// One unclaimed row under observation, across ticks. <c>FirstSeenUtc</c> is the UTC time of the
/// scan that first saw it unclaimed.
/// </summary>
public sealed class SuspectRow
{
    public required int RoundId { get; init; }
    public required DateTime FirstSeenUtc { get; init; }

    /// <summary>Emitted already — suppress a repeat while it stays suspect.</summary>
    public bool Reported { get; set; }
}

/// <summary>
/// Rows that have been unclaimed for long enough to count: either still in the file (Present) or
/// gone from it (Vanished).
/// </summary>
public sealed record UnclaimedReport(
    IReadOnlyList<WatchedRow> Present,
    IReadOnlyList<WatchedRow> Vanished,
    DateTime OldestFirstSeenUtc);

/// <summary>
/// The claimed-row check, as a pure function so the watcher's one real decision — unclaimed
/// versus claimed — is unit-testable off a faked pipe, the same shape as
/// <see cref="ShotTailRules"/>.
/// </summary>
public static class ShotRowWatchRules
{
    /// <summary>
    /// Beyond this the suspect dictionary is capped by evicting the OLDEST first, so a session
    /// where claiming has been broken cannot grow it without bound.
    /// </summary>
    public const int MaxSuspects = 5_000;

    /// <summary>
    /// Classifies one scan. Returns null when nothing is new enough and confirmed to report.
    /// <paramref name="suspects"/> is mutated in place — that is the whole point of holding it.
    /// </summary>
    public static UnclaimedReport? Evaluate(
        IReadOnlyList<WatchedRow> rows,
        Func<string, bool> isClaimed,
        Dictionary<string, SuspectRow> suspects,
        DateTime nowUtc,
        TimeSpan confirmAfter)
    {
        var present = new List<WatchedRow>();
        var vanished = new List<WatchedRow>();
        var oldestVanished = nowUtc;

        // Keyed by id for this pass. If a parse ever returned two rows for one id, the first
        // read wins.
        var rowsById = new Dictionary<string, WatchedRow>(StringComparer.Ordinal);
        foreach (var r in rows)
            if (!string.IsNullOrEmpty(r.ShotId)) rowsById.TryAdd(r.ShotId, r);

        // Reconcile what we already suspect over a snapshot, so suspects can be removed as we go.
        foreach (var (shotId, suspect) in suspects.ToList())
        {
            if (isClaimed(shotId)) { suspects.Remove(shotId); continue; }

            if (!rowsById.ContainsKey(shotId))
            {
                if (!suspect.Reported)
                {
                    vanished.Add(new WatchedRow(shotId, suspect.RoundId));
                    oldestVanished = Min(oldestVanished, suspect.FirstSeenUtc);
                }
                suspects.Remove(shotId);
                continue;
            }

            if (!suspect.Reported && nowUtc - suspect.FirstSeenUtc >= confirmAfter)
            {
                present.Add(new WatchedRow(shotId, suspect.RoundId));
                suspect.Reported = true;   // one event until the row is claimed or goes away
            }
        }

        foreach (var (shotId, row) in rowsById)
        {
            if (suspects.ContainsKey(shotId) || isClaimed(shotId)) continue;
            suspects[shotId] = new SuspectRow { RoundId = row.RoundId, FirstSeenUtc = nowUtc };
        }

        if (suspects.Count > MaxSuspects)
            foreach (var shotId in suspects.OrderBy(s => s.Value.FirstSeenUtc)
                .Take(suspects.Count - MaxSuspects).Select(s => s.Key).ToList())
                suspects.Remove(shotId);

        if (present.Count == 0 && vanished.Count == 0) return null;

        var oldest = oldestVanished;
        foreach (var r in present)
            if (suspects.TryGetValue(r.ShotId, out var s)) oldest = Min(oldest, s.FirstSeenUtc);
        return new UnclaimedReport(present, vanished, oldest);
    }

    private static DateTime Min(DateTime a, DateTime b) => a <= b ? a : b;
}
