using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelmeTor.Services.Video
{
    /// <summary>One candidate's measured result. fps/ms are null unless available is true.</summary>
    /// <param name="Encoder">Candidate name (e.g. "h264_nvenc").</param>
    /// <param name="Available">Whether this candidate worked at all on this hardware.</param>
    /// <param name="Fps">Measured throughput in frames per second; null when unavailable.</param>
    /// <param name="Ms">Wall-clock milliseconds for the measured run; null when unavailable.</param>
    public sealed record EncoderResult(
        [property:JsonPropertyName("encoder")] string Encoder,
        [property:JsonPropertyName("available")] bool Available,
        [property:JsonPropertyName("fps")] double? Fps = null,
        [property:JsonPropertyName("ms")] long? Ms = null);

    /// <summary>The encoder-benchmark.json cache shape: result cached per hardware fingerprint.</summary>
    /// <param name="Fingerprint">Hardware fingerprint this result was measured against.</param>
    /// <param name="MeasuredAt">UTC timestamp (ISO 8601 via WireTime).</param>
    /// <param name="Results">Per-candidate results.</param>
    /// <param name="MeasuredUnderLoad">True when measured while production ran; such results are not cached.</param>
    public sealed record EncoderBenchmarkResult(
        [property:JsonPropertyName("fingerprint")] string Fingerprint,
        [property:JsonPropertyName("measured_at")] string MeasuredAt,
        [property:JsonPropertyName("results")] List<EncoderResult> Results,
        [property:JsonPropertyName("measured_under_load")] bool MeasuredUnderLoad = false);

    /// <summary>
    /// Short (~1s) measurement of encoder candidates: 1080p@30 with audio off.
    /// Cached in encoder-benchmark.json keyed by hardware fingerprint.
    /// </summary>
    public static class EncoderBenchmark
    {
        private static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelmeTor",
            "encoder-benchmark.json");

        private const int BenchmarkFrames = 120; // ~1s at 30fps
        private static readonly TimeSpan BenchmarkTimeout = TimeSpan.FromSeconds(30);
        private const string BenchmarkSource = "testsrc2=size=1920x1080:rate=30";

        /// <summary>
        /// Measures the candidates (skips the run and returns the cached result if the cached
        /// fingerprint still matches; force = always re-measure).
        /// </summary>
        /// <param name="ffmpegPath">Resolved ffmpeg executable path.</param>
        /// <param name="candidates">Encoder names to time (e.g. h264_nvenc, libx264).</param>
        /// <param name="force">True = always re-measure, ignoring the cache.</param>
        /// <param name="underLoad">True = measured while production ran; result marked MeasuredUnderLoad and never cached.</param>
        public static EncoderBenchmarkResult Run(string ffmpegPath, IEnumerable<string> candidates, bool force = false, bool underLoad = false)
        {
            string fingerprint = HardwareInventory.Current.Fingerprint;

            if (!force)
            {
                EncoderBenchmarkResult? cached = TryLoadCache();
                if (cached is not null && cached.Fingerprint == fingerprint)
                    return cached;
            }

            var results = new List<EncoderResult>();
            foreach (string candidate in candidates)
                results.Add(Measure(ffmpegPath, candidate));

            var result = new EncoderBenchmarkResult(fingerprint, WireTime.Iso(DateTime.UtcNow), results, underLoad);
            if (!underLoad)
                TrySaveCache(result);
            return result;
        }

        private static EncoderResult Measure(string ffmpegPath, string encoder)
        {
            try
            {
                // Reuse the normal arg builder, but force audio off: this is a
                // video-throughput probe, not a production recording command.
                string args = $"-hide_banner -loglevel error " +
                              $"-f lavfi -i \"{BenchmarkSource}\" -frames:v {BenchmarkFrames} " +
                              $"{HardwareEncoderProbe.BuildH264EncoderArgs(encoder, 70, "high", false)} " +
                              $"-f null -";

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                var sw = Stopwatch.StartNew();
                process.Start();
                FfmpegJobObject.AssignProcess(process);
                // Drain both pipes off-thread: a stderr-only read while stdout is redirected
                // risks a pipe-buffer deadlock on a chatty ffmpeg.
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit((int)BenchmarkTimeout.TotalMilliseconds))
                {
                    try { process.Kill(); } catch { }
                    return new EncoderResult(encoder, Available: false);
                }
                sw.Stop();

                if (process.ExitCode != 0)
                    return new EncoderResult(encoder, Available: false);

                long ms = Math.Max(1, sw.ElapsedMilliseconds);
                double fps = Math.Round(BenchmarkFrames / (ms / 1000.0), 1);
                return new EncoderResult(encoder, Available: true, Fps: fps, Ms: ms);
            }
            catch
            {
                return new EncoderResult(encoder, Available: false);
            }
        }

        private static EncoderBenchmarkResult? TryLoadCache()
        {
            try
            {
                if (!File.Exists(CachePath))
                    return null;
                string json = File.ReadAllText(CachePath);
                return JsonSerializer.Deserialize<EncoderBenchmarkResult>(json);
            }
            catch
            {
                return null;
            }
        }

        private static void TrySaveCache(EncoderBenchmarkResult result)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                string json = JsonSerializer.Serialize(result);
                File.WriteAllText(CachePath, json);
            }
            catch { /* cache write is best-effort */ }
        }
    }
}
