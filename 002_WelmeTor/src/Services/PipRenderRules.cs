using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelmeTor.Services;

/// <summary>
/// Pure layout maths for the picture-in-picture render (ADR 0024). No process spawning,
/// no I/O, no UI — everything here is unit-tested. ADR 0024's video-duration-limit
/// limb is retired: reel segment count is the real constraint,
/// <see cref="MaxSegments"/>.
/// </summary>
public static class PipRenderRules
{
    /// <summary>
    /// Most chained segments a joined reel may have. Each extra segment adds
    /// another 0.6 s crossfade: 8 segments share 7 of them.
    /// </summary>
    public const int MaxSegments = 8;

    /// <summary>ADR 0024 — inset scale bounds (fraction of output width).</summary>
    public const double MinScale = 0.05;
    public const double MaxScale = 0.70;

    /// <summary>Crossfade each way between consecutive reel segments.</summary>
    public const double CrossfadeSeconds = 0.6;

    /// <summary>Fade in from black at reel start.</summary>
    public const double FadeInSeconds = 0.5;

    /// <summary>Fade out to black at reel end — a little longer than the opening fade.</summary>
    public const double FadeOutSeconds = 0.7;

    // Caption styling pixels are specified at the 1080 reference frame and
    // scaled to the actual output height, so a 4K export reads at the same
    // visual weight as a 1080 one.
    private const int CaptionFontPx1080 = 44;
    private const int CaptionTopPx1080 = 100;
    private const int CaptionBoxPadPx1080 = 14;
    private const int CaptionShadowPx1080 = 2;
    private const int InsetBorderPx1080 = 4;
    private const int ShadowMarginPx1080 = 48;
    private const int ShadowOffsetPx1080 = 16;
    private const int ShadowBlurSigma1080 = 18;
    /// <summary>Font file name copied next to the graph script.</summary>
    public const string FontFileName = "caption-font.ttf";

