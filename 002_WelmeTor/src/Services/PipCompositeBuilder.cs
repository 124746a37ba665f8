using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using WelmeTor.Services.Video;
using FFMpegCore;

namespace WelmeTor.Services;

/// <summary>
/// Builds a single MP4 that puts one shot on the full frame with another shot live
/// inside it — picture-in-picture. The inset is a real moving video, not a thumbnail.
///
/// Sources are read straight from their URLs, so this runs in one ffmpeg pass.
/// The geometry, audio and graph decisions are worked out by <see cref="PipRenderRules"/>;
/// this class reads the streams, hands them to those rules, and runs the render.
/// </summary>
public static class PipCompositeBuilder
{
  /// <summary>Wall-clock ceiling for one PiP ffmpeg pass.</summary>
  private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

  /// <summary>
  /// <paramref name="HlsUrl"/> is the source's muxed HLS playlist. <paramref name="Mp4Url"/>,
  /// when present, is read directly instead and no playlist is fetched.
  /// </summary>
  public sealed record PipSource(string HlsUrl, string Mp4Url);

  /// <summary>How finished reels are encoded.</summary>
  private const int FinalQuality = 95;

  /// <summary>Where the caption typeface ships.</summary>
  public static string ShippedFontPath => Path.Combine(AppContext.BaseDirectory, "fonts", "Figtree-SemiBold.ttf");

  /// <summary>Renders the PiP from main + inset source URLs to a temp MP4, waiting for it to finish.</summary>
  public static async Task<PipResult> BuildAsync(PipSource main, PipSource inset, double xFraction, double yFraction, double scale, string? caption, CancellationToken ct)
  {
    var job = new Job();
    try
    {
      var spec = new SegmentSpec(main, inset, caption, xFraction, yFraction, scale);
      var inputs = await ResolveInputsAsync(spec, ct);
      var probe = await ProbeAsync(new Uri(inputs.Main));
      var frame = new PipRenderRules.Frame(probe.Width, probe.Height, PipRenderRules.PickFps(probe.Fps));

      var fontFile = job.StageFont();
      int? captionIndex = fontFile != null && job.WriteCaption(0, caption) ? 0 : null;

      var prepared = await PrepareSegmentAsync(0, 1, spec, inputs, probe, frame, captionIndex.HasValue ? "yes" : "no");
      job.WriteGraph("segment-0.txt", PipRenderRules.SegmentGraph(frame, prepared.Fit, prepared.Inset, captionIndex, fontFile, prepared.Audio, false, probe.DurationSeconds, 0, 1, ""));

      var (audioMap, audioCodec) = prepared.Audio.Mode switch
      {
        PipRenderRules.AudioMode.Single => ($"-map {prepared.Audio.Input}:a", "-c:a copy"),
        PipRenderRules.AudioMode.Mix => ("-map \"[outa]\"", "-c:a aac -b:a 160k"),
        _ => ("", "-an"),
      };
      var inputArgs = $"-i {QuoteUrl(inputs.Main)} -i {QuoteUrl(inputs.Inset ?? "")}";

      await EncodeAsync(job, "pip composite", FinalQuality, encArgs =>
        $"-hide_banner -y {inputArgs} -filter_complex_script \"segment-0.txt\" -map \"[outv]\" {audioMap} {encArgs} {audioCodec} -movflags +faststart \"{job.OutputPath}\"", ct);

      return await DescribeAsync(job.OutputPath);
    }
    catch
    {
      try { File.Delete(job.OutputPath); } catch { }
      throw;
    }
    finally
    {
      job.DeleteWorkDir();
    }
  }

  /// <summary>One slot in a reel: two sources, where the inset sits, and the words laid over it.</summary>
  /// <param name="HoleShot">The hole-shot frame, logged with the segment; null when there is none.</param>
  public sealed record SegmentSpec(PipSource Main, PipSource Inset, string? Caption, double XFraction, double YFraction, double Scale, int? HoleShot = null);

  /// <summary>The inputs a segment actually opens, after the source URLs have been turned into something ffmpeg can read.</summary>
  private sealed record Inputs(string Main, string MainKind, string? Inset, string? InsetKind);

