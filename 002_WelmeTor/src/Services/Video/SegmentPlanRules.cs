using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services.Video;

/// <summary>
/// Pure decision logic for segment planning and last-N trimming. Stateless functions
/// over simple inputs so every rule is unit-testable in isolation —
/// <see cref="WindowIndices"/>, the <see cref="Plan"/> accounting
/// (content = Σ kept durations + Σ gap pads, target = min(buffer, captureDuration or available span)),
/// last-N trim maths and assembly-path choice, probed-duration bounds and the
/// readiness settle scheduling.
/// </summary>
public static class SegmentPlanRules
{
    /// <summary>Defaults: gaps/overlaps count above 2.5 s, drop segments &lt; 0.5 s.</summary>
    public const double GapThresholdSeconds = 2.5;
    public const double MinSegmentSeconds = 0.5;

    /// <summary>Tail shortfall above which a saved clip is treated as ending early.</summary>
    public const double TailShortfallWarnSeconds = 0.25;

    /// <summary>
    /// 0-based indices of the recording segments that cover
    /// <c>[windowStart, windowEnd)</c>, given the segment start times in ascending order.
    ///
    /// <para>The first entry is the last segment starting at or before
    /// <paramref name="windowStart"/> (index 0 when none does); every later segment that starts
    /// before <paramref name="windowEnd"/> follows it.</para>
    /// </summary>
    public static int[] WindowIndices(IReadOnlyList<DateTime> startsAscending, DateTime windowStart, DateTime windowEnd)
    {
        var first = 0;
        for (var i = 0; i < startsAscending.Count; i++)
        {
            if (startsAscending[i] <= windowStart) { first = i; } else { break; }
        }
        var result = new List<int>();
        for (var i = 0; i < startsAscending.Count; i++)
        {
            if (i >= first && startsAscending[i] < windowEnd) { result.Add(i); }
        }
        return result.ToArray();
    }

    /// <summary>Maximum on-disk segment files during a capture: the buffer length divided by the
    /// segment length, rounded up, plus <paramref name="extraSlots"/>.</summary>
    public static int MaxSegmentFiles(int bufferSeconds, int segmentSeconds, int extraSlots) =>
        (int)Math.Ceiling((double)bufferSeconds / segmentSeconds) + extraSlots;

    public readonly record struct ProbedSegment(DateTime StartUtc, double ProbedDuration, long Size)
    {
        /// <summary>Wall-clock start of the segment.</summary>
        public DateTime StartUtc { get; init; } = StartUtc;
        /// <summary>Probed duration in seconds; a negative value means the probe failed.</summary>
        public double ProbedDuration { get; init; } = ProbedDuration;
        public long Size { get; init; } = Size;
    }

    public enum DropKind { OpenTail, Short, Overlap }
    public sealed record Drop(int Index, DropKind Kind, double Value);

    public sealed record Gap(
        int FromKept,
        DateTime SegmentEndUtc,
        DateTime NextStartUtc,
        double DeltaSeconds,
        bool WillPad);

    public sealed record PlanInputs(
        int BufferDurationSeconds,
        int SegmentDurationSeconds,
        DateTime? CaptureStartUtc,
        TimeSpan? CaptureDuration,
        DateTime NowUtc,
        bool NeedsScale);

    public sealed record SegmentPlan(
        IReadOnlyList<int> Kept,
        IReadOnlyList<Drop> Drops,
        IReadOnlyList<Gap> Gaps,
        double[] GapPads,
        bool HasGaps,
        double ContentDuration,
        string DurSource,
        double TargetDuration,
        double? AvailableSpan,
        bool NeedsTrim,
        double TrimStartMax,
        double? TrimStartRaw,
        double TrimStart,
        string TrimAnchor,
        string Assembly,
        string? FailureReason)
    {
        public bool Failed => FailureReason is not null;
    }