    /// <summary>Round a pixel dimension to even (libx264 requirement), clamped to [min, max].</summary>
    public static int MakeEven(int value, int min, int max)
    {
        value = Math.Clamp(value, min, max);
        if (value % 2 != 0) value = value > min ? value - 1 : value + 1;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// The 1080-reference pixel value <paramref name="px1080"/> scaled to a
    /// frame that is <paramref name="frameHeight"/> tall, rounded and floored
    /// at <paramref name="floor"/> (a 1-pixel shadow would vanish to nothing).
    /// </summary>
    public static int ScalePx(int px1080, int frameHeight, int floor = 1) =>
        Math.Max(floor, (int)Math.Round(px1080 * frameHeight / 1080.0));

    /// <summary>Fit the main video into the output frame, preserving aspect; if the source is already frame-sized this is identity, which is the standalone-source path.</summary>
    public static FrameFit FitMain(int srcW, int srcH, Frame frame)
    {
        if (srcW <= 0 || srcH <= 0 || (srcW == frame.Width && srcH == frame.Height))
            return new FrameFit(new Box(0, 0, frame.Width, frame.Height), 0, 0);

        // Scale so the source lands fully inside the frame (letterbox/pillarbox the rest), preserving aspect ratio.
        var scale = Math.Min((double)frame.Width / srcW, (double)frame.Height / srcH);
        int w = MakeEven((int)Math.Round(srcW * scale), 2, frame.Width);
        int h = MakeEven((int)Math.Round(srcH * scale), 2, frame.Height);
        var padX = (frame.Width - w) / 2;
        var padY = (frame.Height - h) / 2;
        return new FrameFit(new Box(0, 0, w, h), padX, padY);
    }

    /// <summary>Clamp a user-chosen layout to the allowed ranges. Stored fraction is the inset's CENTRE; scale is drag-to-resize.</summary>
    public static (double x, double y, double scale) ClampLayout(double xFraction, double yFraction, double scale)
    {
        xFraction = Math.Clamp(double.IsFinite(xFraction) ? xFraction : 0.5, 0.0, 1.0);
        yFraction = Math.Clamp(double.IsFinite(yFraction) ? yFraction : 0.5, 0.0, 1.0);
        scale = double.IsFinite(scale) && scale > 0 ? Math.Clamp(scale, MinScale, MaxScale) : 0.25;
        return (xFraction, yFraction, scale);
    }

    /// <summary>
    /// Resolve the inset's footprint from the user's scale + aspect, independent of
    /// the source resolution: <see cref="InsetPlacement.Picture"/> is the source scaled to that
    /// footprint (the renderer scales explicitly rather than trusting the filter's
    /// aspect arithmetic), bordered and drop-shadowed. <paramref name="xFraction"/>/<paramref name="yFraction"/>
    /// are the footprint's centre, clamped so a fraction of 1.0 lands flush.
    /// </summary>
    public static InsetPlacement PlaceInset(int insetSrcW, int insetSrcH, double xFraction, double yFraction, double scale, Frame frame)
    {
        // Margins follow the same frame-height scaling as the caption styling, so a
        // 4K export doesn't park the inset with 1080-sized clearance from the corner.
        (xFraction, yFraction, scale) = ClampLayout(xFraction, yFraction, scale);
        var borderPx = ScalePx(InsetBorderPx1080, frame.Height, 2);
        var shadowMargin = ScalePx(ShadowMarginPx1080, frame.Height, 4);
        var shadowOffset = ScalePx(ShadowOffsetPx1080, frame.Height, 1);
        var shadowBlurSigma = ScalePx(ShadowBlurSigma1080, frame.Height, 2);
        var aspect = insetSrcH > 0 && insetSrcW > 0 ? (double)insetSrcW / insetSrcH : 16.0 / 9.0;
        // Target footprint from the user's scale (fraction of output width) and the source aspect — independent of source resolution. Width is the anchor; the height follows the aspect, and if that overflows the frame's height the footprint is re-derived from THAT. The insetW bound keeps the picture from clipping past the right edge while its shadow/border stay on-frame.
        int frameInnerW = Math.Max(2, frame.Width - 2 * borderPx), frameInnerH = Math.Max(2, frame.Height - 2 * borderPx);
        int insetW = MakeEven((int)Math.Round(scale * frame.Width), 2, frameInnerW);
        int insetH = MakeEven((int)Math.Round(insetW / aspect), 2, frameInnerH);
        if (insetH >= frameInnerH)
        {
            insetH = MakeEven(frameInnerH, 2, frameInnerH);
            insetW = MakeEven((int)Math.Round(insetH * aspect), 2, frameInnerW);
        }
        var borderW = insetW + borderPx * 2;
        var borderH = insetH + borderPx * 2;
        int ix = Math.Clamp((int)Math.Round(xFraction * frame.Width - borderW / 2.0), 0, Math.Max(0, frame.Width - borderW));
        int iy = Math.Clamp((int)Math.Round(yFraction * frame.Height - borderH / 2.0), 0, Math.Max(0, frame.Height - borderH));
        var picture = new Box(ix + borderPx, iy + borderPx, insetW, insetH);
        var bordered = new Box(ix, iy, borderW, borderH);
        // Shadow canvas: bordered box grown by the blur margin and offset down-right.
        var shadowCanvas = new Box(ix + shadowOffset - shadowMargin, iy + shadowOffset - shadowMargin,
                                   borderW + 2 * shadowMargin, borderH + 2 * shadowMargin);
        return new InsetPlacement(picture, bordered, borderPx, shadowCanvas, shadowMargin, shadowBlurSigma);
    }

    /// <summary>Caption styling resolved for a given output frame height.</summary>
    public static CaptionStyle CaptionFor(Frame frame) => new(
        ScalePx(CaptionFontPx1080, frame.Height, 12),
        ScalePx(CaptionTopPx1080, frame.Height, 8),
        ScalePx(CaptionBoxPadPx1080, frame.Height, 4),
        ScalePx(CaptionShadowPx1080, frame.Height, 1));

    /// <summary>
    /// The input's probed frame rate can come back as NaN (N/A), 0, or
    /// nonsense (0/0 rationals) -- a zero frame rate divides the graph open.
    /// Garbage falls back to 30; a real rate rounds, clamps to sane bounds.
    /// </summary>
    public static int PickFps(double probedFps) =>
        probedFps > 0 && double.IsFinite(probedFps) ? Math.Clamp((int)Math.Round(probedFps), 24, 60) : 30;

    /// <summary>
    /// Where each segment sits on the joined reel's timeline (ADR 0024). Adjacent
    /// segments overlap by their crossfade length (chained ffmpeg `xfade`/
    /// `acrossfade`). Each crossfade is capped at half either neighbour so a
    /// very short segment can't exceed its own duration.
    /// </summary>
    public static Timeline LayOut(IReadOnlyList<double> durations)
    {
        if (durations.Count == 0) throw new ArgumentException("a reel needs at least one segment", nameof(durations));
        foreach (var d in durations)
            if (d <= 0 || !double.IsFinite(d)) throw new ArgumentException("every segment needs a positive duration", nameof(durations));

        var crossfades = new double[Math.Max(0, durations.Count - 1)];
        for (var i = 0; i < crossfades.Length; i++)
            crossfades[i] = Math.Round(Math.Min(CrossfadeSeconds, Math.Min(durations[i] / 2, durations[i + 1] / 2)), 3);

        var spans = new SegmentSpan[durations.Count];
        var cursor = 0.0;
        for (var i = 0; i < durations.Count; i++)
        {
            var start = cursor;
            var loud = start + durations[i];
            var from = i == 0 ? 0.0 : start + crossfades[i - 1] / 2;
            var to = loud;
            if (i < crossfades.Length)
            {
                // Captions hand over at the midpoint of the crossfade, so neighbouring windows meet without a gap.
                to = loud - crossfades[i] / 2;
                cursor = loud - crossfades[i];
            }
            spans[i] = new SegmentSpan(i, Round(start), Round(loud), Round(from), Round(to));
        }
        var total = Round(spans[^1].End);
        return new Timeline(crossfades, Math.Round(Math.Min(FadeInSeconds, total / 4), 3), Math.Round(Math.Min(FadeOutSeconds, total / 4), 3), total, spans);
    }

    private static double Round(double seconds) => Math.Round(seconds, 3);

    /// <summary>File name of segment <paramref name="segmentIndex"/>'s caption beside a graph script. Text files, NOT ffmpeg filter syntax: an em dash survives the graph but not ffmpeg.exe's command-line encoding on Windows. Shared by graph and runner so the two cannot drift.</summary>
    public static string CaptionFileName(int segmentIndex) => $"caption-{segmentIndex}.txt";

    /// <summary>
    /// One segment's graph, in graph-script form (the caller writes the text): main
    /// fitted to <paramref name="fit"/>, the shadowed bordered inset keeping its aspect
    /// at the chosen scale and placement, an optional caption, and (when
    /// <paramref name="uniformAudio"/>) audio conformed to a uniform stream — because a
    /// mixed reel otherwise aborts only after encoding (ADR 0024). Input labels are
    /// caller-supplied (the caption file is a source too).
    /// </summary>
    public static string SegmentGraph(Frame frame, FrameFit fit, InsetPlacement? inset, int? captionIndex,
        string? fontFile, SegmentAudio audio, bool uniformAudio, double durationSeconds,
        int mainInput = 0, int insetInput = 1, string suffix = "")
    {
        var inv = CultureInfo.InvariantCulture;
        var L = (string name) => name + suffix;
        var graph = new List<string>();
        var mainChain = $"[{mainInput}:v]scale={fit.Scaled.Width}:{fit.Scaled.Height}";
        if (!fit.IsIdentity(frame)) mainChain += $",pad={frame.Width}:{frame.Height}:{fit.PadX}:{fit.PadY}:color=black";
        // fps BEFORE the inset blend: the inset's looped source can run well past the main's length and would otherwise dictate every blended frame's timestamp. format=yuv420p so the overlays compose in a common space.
        mainChain += $",fps={frame.Fps},setsar=1,format=yuv420p";
        var video = L("base");
        graph.Add(mainChain + "[" + video + "]");

        if (inset is { } p)
        {
            // Drop shadow: a translucent black card the bordered size, padded by the margin and blurred.
            graph.Add($"color=c=black@0.6:s={p.Bordered.Width}x{p.Bordered.Height}:r={frame.Fps},format=rgba," +
                      $"pad={p.ShadowCanvas.Width}:{p.ShadowCanvas.Height}:{p.ShadowMarginPx}:{p.ShadowMarginPx}:color=black@0.0," +
                      $"gblur=sigma={p.BlurSigma}:steps=2[{L("shadow")}]");
            graph.Add($"[{insetInput}:v]scale={p.Picture.Width}:{p.Picture.Height}," +
                      $"pad={p.Bordered.Width}:{p.Bordered.Height}:{p.BorderPx}:{p.BorderPx}:color=white[{L("pip")}]");
            graph.Add($"[{video}][{L("shadow")}]overlay=x={p.ShadowCanvas.X}:y={p.ShadowCanvas.Y}:shortest=1[{L("shadowed")}]");
            video = L("shadowed");
            graph.Add($"[{video}][{L("pip")}]overlay=x={p.Bordered.X}:y={p.Bordered.Y}[{L("composited")}]");
            video = L("composited");
        }

        var durL = durationSeconds.ToString("0.###", inv);
        var drawCaption = "";
        if (captionIndex is { } captionInput && fontFile is not null)
        {
            // Caption text comes from its file beside the graph script (see DrawText).
            drawCaption = DrawText(CaptionFor(frame), fontFile, CaptionFileName(captionInput), null) + ",";
        }

        var tpad = uniformAudio ? $",tpad=stop_mode=clone:stop_duration={durL},trim=duration={durL},setpts=PTS-STARTPTS" : "";
        graph.Add($"[{video}]{drawCaption}format=yuv420p{tpad}[{L("outv")}]");

        var mainAudio = $"[{mainInput}:a]";
        var insetAudio = $"[{insetInput}:a]";
        if (uniformAudio)
        {
            var pad = $"aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad,atrim=0:{durL}[{L("outa")}]";
            graph.Add(audio.Mode switch
            {
                AudioMode.Single => (audio.Input == 0 ? mainAudio : insetAudio) + pad,
                // normalize=0 keeps both streams at full level.
                AudioMode.Mix => mainAudio + insetAudio + $"amix=inputs=2:duration=first:normalize=0," + pad,
                // No audio at all: silence for the segment's length so the join still has a stream.
                _ => $"anullsrc=r=48000:cl=stereo,atrim=0:{durL}[{L("outa")}]",
            });
        }
        else if (audio.Mode == AudioMode.Mix)
            graph.Add(mainAudio + insetAudio + $"amix=inputs=2:duration=first:normalize=0[{L("outa")}]");
        return string.Join(";\n", graph) + "\n";
    }

    /// <summary>
    /// The joined reel's whole graph (ADR 0024), as graph-script text: every
    /// segment's <see cref="SegmentGraph"/> (input pairs 0-1, 2-3, ...) followed by
    /// the timeline join. A caption index maps to that segment's caption TEXT FILE
    /// input (see <see cref="CaptionFileName"/>), never filter syntax.
    /// </summary>
    public static string ReelGraph(Frame frame, IReadOnlyList<ReelSegment> segments, Timeline timeline,
        IReadOnlyList<bool> hasCaption, string? fontFile)
    {
        // Separate clauses joined by ';\n': a segment graph ends with "\n", so it is trimmed before joining to avoid an empty clause.
        if (segments.Count != timeline.Spans.Count) throw new ArgumentException("one timeline span per segment", nameof(segments));
        var graph = new List<string>();
        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            var clause = SegmentGraph(frame, s.Fit, s.Inset, null, null, s.Audio, uniformAudio: true,
                s.DurationSeconds, s.MainInput, s.InsetInput ?? s.MainInput, i.ToString(CultureInfo.InvariantCulture)).TrimEnd('\n');
            graph.Add(clause);
        }
        graph.Add(JoinGraph(frame, timeline, hasCaption, fontFile, i => ($"outv{i}", $"outa{i}")).TrimEnd('\n'));
        return string.Join(";\n", graph) + "\n";
    }