  /// <summary>
  /// Joins up to eight shots into one MP4 — the shape of a hole-by-hole reel.
  ///
  /// Every segment is rendered to the frame of the first segment's main source, so the
  /// join graph works at one fixed size.
  ///
  /// Each segment's audio is resolved on its own by <see cref="PipRenderRules.SegmentAudio"/>.
  /// </summary>
  public static async Task<PipResult> BuildSequenceAsync(IReadOnlyList<SegmentSpec> segments, CancellationToken ct)
  {
    if (segments.Count == 0) throw new ArgumentException("a reel needs at least one segment", nameof(segments));
    if (segments.Count > 8) throw new ArgumentException($"a reel carries at most {8} segments", nameof(segments));

    var job = new Job();
    try
    {
      // The shared caption is one typeface on one file, so a missing typeface ships
      // every segment without words at once.
      var fontFile = job.StageFont();

      var resolved = new List<Inputs>(segments.Count);
      var mains = new List<Probe>(segments.Count);
      foreach (var segment in segments)
      {
        ct.ThrowIfCancellationRequested();
        var inputs = await ResolveInputsAsync(segment, ct);
        resolved.Add(inputs);
        mains.Add(await ProbeAsync(new Uri(inputs.Main)));
      }

      // Every segment lands on the first main's frame.
      var frame = new PipRenderRules.Frame(mains[0].Width, mains[0].Height, PipRenderRules.PickFps(mains[0].Fps));

      App.Log("BuildWorker", $"pip reel: {segments.Count} segment(s), frame {frame.Width}x{frame.Height}@{frame.Fps}, one pass");

      // The whole reel builds in the one ffmpeg that joins it, so every source is an input.
      var inputArgs = new List<string>();
      var reel = new List<PipRenderRules.ReelSegment>(segments.Count);
      var durations = new List<double>(segments.Count);
      var hasCaption = new List<bool>(segments.Count);

      for (var i = 0; i < segments.Count; i++)
      {
        ct.ThrowIfCancellationRequested();

        var inputs = resolved[i];
        var main = mains[i];
        if (main.DurationSeconds <= 0) throw new InvalidOperationException($"pip reel: segment {i + 1}'s main probed with no duration");

        var mainInput = inputArgs.Count;
        inputArgs.Add($"-i {QuoteUrl(inputs.Main)}");

        int? insetInput = null;
        if (inputs.Inset != null)
        {
          insetInput = inputArgs.Count;
          inputArgs.Add($"-i {QuoteUrl(inputs.Inset)}");
        }

        var captioned = fontFile != null && job.WriteCaption(i, segments[i].Caption);

        var prepared = await PrepareSegmentAsync(i, segments.Count, segments[i], inputs, main, frame, captioned ? "at join" : "none");

        reel.Add(new PipRenderRules.ReelSegment(mainInput, insetInput, prepared.Fit, prepared.Inset, prepared.Audio, main.DurationSeconds));
        durations.Add(main.DurationSeconds);
        hasCaption.Add(captioned);
      }

      var timeline = PipRenderRules.LayOut(durations);
      job.WriteGraph("reel.txt", PipRenderRules.ReelGraph(frame, reel, timeline, hasCaption, fontFile));

      App.Log("BuildWorker",
        $"pip reel: rendering and joining {segments.Count} segment(s) from {inputArgs.Count} input(s), total {timeline.Total:0.###}s, "
        + $"crossfades [{string.Join(",", timeline.Crossfades.Select(x => x.ToString("0.###")))}], "
        + $"captions {hasCaption.Count(c => c)}");

      await EncodeAsync(job, "pip reel", FinalQuality, encArgs =>
        $"-hide_banner -y {string.Join(" ", inputArgs)} -filter_complex_script \"reel.txt\" -map \"[outv]\" -map \"[outa]\" " +
        $"{encArgs} -c:a aac -b:a 160k -movflags +faststart \"{job.OutputPath}\"", ct);

      return await DescribeAsync(job.OutputPath);
    }
    catch
    {
      try { File.Delete(job.OutputPath); } catch { }
      throw;
    }
    finally
    {
      job.DeleteWorkDir();
    }
  }

