using System.Text.Json;

namespace WelmeTor.Services.Video;

/// <summary>
/// Picks the H.264 encoder from the encoder benchmark: the working hardware encoders,
/// fastest first, then libx264, which always stands last as the fallback.
/// </summary>
public static class HardwareEncoderProbe
{
    public const string Software = "libx264";
    public static readonly string[] Candidates = ["h264_nvenc", "h264_qsv", "h264_amf", Software];

    private static readonly object Gate = new();
    private static EncoderBenchmarkResult? _benchmark;

    /// <summary>The last benchmark, or null when none ran yet.</summary>
    public static EncoderBenchmarkResult? Benchmark { get { lock (Gate) return _benchmark; } }

    /// <summary>Runs the benchmark now, ignoring the cache.</summary>
    public static EncoderBenchmarkResult Rerun(bool underLoad)
    {
        var result = EncoderBenchmark.Run(VideoBufferServiceBase.FindFfmpegPath(), Candidates, force: true, underLoad: underLoad);
        lock (Gate) _benchmark = result;
        return result;
    }

    private static EncoderBenchmarkResult EnsureBenchmark()
    {
        lock (Gate)
        {
            return _benchmark ??= EncoderBenchmark.Run(VideoBufferServiceBase.FindFfmpegPath(), Candidates);
        }
    }

    public static IReadOnlyList<string> GetH264EncoderOrder() => OrderFrom(EnsureBenchmark());

    /// <summary>The order a benchmark gives: available hardware encoders by measured fps, then libx264.</summary>
    public static IReadOnlyList<string> OrderFrom(EncoderBenchmarkResult benchmark) =>
        benchmark.Results
            .Where(r => r.Available && IsHardwareEncoder(r.Encoder))
            .OrderByDescending(r => r.Fps ?? 0)
            .Select(r => r.Encoder)
            .Append(Software)
            .ToList();

    public static string GetPreferredH264Encoder() => GetH264EncoderOrder()[0];

    public static bool IsHardwareEncoder(string encoder) => !string.Equals(encoder, Software, StringComparison.OrdinalIgnoreCase);

    /// <summary>The encoders to try after <paramref name="current"/> failed, in order.</summary>
    public static IEnumerable<string> FallbacksAfter(string current)
    {
        var order = GetH264EncoderOrder();
        var index = order.ToList().FindIndex(e => string.Equals(e, current, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? order.Where(IsHardwareEncoder).Append(Software).Distinct().Where(e => e != current) : order.Skip(index + 1);
    }

    private static readonly string[] OpenFailureMarkers =
    [
        "OpenEncodeSessionEx failed", "No capable devices found", "No NVENC capable devices",
        "Cannot load nvcuda", "Error while opening encoder", "Could not open encoder",
        "Error initializing output stream", "Failed to create encoder", "Error creating a MFX session",
        "Failed to initialise VAAPI", "AMF failed",
    ];

    /// <summary>Whether ffmpeg's stderr says the encoder could not open a session.</summary>
    public static bool LooksLikeEncoderOpenFailure(string? stderr) =>
        !string.IsNullOrEmpty(stderr) && OpenFailureMarkers.Any(m => stderr.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Maps OutputQuality (30–100) to a CRF-style value (35–10, lower is better).</summary>
    public static int QualityToCrf(int quality)
    {
        quality = Math.Clamp(quality, 30, 100);
        return (int)Math.Round(35 - (quality - 30) / 70.0 * 25);
    }

    /// <summary>ffmpeg output arguments for one H.264 encoder at a quality (30–100) and
    /// profile. With <paramref name="allowDefault"/>, a quality of 0 or less leaves the
    /// encoder's own rate control.</summary>
    public static string BuildH264EncoderArgs(string encoder, int quality, string preset, bool allowDefault)
    {
        var profile = string.IsNullOrEmpty(preset) ? "" : $" -profile:v {preset}";
        if (allowDefault && quality <= 0) return $"-c:v {encoder}{profile} -pix_fmt yuv420p";
        var q = QualityToCrf(quality);
        return encoder switch
        {
            "h264_nvenc" => $"-c:v h264_nvenc -preset p4 -rc vbr -cq {q} -b:v 0{profile}",
            "h264_qsv" => $"-c:v h264_qsv -global_quality {q}{profile}",
            "h264_amf" => $"-c:v h264_amf -rc cqp -qp_i {q} -qp_p {q}{profile}",
            _ => $"-c:v {encoder} -preset veryfast -crf {q}{profile} -pix_fmt yuv420p",
        };
    }

    /// <summary>The heartbeat's <c>video_encoders</c> block and its change key.</summary>
    public static (Dictionary<string, object> State, string Key) BuildVideoEncodersBlock()
    {
        var b = Benchmark;
        var state = new Dictionary<string, object>();
        if (b != null)
        {
            state["preferred"] = OrderFrom(b)[0];
            state["order"] = OrderFrom(b);
            state["benchmark"] = b;
        }
        return (state, JsonSerializer.Serialize(state));
    }
}
