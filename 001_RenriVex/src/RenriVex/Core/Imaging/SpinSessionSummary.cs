using UiTools.Status;

namespace RenriVex.Core.Imaging;

/// <summary>One capture's photometric findings, reduced to the figures a session summary
/// quotes. <paramref name="Balls"/> zero is a capture the detector found nothing in. It still
/// counts towards the total but adds nothing to the median.</summary>
/// <param name="LevelDn">Median ball level over the capture, DN.</param>
/// <param name="Texture">Median texture over the capture.</param>
/// <param name="EdgeWidthPx">Median edge width, pixels. The horizontal width is used where it is
/// known, otherwise the overall one.</param>
/// <param name="Level">The level the per-frame verdict named.</param>
public sealed record SpinCaptureMetrics(
    int Balls,
    double? LevelDn,
    double? Texture,
    double? EdgeWidthPx,
    StatusLevel Level);

/// <summary>A session reduced to the SAME figures <see cref="SpinCaptureMetrics"/> reduces one
/// capture to: a median per figure plus the spread of the captures it rests on, so a session
/// does not read as one frame measured many ways.</summary>
/// <param name="Captures">Every capture in the list, measurable or not.</param>
/// <param name="Measured">How many of those had a ball the photometry found. The figures below
/// are over THESE, never the whole list.</param>
/// <param name="Flagged">How many captures the per-frame judgement flagged as a warning or a
/// failure.</param>
public sealed record SpinSessionStats(
    int Captures,
    int Measured,
    int Flagged,
    double? LevelDn,
    double? LevelMin,
    double? LevelMax,
    double? Texture,
    double? TextureMin,
    double? TextureMax,
    double? EdgeWidthPx,
    double? EdgeMin,
    double? EdgeMax);

/// <summary>
/// The one reduction from a capture's photometry report to the summary a list or a manifest
/// quotes. It decides nothing and draws nothing; it tells a person where the capture sits.
/// Whether that should be believed is <see cref="SpinFrameVerdict"/>'s job, and passing one
/// carries the verdict's level into the figures.
/// </summary>
public static class SpinSessionSummary
{
    /// <summary>One capture's figures from its photometry report. <paramref name="verdict"/>
    /// null leaves the level at <see cref="StatusLevel.Unknown"/>: a frame that was never judged
    /// cannot be shown as verified.</summary>
    public static SpinCaptureMetrics Of(SpinFrameReport report, SpinFrameVerdict? verdict = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        var level = verdict?.Verdict.Level ?? StatusLevel.Unknown;
        if (report.Balls.Count == 0) return new SpinCaptureMetrics(0, null, null, null, level);
        return new SpinCaptureMetrics(
            report.Balls.Count,
            Median(report.Balls.Select(b => (double?)b.LevelDn)),
            Median(report.Balls.Select(b => (double?)b.Texture)),
            Median(report.Balls.Select(b => b.EdgeWidthHorizontalPx ?? b.EdgeWidthPx)),
            level);
    }

    /// <summary>The session figures <see cref="SpinSessionStats"/> of a captures list, or null
    /// when the list is empty: a session of nothing has no median to quote.
    /// <paramref name="rows"/>: one <see cref="SpinCaptureMetrics"/> per capture, measurable or
    /// not. Only a capture <see cref="SpinCaptureMetrics.Balls"/> found a ball in contributes to
    /// the figures; the rest are counted but say nothing about the session's figures.</summary>
    public static SpinSessionStats? Summarise(IEnumerable<SpinCaptureMetrics> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var all = rows.ToList();
        if (all.Count == 0) return null;
        var measured = all.Where(r => r.Balls > 0).ToList();
        var flagged = all.Count(r => r.Level is StatusLevel.Warn or StatusLevel.Fail);
        var levels = measured.Select(r => r.LevelDn).ToList();
        var texture = measured.Select(r => r.Texture).ToList();
        var edges = measured.Select(r => r.EdgeWidthPx).ToList();
        return new SpinSessionStats(
            all.Count, measured.Count, flagged,
            Median(levels), Min(levels), Max(levels),
            Median(texture), Min(texture), Max(texture),
            Median(edges), Min(edges), Max(edges));
    }

    /// <summary>One session-summary line a person can compare against the overlay:
    /// <c>67 capture(s), median — level 127.0 DN · texture 0.337 · edge 3.1 px</c>, with the
    /// spread beside each figure the readings disagree on ("level 127.0 DN (90.0–151.0)").
    /// When no capture could be measured the line says so rather than printing "0" as though it
    /// were a result.</summary>
    public static string Line(SpinSessionStats? stats)
    {
        if (stats is not { } s) return "No captures in this session to measure.";
        if (s.Measured == 0) return $"{s.Captures} capture(s), none with a ball the photometry could find - " +
            "nothing to summarise. A session of these is itself the finding.";
        var figures = new List<string>
        {
            Figure("level", s.LevelDn, s.LevelMin, s.LevelMax, "0.0", " DN"),
            Figure("texture", s.Texture, s.TextureMin, s.TextureMax, "0.000", ""),
            Figure("edge", s.EdgeWidthPx, s.EdgeMin, s.EdgeMax, "0.0", " px")
        };
        var body = string.Join(" · ", figures.Where(p => p.Length > 0));
        var prefix = s.Measured == s.Captures
            ? $"{s.Measured} capture(s)"
            : $"{s.Measured} of {s.Captures} capture(s) measurable";
        return $"{prefix}, median — {body}" + (s.Flagged > 0 ? $" · {s.Flagged} flagged" : "");
    }

    /// <summary>One session-summary figure AS THE PERSON READS IT: a median plus the spread, in
    /// the given format and unit. "level 140.0 DN (120.0–168.0)", or the bare "level 140.0 DN"
    /// when the readings agree to the format's last digit; empty when there is no median.</summary>
    private static string Figure(string label, double? median, double? min, double? max,
        string format, string unit)
    {
        if (median is not { } m) return "";
        var colon = label + " " + m.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + unit;
        if (min is { } lo && max is { } hi && hi - lo > Epsilon(format))
            colon += $" ({lo.ToString(format, System.Globalization.CultureInfo.InvariantCulture)}–" +
                     $"{hi.ToString(format, System.Globalization.CultureInfo.InvariantCulture)})";
        return colon;
    }

    /// <summary>Half a least-significant digit of the figure's own format: the spread of readings
    /// that all round to the same figure is rounding, not disagreement.</summary>
    private static double Epsilon(string format) => format == "0.000" ? 0.0005 : 0.05;

    /// <summary>The median of the finite values; for an even count, the mean of the two middle
    /// values. Null when there are none.</summary>
    private static double? Median(IEnumerable<double?> values)
    {
        var xs = values.Where(x => x is { } v && !double.IsNaN(v) && !double.IsInfinity(v))
                       .Select(x => x!.Value).OrderBy(x => x).ToList();
        if (xs.Count == 0) return null;
        return xs.Count % 2 == 1 ? xs[xs.Count / 2] : (xs[xs.Count / 2 - 1] + xs[xs.Count / 2]) / 2;
    }

    private static double? Min(IEnumerable<double?> values)
    {
        var xs = values.Where(x => x is not null).Select(x => x!.Value).ToList();
        return xs.Count == 0 ? (double?)null : xs.Min();
    }

    private static double? Max(IEnumerable<double?> values)
    {
        var xs = values.Where(x => x is not null).Select(x => x!.Value).ToList();
        return xs.Count == 0 ? (double?)null : xs.Max();
    }
}