  /// <summary>Quotes a URL for the ffmpeg command line, percent-encoding any quote inside it.</summary>
  private static string QuoteUrl(string url) => "\"" + url.Replace("\"", "%22") + "\"";

  /// <summary>Works out one segment's geometry and audio and logs them, without encoding anything.</summary>
  private static async Task<Prepared> PrepareSegmentAsync(
    int index, int count, SegmentSpec spec, Inputs inputs, Probe main, PipRenderRules.Frame frame, string captionState)
  {
    var fit = PipRenderRules.FitMain(main.Width, main.Height, frame);

    PipRenderRules.InsetPlacement? inset = null;
    var insetDescription = "none";
    var insetHasAudio = false;
    if (inputs.Inset != null)
    {
      var insetProbe = await ProbeAsync(new Uri(inputs.Inset));
      insetHasAudio = insetProbe.HasAudio;
      inset = PipRenderRules.PlaceInset(insetProbe.Width, insetProbe.Height, spec.XFraction, spec.YFraction, spec.Scale, frame);
      insetDescription = $"{insetProbe.Width}x{insetProbe.Height} -> {inset.Picture.Width}x{inset.Picture.Height} @ ({inset.Picture.X},{inset.Picture.Y})";
    }

    var audio = PipRenderRules.SegmentAudio.Resolve(main.HasAudio, insetHasAudio);
    var (x, y, s) = PipRenderRules.ClampLayout(spec.XFraction, spec.YFraction, spec.Scale);

    var holeShot = spec.HoleShot is { } frameIndex ? $" hole_shot={frameIndex}" : "";

    App.Log("BuildWorker",
      $"pip: segment {index + 1}/{count}{holeShot}: main={main.Width}x{main.Height} {main.DurationSeconds:0.###}s from {inputs.MainKind} " +
      (fit.IsIdentity(frame) ? "" : $"fit={fit.Scaled.Width}x{fit.Scaled.Height}+{fit.PadX},{fit.PadY} ") +
      $"inset={insetDescription}{(inputs.InsetKind != null ? " from " + inputs.InsetKind : "")} (pos={x:0.###}/{y:0.###} scale={s:0.###}) audio={audio.Describe()} " +
      $"caption={captionState}");

    return new Prepared(fit, inset, audio);
  }

  /// <summary>
  /// Picks the URLs ffmpeg will actually read, for the main and, when there is one, the inset.
  ///
  /// An HLS master playlist is fetched in-app and its highest variant is handed to ffmpeg,
  /// rather than leaving ffmpeg to take the first variant listed.
  /// </summary>
  private static async Task<Inputs> ResolveInputsAsync(SegmentSpec spec, CancellationToken ct)
  {
    var (main, mainKind) = await ResolveSourceAsync(spec.Main, ct);
    string? inset = null;
    string? insetKind = null;
    if (spec.Inset is not null)
    {
      (inset, insetKind) = await ResolveSourceAsync(spec.Inset, ct);
    }
    return new Inputs(main, mainKind, inset, insetKind);
  }

  private static async Task<(string Url, string Kind)> ResolveSourceAsync(PipSource source, CancellationToken ct)
  {
    // A direct MP4 needs no playlist work.
    if (!string.IsNullOrEmpty(source.Mp4Url)) return (source.Mp4Url, "mp4");

    var master = new Uri(source.HlsUrl);
    try
    {
      using var client = HttpClientFactory.Create(TimeSpan.FromSeconds(20));
      var text = await client.GetStringAsync(master, ct);
      var variants = PipRenderRules.ParseMasterPlaylist(text, master);
      if (variants is null) return (source.HlsUrl, "hls media playlist");

      var chosen = PipRenderRules.HighestVariant(variants);
      if (chosen is null) return (source.HlsUrl, "hls master (no variants)");

      var listed = string.Join(",", variants.Select(v => v.Height > 0 ? $"{v.Height}p" : "?"));
      return (chosen.Uri.AbsoluteUri, $"hls {chosen.Width}x{chosen.Height} (listed {listed})");
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
      // The master could not be read here; ffmpeg still gets the master and picks its own variant.
      App.Log("BuildWorker", $"pip: could not read the HLS master {master} to pick a variant ({ex.GetType().Name}: {ex.Message}) — handing ffmpeg the master, which takes the first variant listed");
      return (source.HlsUrl, "hls master (unresolved)");
    }
  }