    /// <summary>
    /// The timeline join: videos crossfade by overlapping offsets, opening from
    /// black and closing to black, audio with acrossfade. <paramref name="inputLabels"/> maps a segment
    /// index to its (video, audio) input labels — bare "0:v" for a standalone source,
    /// per-segment chains for a reel. Captions live IN the join: their window
    /// spans the crossfade and a per-segment caption would simply not exist during it
    /// (<see cref="SegmentSpan"/>).
    /// </summary>
    public static string JoinGraph(Frame frame, Timeline timeline, IReadOnlyList<bool> hasCaption,
        string? fontFile, Func<int, (string video, string audio)>? inputLabels = null)
    {
        var inv = CultureInfo.InvariantCulture;
        var count = timeline.Spans.Count;
        if (hasCaption.Count != count) throw new ArgumentException("one caption flag per segment", nameof(hasCaption));
        var labels = inputLabels ?? (i => ($"{i}:v", $"{i}:a"));
        var graph = new List<string>();

        var video = "v0";
        graph.Add($"[{labels(0).video}]fade=t=in:st=0:d={timeline.FadeIn.ToString("0.###", inv)}[{video}]");
        for (var i = 0; i < timeline.Crossfades.Count; i++)
        {
            var next = $"v{i + 1}";
            // OFFSET on the joined output so far — the segment's end on the timeline minus its crossfade. Getting this wrong snaps
            // instead of fading.
            var offset = timeline.Spans[i].End - timeline.Crossfades[i];
            graph.Add($"[{video}][{labels(i + 1).video}]xfade=transition=fade:duration={timeline.Crossfades[i].ToString("0.###", inv)}:offset={offset.ToString("0.###", inv)}[{next}]");
            video = next;
        }
        var fadeOutStart = Math.Max(0, timeline.Total - timeline.FadeOut);
        var tail = $"[{video}]fade=t=out:st={fadeOutStart.ToString("0.###", inv)}:d={timeline.FadeOut.ToString("0.###", inv)}";
        if (fontFile is not null)
        {
            var style = CaptionFor(frame);
            for (var i = 0; i < count; i++)
            {
                if (!hasCaption[i]) continue;
                var span = timeline.Spans[i];
                var window = $"gte(t,{span.CaptionFrom.ToString("0.###", inv)})*lt(t,{span.CaptionTo.ToString("0.###", inv)})";
                tail += "," + DrawText(style, fontFile, CaptionFileName(i), window);
            }
        }
        graph.Add(tail + "[outv]");

        var audio = labels(0).audio;
        for (var i = 0; i < timeline.Crossfades.Count; i++)
        {
            var next = $"a{i + 1}";
            graph.Add($"[{audio}][{labels(i + 1).audio}]acrossfade=d={timeline.Crossfades[i].ToString("0.###", inv)}[{next}]");
            audio = next;
        }
        graph.Add($"[{audio}]acopy[outa]");

        return string.Join(";\n", graph) + "\n";
    }

    private static string DrawText(CaptionStyle style, string fontFile, string captionFile, string? enable)
    {
        // textfile is a PATH relative to the graph script: ':' is drawtext's option separator, so an absolute
        // 'C:\...' path would need several layers of escaping under ffmpeg.exe's command-line encoding (Windows).
        // "caption-N.txt" has neither ':' nor '\', and is stable across projects. expansion=none: caption text is literal,
        // no %{} expansion ffmpeg-side.
        var d = $"drawtext=fontfile={fontFile}:textfile={captionFile}:expansion=none" +
                $":fontsize={style.FontPx}:fontcolor=white" +
                $":box=1:boxcolor=black@0.5:boxborderw={style.BoxPadPx}" +
                $":x=(w-text_w)/2:y={style.TopPx}" +
                $":shadowcolor=black@0.7:shadowx={style.ShadowPx}:shadowy={style.ShadowPx}";
        return enable is null ? d : d + ":enable='" + enable + "'";
    }

    /// <summary>A caption's text file CONTENT: lines trimmed, blank lines dropped, joined by spaces; null/whitespace → null (no caption at all).</summary>
    public static string? NormalizeCaption(string? caption)
    {
        if (string.IsNullOrWhiteSpace(caption)) return null;
        var lines = caption.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(l => l.Trim()).Where(l => l.Length > 0);
        var text = string.Join(" ", lines);
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Every rendition listed in an HLS master playlist (RFC 8216 §4.3.4.2), in
    /// playlist order, each URI resolved against the master's own URI. Null when
    /// the text is not a master playlist at all — a media playlist (segments, no
    /// #EXT-X-STREAM-INF) or a non-playlist — so the caller can substitute the
    /// URL verbatim. A variant line with no parseable URI after it is skipped
    /// rather than guessed.
    /// </summary>
    public static IReadOnlyList<HlsVariant>? ParseMasterPlaylist(string text, Uri masterUri)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).ToList();
        var isMaster = false;
        var variants = new List<HlsVariant>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith(HlsPrefix, StringComparison.Ordinal)) continue;
            isMaster = true;
            // The next non-blank, non-tag line is this variant's URI; plain comments are skipped, another tag ends the search.
            string? uriText = null;
            for (var j = i + 1; j < lines.Count; j++)
            {
                if (lines[j].Length == 0) continue;
                if (lines[j].StartsWith('#')) { if (!lines[j].StartsWith("#EXT", StringComparison.Ordinal)) continue; break; }
                uriText = lines[j];
                break;
            }
            if (uriText is null || !Uri.TryCreate(masterUri, uriText, out var resolved)) continue;
            var attrs = ParseAttributeList(lines[i][HlsPrefix.Length..]);
            var width = 0; var height = 0;
            if (attrs.TryGetValue(ResolutionAttribute, out var resolution))
            {
                // RESOLUTION=WxH — a malformed half parses as 0 rather than failing the whole master.
                var x = resolution.IndexOfAny(new[] { 'x', 'X' });
                if (x <= 0 || !int.TryParse(resolution.AsSpan(0, x), NumberStyles.None, CultureInfo.InvariantCulture, out width)
                    || !int.TryParse(resolution.AsSpan(x + 1), NumberStyles.None, CultureInfo.InvariantCulture, out height))
                    width = height = 0;
            }
            long bandwidth = 0;
            if (attrs.TryGetValue(BandwidthAttribute, out var b)) long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out bandwidth);
            variants.Add(new HlsVariant(resolved, width, height, bandwidth));
        }
        return isMaster ? variants : null;
    }

    /// <summary>
    /// The highest-resolution rendition, by frame area, ties broken by bandwidth.
    /// "Highest" is pixels, not the bitrate the master also reports. Null for an empty list.
    /// </summary>
    public static HlsVariant? HighestVariant(IReadOnlyList<HlsVariant> variants) =>
        variants.Count == 0 ? null : variants.OrderByDescending(v => (long)v.Width * v.Height).ThenByDescending(v => v.Bandwidth).First();

    private const string HlsPrefix = "#EXT-X-STREAM-INF:";
    private const string ResolutionAttribute = "RESOLUTION";
    private const string BandwidthAttribute = "BANDWIDTH";

    /// <summary>
    /// An RFC 8216 §4.2 attribute list: comma-separated NAME=value pairs, values
    /// either a quoted string (may itself contain commas) or up to the next comma.
    /// A quoted CODECS list would break a naive <c>Split(',')</c>.
    /// </summary>
    private static Dictionary<string, string> ParseAttributeList(string s)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var start = 0;
        var inQuotes = false;
        for (var i = 0; i <= s.Length; i++)
        {
            if (i < s.Length && s[i] == '"') inQuotes = !inQuotes;
            if (i < s.Length && (s[i] != ',' || inQuotes)) continue;
            var pair = s[start..i].Trim();
            start = i + 1;
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            result[pair[..eq].Trim().ToUpperInvariant()] = pair[(eq + 1)..].Trim().Trim('"');
        }
        return result;
    }

    public sealed record Frame(int Width, int Height, int Fps);
    public sealed record Box(int X, int Y, int Width, int Height);

    /// <summary>How the main video lands in the frame: the scaled box plus the letterbox/pillarbox pad offset.</summary>
    public sealed record FrameFit(Box Scaled, int PadX, int PadY)
    {
        /// <summary>No scale/pad filters needed (the standalone-source path).</summary>
        public bool IsIdentity(Frame frame) =>
            Scaled.Width == frame.Width && Scaled.Height == frame.Height && PadX == 0 && PadY == 0;
    }

    /// <summary>Everything the renderer needs for the inset.</summary>
    public sealed record InsetPlacement(Box Picture, Box Bordered, int BorderPx, Box ShadowCanvas, int ShadowMarginPx, int BlurSigma);

    /// <summary>Caption drawtext parameters for a specific output frame height: 1080-designed pixels scaled via <see cref="ScalePx"/> so a 4K export's caption keeps the same visual weight as a 1080 one.</summary>
    public sealed record CaptionStyle(int FontPx, int TopPx, int BoxPadPx, int ShadowPx);

    /// <summary>One segment's place on the joined timeline, output seconds. <see cref="CaptionFrom"/>..<see cref="CaptionTo"/> is the caption window: it hands over at the midpoint of each crossfade, the first segment's starting at 0 and the last one's holding to its own end, so neighbouring captions leave no gap.</summary>
    public sealed record SegmentSpan(int Index, double Start, double End, double CaptionFrom, double CaptionTo);

    /// <summary>The joined reel's timeline (ADR 0024): <see cref="Crossfades"/> has one entry per adjacent pair; <see cref="Total"/> is the finished reel's length.</summary>
    public sealed record Timeline(IReadOnlyList<double> Crossfades, double FadeIn, double FadeOut, double Total, IReadOnlyList<SegmentSpan> Spans);

    /// <summary>
    /// Audio shape: both streams → mix; one with audio → that alone;
    /// neither → no audio stream of its own.
    /// </summary>
    public enum AudioMode { None, Single, Mix }
    public sealed record SegmentAudio(AudioMode Mode, int Input)
    {
        public static SegmentAudio Resolve(bool mainHasAudio, bool insetHasAudio) =>
            mainHasAudio && insetHasAudio ? new SegmentAudio(AudioMode.Mix, 0)
          : mainHasAudio ? new SegmentAudio(AudioMode.Single, 0)
          : insetHasAudio ? new SegmentAudio(AudioMode.Single, 1)
          : new SegmentAudio(AudioMode.None, 0);

        public string Describe() => Mode switch { AudioMode.Single => Input == 0 ? "main" : "inset", AudioMode.Mix => "mix", _ => "none" };
    }

    /// <summary>
    /// One segment of a joined reel, resolved for rendering (ADR 0024); this is the
    /// pure half, unit-tested without ffmpeg. Inputs are ffmpeg input indices (each
    /// file: 0=main, 1=inset), <see cref="InsetInput"/> null when the segment has no
    /// inset (so a reel can mix single-source and PiP segments and still share one
    /// audio layout).
    /// </summary>
    public sealed record ReelSegment(int MainInput, int? InsetInput, FrameFit Fit, InsetPlacement? Inset,
                                     SegmentAudio Audio, double DurationSeconds);

    /// <summary>One <c>EXT-X-STREAM-INF</c> rendition from an HLS master playlist.</summary>
    public sealed record HlsVariant(Uri Uri, int Width, int Height, long Bandwidth);
}
