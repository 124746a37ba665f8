using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace WelmeTor.Services.Video;

/// <summary>
/// A rolling video buffer kept by one ffmpeg process: the input a subclass names is
/// written as short MPEG-TS segments (<c>seg_yyyyMMdd_HHmmss.ts</c>, local time) in the
/// source's own temp folder, and only the last buffer's worth is kept. A capture waits
/// for its window to close, probes the segments that cover it, plans them through
/// <see cref="SegmentPlanRules"/> and joins them into one MP4.
/// </summary>
public abstract class FfmpegBufferServiceBase : VideoBufferServiceBase, IVideoBufferService
{
    private const int ExtraSegmentSlots = 2;
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _observedOpen = new(StringComparer.OrdinalIgnoreCase);
    private readonly StringBuilder _stderrTail = new();
    private Process? _process;
    private volatile bool _wanted;
    private volatile bool _isRecording;
    private int _captureInFlight;
    private bool _inError;
    private bool _producedOutput;
    private bool _disposed;

    public int BufferDurationSeconds { get; set; } = 90;
    public int SegmentDurationSeconds { get; set; } = 2;
    /// <summary>"Native", "4K", "1080p" or "720p"; clips are only ever scaled down.</summary>
    public string OutputResolution { get; set; } = "Native";
    /// <summary>30–100, higher is better.</summary>
    public int OutputQuality { get; set; } = 70;
    /// <summary>Frames per second; 0 keeps the source's rate.</summary>
    public int FrameRate { get; set; }

    public abstract string Label { get; }
    protected abstract string TempDirName { get; }
    protected abstract string ErrorPrefix { get; }
    protected virtual bool HasAudio => false;
    /// <summary>How long after the window's end the segments are left to settle before a capture reads them.</summary>
    protected virtual TimeSpan CollectSettle => TimeSpan.FromSeconds(1);
    /// <summary>stderr text after which a restart cannot help: the source is refused.</summary>
    protected virtual string[] FatalPatterns => [];
    protected virtual bool CanStart() => true;
    /// <summary>Input and encoder arguments; the segment output is appended by the base.</summary>
    protected abstract string BuildFfmpegInputArguments();
    protected virtual string FfmpegExecutable => FindFfmpegPath();
    /// <summary>Called when ffmpeg exits while the buffer is wanted, before the restart.</summary>
    protected virtual void OnFfmpegExited(bool producedOutput, string stderrTail) { }

    public bool IsRecording => _isRecording;
    public bool IsCaptureInFlight => Volatile.Read(ref _captureInFlight) != 0;
    public event Action<string>? StreamError;
    public event Action? StreamRecovered;

