namespace WelmeTor.Services;

/// <summary>
/// Decides whether ANOTHER window is covering the staff-controls window, and whether it has
/// covered it long enough to close.
///
/// So we do not guess which window — we MEASURE: sample points across the window and count what
/// lies over them. More than half the points covered means the window is covered.
///
/// Pure — the answer in, the decision out — so the states are tested without a window or a clock.
/// </summary>
public static class StaffCoverRules
{
    private const int Columns = 3;
    private const int Rows = 3;
    // Inset keeps every sample inside the window.
    private const double Inset = 0.12;

    public const string NoticeTitle = "Staff controls closed";
    public const string NoticeMessage = "Another window was covering it. Open it again from Staff… if you still need it.";

    /// <summary>Nine points across the window, in SCREEN coordinates.</summary>
    public static IReadOnlyList<(int X, int Y)> SamplePoints(int left, int top, int width, int height)
    {
        if (width <= 0 || height <= 0) return Array.Empty<(int, int)>();
        var points = new List<(int X, int Y)>(Columns * Rows);
        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Columns; col++)
            {
                double fx = Inset + ((1.0 - 2.0 * Inset) * col / (Columns - 1));
                double fy = Inset + ((1.0 - 2.0 * Inset) * row / (Rows - 1));
                points.Add((left + (int)Math.Round(width * fx), top + (int)Math.Round(height * fy)));
            }
        }
        return points;
    }

    /// <summary>
    /// Covered means more than half the points resolve to someone ELSE.
    /// </summary>
    public static bool IsCovered(int samples, int own) =>
        samples > 0 && (samples - own) * 2 > samples;

    /// <summary>
    /// Covered means more than half the points lie under a window above ours that is not
    /// click-through. A click-through window is not counted; an empty list covers nothing.
    /// </summary>
    public static bool LooksCovered(
        IReadOnlyList<(int X, int Y)> points,
        IReadOnlyList<StaffCoverWindow> above)
    {
        var solid = above.Where(w => !w.ClickThrough).ToList();
        int over = points.Count(p => solid.Any(w =>
            p.X >= w.Left && p.X < w.Right && p.Y >= w.Top && p.Y < w.Bottom));
        return points.Count > 0 && over * 2 > points.Count;
    }

    /// <summary>For the post-mortem log — which windows lay over how many of the points.</summary>
    public static string Describe(IReadOnlyList<(int X, int Y)> points, IReadOnlyList<StaffCoverWindow> above)
    {
        var parts = above
            .Select(w => new { W = w, Under = PointsUnder(points, w) })
            .Where(x => x.Under > 0)
            .Select(x => $"{x.W.Program} ({x.W.ClassName}) over {x.Under} of {points.Count} points" +
                (x.W.ClickThrough ? ", click-through" : ""))
            .ToList();
        return parts.Count > 0 ? string.Join("; ", parts) : "nothing above it in the z-order";
    }

    public static int PointsUnder(IReadOnlyList<(int X, int Y)> points, StaffCoverWindow window) =>
        points.Count(p => p.X >= window.Left && p.X < window.Right && p.Y >= window.Top && p.Y < window.Bottom);

    /// <summary>Covered for at least this long closes the window.</summary>
    public static readonly TimeSpan CloseAfter = TimeSpan.FromSeconds(2);

    /// <summary>How long after a recovery a clear check keeps the recovery time, so a lone clear
    /// check between covered ones does not restart the recovery.</summary>
    public static readonly TimeSpan RecoveryHolds = TimeSpan.FromSeconds(5);

    /// <summary>
    /// New state and the action to take. A clear check resets the covered clock, keeping the
    /// recovery time while it is within RecoveryHolds. A first covered check starts the clock and,
    /// outside RecoveryHolds, asks for a recovery; covered for CloseAfter closes.
    /// </summary>
    public static (StaffCoverState State, StaffCoverAction Action) Next(StaffCoverState state, bool covered, DateTime nowUtc)
    {
        if (!covered)
        {
            if (state.RecoveredAtUtc is { } recovered && nowUtc - recovered < RecoveryHolds)
                return (new StaffCoverState(null, recovered), StaffCoverAction.None);
            return (new StaffCoverState(null, null), StaffCoverAction.None);
        }
        if (state.CoveredSinceUtc is { } since)
            return (state, Closes(since, nowUtc) ? StaffCoverAction.Close : StaffCoverAction.None);
        if (state.RecoveredAtUtc is { } recoveredAt && nowUtc - recoveredAt < RecoveryHolds)
            return (new StaffCoverState(nowUtc, recoveredAt), StaffCoverAction.None);
        return (new StaffCoverState(nowUtc, nowUtc), StaffCoverAction.Recover);
    }

    /// <summary>True once the window has been covered for at least CloseAfter.</summary>
    public static bool Closes(DateTime? coveredSinceUtc, DateTime nowUtc) =>
        coveredSinceUtc is { } since && nowUtc - since >= CloseAfter;
}