    /// <summary>
    /// Builds the segment plan. A too-short last segment is dropped as an open tail, then every
    /// segment with a known probed duration below <see cref="MinSegmentSeconds"/> is dropped.
    /// A segment starting more than <see cref="GapThresholdSeconds"/> before the end of the
    /// previously kept segment is dropped as an overlap. Between kept segments, a gap larger than
    /// <see cref="GapThresholdSeconds"/> is padded by its full length.
    ///
    /// <para><c>content = Σ kept durations + Σ pads</c>; the target is the buffer duration, capped by
    /// the requested capture duration or, without one, by the span elapsed since capture start.</para>
    ///
    /// <para><b>Last-N</b>: <c>trimStartMax = max(0, content − target)</c> and
    /// <c>needsTrim = content &gt; target</c>. With a capture start <c>w</c>:
    /// <c>trimStart = clamp(w − firstKeptStart, 0, trimStartMax)</c>; without one:
    /// <c>trimStart = trimStartMax</c>.</para>
    ///
    /// <para><b>Assembly choice</b>: filter-complex when there are gaps to pad; else
    /// concat-with-re-encode when <see cref="PlanInputs.NeedsScale"/> or a trim is needed;
    /// else stream-copy.</para>
    /// </summary>
    public static SegmentPlan Plan(IReadOnlyList<ProbedSegment> segments, PlanInputs inputs)
    {
        var drops = new List<Drop>();
        if (segments.Count == 0) { return Failed("no_segments", drops, inputs); }

        // The last segment may still be open or truncated: a stub shorter than the minimum
        // is dropped before the rest of the plan.
        var kept = Enumerable.Range(0, segments.Count).ToList();
        {
            var lastIx = kept[^1];
            if (segments[lastIx].ProbedDuration < MinSegmentSeconds)
            {
                drops.Add(new Drop(lastIx, DropKind.OpenTail, segments[lastIx].ProbedDuration));
                kept.RemoveAt(kept.Count - 1);
                if (kept.Count == 0) { return Failed("truncated_segments", drops, inputs); }
            }
        }

        // Short segments are dropped; failed (negative) probes are kept.
        for (var k = kept.Count - 1; k >= 0; k--)
        {
            var d = segments[kept[k]].ProbedDuration;
            if (!(d < 0) && !(d >= MinSegmentSeconds))
            {
                drops.Add(new Drop(kept[k], DropKind.Short, d));
                kept.RemoveAt(k);
            }
        }
        if (kept.Count == 0) { return Failed("truncated_segments", drops, inputs); }

        if (kept.Count > 1)
        {
            var filtered = new List<int> { kept[0] };
            for (var k = 1; k < kept.Count; k++)
            {
                var prev = segments[filtered[^1]];
                var prevDur = prev.ProbedDuration > 0 ? prev.ProbedDuration : inputs.SegmentDurationSeconds;
                var delta = (prev.StartUtc.AddSeconds(prevDur) - segments[kept[k]].StartUtc).TotalSeconds;
                if (delta > GapThresholdSeconds)
                { drops.Add(new Drop(kept[k], DropKind.Overlap, delta)); }
                else
                { filtered.Add(kept[k]); }
            }
            kept = filtered;
        }

        var capL = new double[kept.Count];
        var gaps = new List<Gap>();
        var hasGaps = false;
        for (var t = 0; t < kept.Count - 1; t++)
        {
            var cur = segments[kept[t]];
            var curDur = cur.ProbedDuration > 0 ? cur.ProbedDuration : inputs.SegmentDurationSeconds;
            var curEnd = cur.StartUtc.AddSeconds(curDur);
            var nextStart = segments[kept[t + 1]].StartUtc;
            var gapDelta = (nextStart - curEnd).TotalSeconds;
            var willPad = gapDelta > GapThresholdSeconds;
            gaps.Add(new Gap(t, curEnd, nextStart, gapDelta, willPad));
            if (willPad)
            {
                capL[t] = gapDelta;
                hasGaps = true;
            }
        }

        var contentDuration = kept.Sum(i => segments[i].ProbedDuration > 0
            ? segments[i].ProbedDuration : inputs.SegmentDurationSeconds)
            + capL.Sum();
        double target = inputs.BufferDurationSeconds;
        double? availableSpan = inputs.CaptureStartUtc is { } captureStart
            ? (inputs.NowUtc - captureStart).TotalSeconds
            : null;
        string durSource;
        if (inputs.CaptureDuration is { } requested)
        {
            target = Math.Min(target, requested.TotalSeconds);
            durSource = "captureDuration";
        }
        else if (availableSpan is { } span)
        {
            target = Math.Min(target, span);
            durSource = "availableSpan";
        }
        else
        {
            durSource = "bufferDuration";
        }

        var needsTrim = contentDuration > target;
        var trimStartMax = Math.Max(0, contentDuration - target);
        double? trimStartRaw = null;
        double trimStart;
        string trimAnchor;
        if (needsTrim && inputs.CaptureStartUtc is { } w)
        {
            trimStartRaw = (w - segments[kept[0]].StartUtc).TotalSeconds;
            trimStart = Math.Max(0, Math.Min(trimStartRaw.Value, trimStartMax));
            trimAnchor = "captureStartUtc";
        }
        else if (needsTrim)
        {
            trimStart = trimStartMax;
            trimAnchor = "last-N";
        }
        else
        {
            trimStart = 0;
            trimAnchor = "no-trim";
        }

        string assembly;
        if (hasGaps) { assembly = "filter-complex"; }
        else if (inputs.NeedsScale) { assembly = "concat-reencode"; }
        else if (needsTrim) { assembly = "concat-reencode"; }
        else { assembly = "stream-copy"; }

        return new SegmentPlan(kept, drops, gaps, capL, hasGaps, contentDuration, durSource,
            target, availableSpan, needsTrim, trimStartMax, trimStartRaw, trimStart, trimAnchor, assembly, null);
    }

