using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Services;

/// <summary>One per-player, per-hole result; <see cref="ToPar"/> is null until a par is recorded.</summary>
public sealed record HoleResult(int HoleNumber, int? Par, int Strokes, bool HoledOut,
    IReadOnlyList<StrokeModel> Counted)
{
    /// <summary>Strokes relative to par; null when the hole has no par.</summary>
    public int? ToPar => Par is {} par ? Strokes - par : null;
}

/// <summary>
/// The scorecard arithmetic: a hole is keyed by number, strokes counted are the non-mulligan,
/// non-removed, non-filler ones, strictly ordered by shot then timestamp. Read-only over
/// <see cref="SessionData"/>.
/// </summary>
public static class ScoringService
{
    /// <summary>True for a stroke that counts on the scorecard.</summary>
    public static bool Counts(StrokeModel s)
    {
        return !s.IsMulligan && !s.IsRemoved && !s.IsFiller;
    }

    /// <summary>The scorecard by player id, in hole order, over the session data.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<HoleResult>> Scorecard(SessionData data)
    {
        Dictionary<int, int> pars = data.Holes.ToDictionary(h => h.Number, h => h.Par);
        Dictionary<string, IReadOnlyList<HoleResult>> table = new(StringComparer.Ordinal);
        foreach (IGrouping<string, StrokeModel> group in
            data.Strokes.Select(e => e.Stroke).GroupBy(s => s.PlayerId))
        {
            List<HoleResult> per = group.GroupBy(s => s.HoleNumber).OrderBy(g => g.Key)
                .Select(g =>
                {
                    List<StrokeModel> ordered = g.Where(Counts).OrderBy(s => s.ShotNumber)
                        .ThenBy(s => s.CreatedAt).ToList();
                    return new HoleResult(g.Key,
                        pars.TryGetValue(g.Key, out int par) ? par : null,
                        ordered.Count,
                        ordered.Any(s => s.HoleOut || s.HoleIn),
                        ordered);
                }).ToList();
            table[group.Key] = per;
        }
        return table;
    }

    /// <summary>Sum of a player's counted strokes.</summary>
    public static int Total(IReadOnlyList<HoleResult> holes)
    {
        return holes.Sum(h => h.Strokes);
    }
}