    protected string TempDir => Path.Combine(Path.GetTempPath(), "WelmeTor", TempDirName);

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _wanted) return;
            _wanted = true;
        }
        CleanupTempFiles();
        Launch();
    }

    public void Stop()
    {
        Process? process;
        lock (_gate)
        {
            _wanted = false;
            process = _process;
            _process = null;
        }
        _isRecording = false;
        if (process == null) return;
        try
        {
            // 'q' lets ffmpeg close the open segment cleanly.
            if (!process.HasExited)
            {
                process.StandardInput.Write('q');
                process.StandardInput.Flush();
                if (!process.WaitForExit(3000)) process.Kill(true);
            }
        }
        catch { try { process.Kill(true); } catch { } }
        finally { process.Dispose(); }
    }

    private void Launch()
    {
        if (!_wanted) return;
        if (!CanStart())
        {
            ReportError($"{ErrorPrefix}: source not available");
            ScheduleRestart();
            return;
        }
        try
        {
            Directory.CreateDirectory(TempDir);
            var output = Path.Combine(TempDir, "seg_%Y%m%d_%H%M%S.ts");
            var args = "-hide_banner -loglevel info -y " + BuildFfmpegInputArguments() +
                       $" -f segment -segment_time {SegmentDurationSeconds} -segment_format mpegts" +
                       $" -reset_timestamps 1 -strftime 1 \"{output}\"";
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(FfmpegExecutable, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                },
                EnableRaisingEvents = true,
            };
            lock (_stderrTail) { _stderrTail.Clear(); _producedOutput = false; }
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) OnStderr(e.Data); };
            process.Exited += (_, _) => OnExited(process);
            process.Start();
            FfmpegJobObject.AssignProcess(process);
            process.BeginErrorReadLine();
            lock (_gate) _process = process;
            _isRecording = true;
            App.Log("Video", $"[{Label}] ffmpeg started pid={process.Id}");
        }
        catch (Exception ex)
        {
            ReportError($"{ErrorPrefix}: ffmpeg could not start: {ex.Message}");
            ScheduleRestart();
        }
    }

    private void OnStderr(string line)
    {
        lock (_stderrTail)
        {
            _stderrTail.AppendLine(line);
            if (_stderrTail.Length > 4000) _stderrTail.Remove(0, _stderrTail.Length - 4000);
        }
        if (SegmentPlanRules.ParseOpenedPath(line) is { } opened)
        {
            lock (_observedOpen) _observedOpen[Path.GetFullPath(opened)] = DateTime.UtcNow;
            bool recovered;
            lock (_stderrTail) { _producedOutput = true; }
            lock (_gate) { recovered = _inError; _inError = false; }
            if (recovered) StreamRecovered?.Invoke();
            PruneSegments();
            return;
        }
        if (FatalPatterns.Any(p => line.Contains(p, StringComparison.OrdinalIgnoreCase)))
            ReportError($"{ErrorPrefix}: {line.Trim()}");
    }

    private void OnExited(Process process)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_process, process)) return;
            _process = null;
        }
        _isRecording = false;
        if (!_wanted) return;
        string tail;
        bool produced;
        lock (_stderrTail) { tail = _stderrTail.ToString(); produced = _producedOutput; }
        var summary = tail.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";
        ReportError($"{ErrorPrefix} stream stopped (exit {SafeExitCode(process)}): {summary}");
        OnFfmpegExited(produced, tail);
        ScheduleRestart();
    }

    private static int SafeExitCode(Process p) { try { return p.ExitCode; } catch { return -1; } }

    private void ReportError(string message)
    {
        lock (_gate) _inError = true;
        App.Log("Video", $"[{Label}] {message}");
        StreamError?.Invoke(message);
    }

    private void ScheduleRestart() =>
        _ = Task.Delay(RestartDelay).ContinueWith(_ => { if (_wanted && _process == null) Launch(); });

    /// <summary>Segments on disk, oldest first, with their wall-clock start.</summary>
    protected List<(string Path, DateTime StartUtc)> ListSegments()
    {
        var list = new List<(string, DateTime)>();
        if (!Directory.Exists(TempDir)) return list;
        foreach (var path in Directory.EnumerateFiles(TempDir, "seg_*.ts"))
        {
            if (ParseSegmentStamp(Path.GetFileNameWithoutExtension(path)) is not { } stamp) continue;
            DateTime? observed;
            lock (_observedOpen) observed = _observedOpen.TryGetValue(Path.GetFullPath(path), out var o) ? o : null;
            list.Add((path, SegmentPlanRules.SegmentStart(stamp, observed)));
        }
        return list.OrderBy(s => s.Item2).ToList();
    }

    /// <summary>The UTC start a segment's name carries (<c>seg_yyyyMMdd_HHmmss</c>, local time).</summary>
    public static DateTime? ParseSegmentStamp(string name) =>
        name.StartsWith("seg_", StringComparison.Ordinal)
        && DateTime.TryParseExact(name[4..], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;

    private void PruneSegments()
    {
        if (IsCaptureInFlight) return;
        var max = SegmentPlanRules.MaxSegmentFiles(BufferDurationSeconds, Math.Max(1, SegmentDurationSeconds), ExtraSegmentSlots);
        var segments = ListSegments();
        foreach (var (path, _) in segments.Take(Math.Max(0, segments.Count - max)))
        {
            try { File.Delete(path); } catch { /* still open: next pass */ }
            lock (_observedOpen) _observedOpen.Remove(Path.GetFullPath(path));
        }
    }

    public DateTime? GetEarliestSegmentTime() => ListSegments() is { Count: > 0 } s ? s[0].StartUtc : null;

    public async Task<VideoCaptureOutcome> CaptureVideoAsync(DateTime? captureStartUtc = null,
        TimeSpan? captureDuration = null, string? captureId = null)
    {
        if (Interlocked.CompareExchange(ref _captureInFlight, 1, 0) != 0)
            return VideoCaptureOutcome.Failed("capture_in_flight");
        try
        {
            var windowEnd = SegmentPlanRules.WindowEndUtc(captureStartUtc, captureDuration, DateTime.UtcNow);
            var wait = SegmentPlanRules.SettleWait(windowEnd, CollectSettle, DateTime.UtcNow);
            if (wait > TimeSpan.Zero) await Task.Delay(wait).ConfigureAwait(false);

            var now = DateTime.UtcNow;
            var all = ListSegments();
            var windowStart = captureStartUtc ?? now.AddSeconds(-BufferDurationSeconds);
            var indices = SegmentPlanRules.WindowIndices(all.Select(s => s.StartUtc).ToList(), windowStart, windowEnd);
            var chosen = indices.Select(i => all[i]).ToList();
            var probed = new List<SegmentPlanRules.ProbedSegment>();
            foreach (var (path, start) in chosen)
                probed.Add(new SegmentPlanRules.ProbedSegment(start, await ProbeDurationAsync(path).ConfigureAwait(false),
                    new FileInfo(path).Length));

            var scaleHeight = TargetHeight(OutputResolution);
            var plan = SegmentPlanRules.Plan(probed, new SegmentPlanRules.PlanInputs(
                BufferDurationSeconds, SegmentDurationSeconds, captureStartUtc, captureDuration, now, scaleHeight > 0));
            App.Log("Clip", $"[{captureId}] {Label}: {chosen.Count} segment(s), kept={plan.Kept.Count} " +
                $"assembly={plan.Assembly} trim={plan.TrimStart:F2}s target={plan.TargetDuration:F2}s" +
                (plan.Failed ? $" failed={plan.FailureReason}" : ""));
            if (plan.Failed) return VideoCaptureOutcome.Failed(plan.FailureReason!);

            var output = Path.Combine(TempDir, "..", $"clip_{TempDirName}_{captureId ?? Guid.NewGuid().ToString("N")[..8]}.mp4");
            output = Path.GetFullPath(output);
            var args = BuildAssemblyArguments(plan, plan.Kept.Select(i => chosen[i].Path).ToList(), scaleHeight, output);
            var (exit, _, stderr) = await RunAsync(FindFfmpegPath(), args, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            try { File.Delete(Path.ChangeExtension(output, ".txt")); } catch { }
            if (exit != 0 || !File.Exists(output))
            {
                App.Log("Clip", $"[{captureId}] {Label}: assembly failed (exit {exit}): {LastLine(stderr)}");
                return VideoCaptureOutcome.Failed("assembly_failed");
            }
            return VideoCaptureOutcome.Saved(output);
        }
        catch (Exception ex)
        {
            App.Log("Clip", $"[{captureId}] {Label}: capture failed: {ex.Message}");
            return VideoCaptureOutcome.Failed("capture_error");
        }
        finally
        {
            Volatile.Write(ref _captureInFlight, 0);
        }
    }

    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";

    /// <summary>Target height for a named output resolution; 0 keeps the source size.</summary>
    public static int TargetHeight(string? resolution) => resolution switch
    {
        "4K" => 2160,
        "1080p" => 1080,
        "720p" => 720,
        _ => 0
    };

    private static async Task<double> ProbeDurationAsync(string path)
    {
        var (exit, stdout, _) = await RunAsync(FindFfprobePath(),
            $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{path}\"",
            TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        return exit == 0 && double.TryParse(stdout.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : -1;
    }

    /// <summary>The ffmpeg arguments that join the kept segments into one clip, as the plan's
    /// assembly says: stream copy, concat with re-encode (trim/scale), or a filter graph that
    /// pads each gap with the last frame.</summary>
    internal string BuildAssemblyArguments(SegmentPlanRules.SegmentPlan plan, IReadOnlyList<string> kept, int scaleHeight, string output)
    {
        var inv = CultureInfo.InvariantCulture;
        var trim = plan.NeedsTrim
            ? $"-ss {plan.TrimStart.ToString("F3", inv)} -t {plan.TargetDuration.ToString("F3", inv)} "
            : "";
        var scale = scaleHeight > 0 ? $"scale=-2:'min({scaleHeight},ih)'" : null;
        var encoder = HardwareEncoderProbe.BuildH264EncoderArgs(HardwareEncoderProbe.Software, OutputQuality, "high", false);
        var audio = HasAudio ? "-c:a aac -b:a 128k" : "-an";

        if (plan.Assembly == "filter-complex")
        {
            var inputs = string.Concat(kept.Select(k => $"-i \"{k}\" "));
            var graph = new StringBuilder();
            for (var i = 0; i < kept.Count; i++)
            {
                var pad = i < plan.GapPads.Length ? plan.GapPads[i] : 0;
                graph.Append($"[{i}:v]setpts=PTS-STARTPTS");
                if (pad > 0) graph.Append($",tpad=stop_mode=clone:stop_duration={pad.ToString("F3", inv)}");
                graph.Append($"[v{i}];");
            }
            graph.Append(string.Concat(Enumerable.Range(0, kept.Count).Select(i => $"[v{i}]")));
            graph.Append($"concat=n={kept.Count}:v=1:a=0");
            if (scale != null) graph.Append(',').Append(scale);
            graph.Append("[out]");
            var cut = plan.NeedsTrim
                ? $"-ss {plan.TrimStart.ToString("F3", inv)} -t {plan.TargetDuration.ToString("F3", inv)} "
                : "";
            return $"-hide_banner -y {inputs}-filter_complex \"{graph}\" -map \"[out]\" {cut}{encoder} -an -movflags +faststart \"{output}\"";
        }

        var list = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + ".txt");
        File.WriteAllLines(list, kept.Select(k => $"file '{k.Replace("'", "'\\''")}'"));
        if (plan.Assembly == "stream-copy")
            return $"-hide_banner -y -f concat -safe 0 -i \"{list}\" -c copy -bsf:a aac_adtstoasc -movflags +faststart \"{output}\"";
        var vf = scale != null ? $"-vf \"{scale}\" " : "";
        return $"-hide_banner -y -f concat -safe 0 -i \"{list}\" {trim}{vf}{encoder} {audio} -movflags +faststart \"{output}\"";
    }

    public void CleanupTempFiles()
    {
        try { if (Directory.Exists(TempDir) && _process == null) Directory.Delete(TempDir, true); }
        catch { /* a file still held: left for the next start */ }
        lock (_observedOpen) _observedOpen.Clear();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        Stop();
        CleanupTempFiles();
    }
}