    private static SegmentPlan Failed(string reason, List<Drop> drops, PlanInputs inputs) => new(
        Array.Empty<int>(), drops, Array.Empty<Gap>(), Array.Empty<double>(), false,
        0, "none", inputs.BufferDurationSeconds, null, false, 0, null, 0, "none", "none", reason);

    /// <summary>The end of the recording window for readiness purposes —
    /// <c>captureStartUtc + captureDuration</c>. When either is unknown this falls back to
    /// <c>now</c>.</summary>
    public static DateTime WindowEndUtc(DateTime? captureStartUtc, TimeSpan? captureDuration, DateTime nowUtc)
    {
        if (captureStartUtc is null || captureDuration is null) { return nowUtc; }
        return captureStartUtc.Value + captureDuration.Value;
    }

    /// <summary>Remaining wait before the settle check may fire:
    /// zero once <c>now ≥ windowEnd + settle</c>.</summary>
    public static TimeSpan SettleWait(DateTime windowEndUtc, TimeSpan settle, DateTime nowUtc)
    {
        var remaining = windowEndUtc - nowUtc + settle;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>The provisional watermark before any segment stabilizes:
    /// <c>captureStartUtc − segmentDuration</c>. Unknown capture start → MinValue.</summary>
    public static DateTime ProvisionalWatermark(DateTime? captureStartUtc, int segmentDurationSeconds) =>
        captureStartUtc is null ? DateTime.MinValue : captureStartUtc.Value.AddSeconds(-segmentDurationSeconds);

    /// <summary>Shortfall of the last segment with a non-negative probed duration against the
    /// window's end: <c>max(0, windowEnd − (StartUtc + ProbedDuration))</c>, or null when no
    /// segment has one. Reported for evidence; it does not trim anything.</summary>
    public static double? TailShortfallSeconds(IReadOnlyList<ProbedSegment> probed, DateTime windowEndUtc)
    {
        for (var i = probed.Count - 1; i >= 0; i--)
        {
            if (probed[i].ProbedDuration < 0) { continue; } // unknown/failed probes are not readiness evidence.
            var lastEnd = probed[i].StartUtc.AddSeconds(probed[i].ProbedDuration);
            return Math.Max(0, (windowEndUtc - lastEnd).TotalSeconds);
        }
        return null;
    }

    public static string? ParseOpenedPath(string stderrLine)
    {
        var start = stderrLine.IndexOf("Opening '", StringComparison.Ordinal);
        if (start < 0) { return null; }
        start += "Opening '".Length;
        var end = stderrLine.IndexOf("' for writing", start, StringComparison.Ordinal);
        return end > start ? stderrLine.Substring(start, end - start) : null;
    }

    /// <summary>Returns the observed open clock only when it lies at or after the filename stamp
    /// and less than 2 s past it; otherwise falls back to the filename stamp.</summary>
    public static DateTime SegmentStart(DateTime filenameStampUtc, DateTime? observedOpenUtc)
    {
        if (observedOpenUtc is null) { return filenameStampUtc; }
        var drift = (observedOpenUtc.Value - filenameStampUtc).TotalSeconds;
        return drift >= 0 && drift < 2 ? observedOpenUtc.Value : filenameStampUtc;
    }
}