  private static async Task EncodeAsync(Job job, string what, int quality, Func<string, string> argsFor, CancellationToken ct)
  {
    var encoder = HardwareEncoderProbe.GetPreferredH264Encoder();
    var (exit, stderr) = await job.RunFfmpegAsync(argsFor(HardwareEncoderProbe.BuildH264EncoderArgs(encoder, quality, preset: "high", allowDefault: false)), ct);

    // Under concurrency a hardware encoder can fail to open a session even though the
    // probe's one in isolation opened; walk the fallbacks until one works.
    var current = encoder;
    var inFallback = false;
    while (exit != 0 && (inFallback || (HardwareEncoderProbe.IsHardwareEncoder(current) && HardwareEncoderProbe.LooksLikeEncoderOpenFailure(stderr))))
    {
      var next = HardwareEncoderProbe.FallbacksAfter(current).FirstOrDefault();
      if (next is null) break;

      inFallback = true;
      App.Log("BuildWorker", $"{what}: {current} could not open an encode session — retrying on {next}");
      (exit, stderr) = await job.RunFfmpegAsync(argsFor(HardwareEncoderProbe.BuildH264EncoderArgs(next, quality, preset: "high", allowDefault: false)), ct);
      current = next;
    }

    if (exit != 0) throw new InvalidOperationException($"{what}: ffmpeg failed on {current} (exit={exit}): {stderr}");
  }

  private static async Task<PipResult> DescribeAsync(string outputPath)
  {
    if (!File.Exists(outputPath)) throw new InvalidOperationException("pip: ffmpeg exited 0 but wrote no output");

    var analysis = await FFProbe.AnalyseAsync(outputPath);
    var video = analysis.PrimaryVideoStream;
    var size = new FileInfo(outputPath).Length;
    return new PipResult(outputPath, size, analysis.Duration.TotalSeconds, video?.Width ?? 0, video?.Height ?? 0);
  }

  /// <summary>Probes a URL for the primary video stream's true pixel dimensions, frame rate and whether it has audio.</summary>
  private static async Task<Probe> ProbeAsync(Uri url)
  {
    return Describe(await FFProbe.AnalyseAsync(url), url.ToString());
  }

  /// <summary>Probes a local file for the primary video stream's true pixel dimensions, frame rate and whether it has audio.</summary>
  private static async Task<Probe> ProbeAsync(string localPath)
  {
    return Describe(await FFProbe.AnalyseAsync(localPath), localPath);
  }

  private static Probe Describe(FFMpegCore.IMediaAnalysis analysis, string what)
  {
    var video = analysis.PrimaryVideoStream;
    if (video is null || video.Width <= 0 || video.Height <= 0)
      throw new InvalidOperationException($"pip: source has no usable video stream ({what})");

    return new Probe(video.Width, video.Height, analysis.AudioStreams.Count > 0, analysis.Duration.TotalSeconds, video.FrameRate);
  }

  /// <summary>What one finished render comes back as, and what the upload that follows it works from.</summary>
  public record PipResult(string OutputPath, long FileSizeBytes, double DurationSeconds, int Width, int Height);

  /// <summary>What ffprobe says about a source.</summary>
  private sealed record Probe(int Width, int Height, bool HasAudio, double DurationSeconds, double Fps);

  /// <summary>What is worked out for a segment before it is rendered: how the main fits, where the inset sits, and its audio.</summary>
  private sealed record Prepared(PipRenderRules.FrameFit Fit, PipRenderRules.InsetPlacement? Inset, PipRenderRules.SegmentAudio Audio);

  /// <summary>
  /// One render's files and process, owned together. Paths come from Guid.NewGuid — never from
  /// the URLs or anything else an operator or the network supplies.
  /// </summary>
  private sealed class Job
  {
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "WelmeTor", "pip");
    private readonly string _ffmpegPath = VideoBufferServiceBase.FindFfmpegPath();

