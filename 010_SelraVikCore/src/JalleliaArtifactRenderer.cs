/*
 * Encodes a frame sequence into a looping animated WebP by running ffmpeg as a child process. The
 * argument string comes from BuildArgs at the contract's playback rate. RenderAsync waits up to 60
 * seconds for the process to exit and keeps only the last 30 stderr lines for the failure log. It
 * returns the output path on success and null on timeout, non-zero exit, missing output or any
 * other exception. Cancellation by the caller is rethrown, not reported as a failure.
 */
using System.Diagnostics;
using System.Globalization;

namespace SelraVik.Core;

public static class JalleliaArtifactRenderer
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    private const int StderrRingLines = 30;

    public static string BuildArgs(string inputPattern, string outputPath, int quality, bool denoise, double fps)
    {
        // Invariant culture keeps a decimal point in the numbers, so ffmpeg never receives "12,5"
        // for a frame rate of 12.5; "0.###" prints 30 as "30" and 29.97 as "29.97".
        var inv = CultureInfo.InvariantCulture;
        string filters = denoise ? " -vf " + JalleliaArtifactContract.Denoise : "";
        return $"-hide_banner -nostdin -y -framerate {fps.ToString("0.###", inv)} -i \"{inputPattern}\"{filters} " +
               $"-c:v libwebp_anim -loop 0 -q:v {quality.ToString(inv)} -an \"{outputPath}\"";
    }

    public static double DurationSeconds(int frameCount) => frameCount / JalleliaArtifactContract.PlaybackFps;

    public static async Task<string?> RenderAsync(
        JalleliaSequence sequence,
        string outputPath,
        int quality,
        bool denoise,
        string logCorrelationId,
        string ffmpegPath,
        Action<Process> assignToJobObject,
        CancellationToken ct = default)
    {
        string args = BuildArgs(sequence.Pattern, outputPath, quality, denoise, fps: JalleliaArtifactContract.PlaybackFps);

        var stderr = new Queue<string>(StderrRingLines);

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardInput = true // unused; keeps the child from inheriting anything of value
            };

            // Stderr lines arrive on another thread, so the queue is locked; once it holds more
            // than 30 lines, the oldest are dropped.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (stderr)
                {
                    stderr.Enqueue(e.Data);
                    while (stderr.Count > StderrRingLines) stderr.Dequeue();
                }
            };

            process.Start();
            // The process is handed to the caller's job object right after it starts; a null
            // delegate skips this step.
            assignToJobObject?.Invoke(process);
            process.BeginErrorReadLine();

            // The linked source cancels the wait when the caller cancels or after 60 seconds,
            // whichever comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(Timeout);

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill errors are ignored because the process may already have exited.
                try { process.Kill(entireProcessTree: true); } catch { }

                // The caller's token tells a shutdown apart from a timeout; a timeout is logged
                // and returns null.
                if (ct.IsCancellationRequested) throw; // service shutting down, not a render failure

                JalleliaLog.Error("Jallelia", $"[{logCorrelationId}] render timed out after {Timeout.TotalSeconds:F0}s");
                return null;
            }

            // A zero exit code alone is not trusted, so a missing output file also counts as a
            // failure.
            if (process.ExitCode != 0 || !File.Exists(outputPath))
            {
                string tail;
                lock (stderr) tail = string.Join(" | ", stderr);
                JalleliaLog.Error("Jallelia", $"[{logCorrelationId}] render failed (exit {process.ExitCode}): {tail}");
                return null;
            }

            return outputPath;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            JalleliaLog.Error("Jallelia", $"[{logCorrelationId}] render threw: " + ex.Message);
            return null;
        }
    }
}