    public string WorkDir { get; }
    public string OutputPath { get; }

    public Job()
    {
      // One Guid names both the work directory and the output, so concurrent jobs never collide.
      var id = Guid.NewGuid().ToString("N");
      WorkDir = Path.Combine(Root, "job_" + id);
      Directory.CreateDirectory(WorkDir);
      OutputPath = Path.Combine(Root, "pip_" + id + ".mp4");
    }

    /// <summary>
    /// Copies the shipped caption typeface into the work directory, where the graph can name
    /// it without a path. Returns the file name, or null when the typeface is missing — which
    /// is logged: every caption would then ship without its words.
    /// </summary>
    public string? StageFont()
    {
      var source = ShippedFontPath;
      if (!File.Exists(source))
      {
        App.Log("BuildWorker", $"pip: caption font missing at {source} — rendering without captions");
        return null;
      }

      File.Copy(source, Path.Combine(WorkDir, "caption-font.ttf"), overwrite: true);
      return "caption-font.ttf";
    }

    /// <summary>
    /// Writes one segment's caption where the graph will look for it.
    /// Returns whether that segment carries words at all.
    /// </summary>
    public bool WriteCaption(int index, string? caption)
    {
      var text = PipRenderRules.NormalizeCaption(caption);
      if (text is null) return false;

      File.WriteAllText(Path.Combine(WorkDir, PipRenderRules.CaptionFileName(index)), text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
      return true;
    }

    /// <summary>Writes an ffmpeg filter_complex_script into the work directory.</summary>
    public void WriteGraph(string name, string graph)
    {
      File.WriteAllText(Path.Combine(WorkDir, name), graph, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>Runs ffmpeg in the job's work directory, watching its stderr in bounded memory, holding its process in the shared job object.</summary>
    public async Task<(int exit, string stderr)> RunFfmpegAsync(string args, CancellationToken ct)
    {
      var psi = new ProcessStartInfo
      {
        FileName = _ffmpegPath,
        Arguments = args,
        WorkingDirectory = WorkDir,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        RedirectStandardInput = true
      };

      using var process = new Process { StartInfo = psi };

      // stderr is drained continuously so a full pipe cannot stall ffmpeg; only the
      // last 30 lines are kept for the error message.
      var tail = new Queue<string>();
      process.ErrorDataReceived += (_, e) =>
      {
        if (e.Data is null) return;
        lock (tail) { tail.Enqueue(e.Data); while (tail.Count > 30) tail.Dequeue(); }
      };

      process.Start();

      FfmpegJobObject.AssignProcess(process);
      process.BeginErrorReadLine();

      // A user cancel comes back out as OperationCanceledException; a timeout comes
      // back as exit -1.
      using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      timeoutCts.CancelAfter(Timeout);
      try
      {
        await process.WaitForExitAsync(timeoutCts.Token);
      }
      catch (OperationCanceledException)
      {
        try { process.Kill(entireProcessTree: true); } catch { }

        if (ct.IsCancellationRequested) throw;
        return (-1, "timeout");
      }

      string stderr;
      lock (tail) { stderr = string.Join(" | ", tail); }

      return (process.ExitCode, stderr);
    }

    public void DeleteWorkDir()
    {
      try { Directory.Delete(WorkDir, recursive: true); } catch { }
    }
  }

  /// <summary>Upload a finished PiP MP4 to a presigned URL (PUT, video/mp4 body).</summary>
  public static async Task UploadAsync(string uploadUrl, string filePath, CancellationToken ct)
  {
    using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    await using var fs = File.OpenRead(filePath);
    using var content = new StreamContent(fs);
    content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");

    using var resp = await client.PutAsync(uploadUrl, content, ct);

    if (!resp.IsSuccessStatusCode)
    {
      var body = await resp.Content.ReadAsStringAsync(ct);
      throw new HttpRequestException($"pip upload failed: HTTP {(int)resp.StatusCode}: {body}");
    }
  }
}
