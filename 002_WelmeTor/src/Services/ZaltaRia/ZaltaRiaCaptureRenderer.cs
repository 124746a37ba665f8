using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services.ZaltaRia;

/// <summary>
/// Encodes one emitted row out of the spool into a WebP still.
///
/// The body is raw packed pixels behind no header at all, so every field ffmpeg
/// needs comes from the row and none of it from the file — which is also why the
/// bytes-on-disk check is load-bearing: a size mismatch is a capacity failure,
/// not something to guess around.
/// </summary>
public static class ZaltaRiaCaptureRenderer
{
    /// <summary>Upper bound on a single ffmpeg encode.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int StderrRingLines = 20;

    /// The pixel_format option this bytes-per-pixel implies, or null for a layout
    /// this build has no honest decode for.
    public static string? PixelFormat(int bytesPerPixel) => bytesPerPixel switch
    {
        4 => "rgba",
        3 => "rgb24",
        1 => "gray",
        _ => null,
    };

    /// <summary>
    /// A positive height in the row marks a bottom-up source, which is flipped; a
    /// negative height is already top-down.
    /// </summary>
    public static bool NeedsFlip(int height) => height > 0;

    /// <summary>The full argv, for the encode log and for parity tests without ffmpeg present.</summary>
    public static string BuildArgs(string binPath, string outputPath, int width, int height,
        string pixelFormat, bool lossless, int quality)
    {
        // Invariant, like every other number in this argv: a comma decimal point under a
        // non-invariant locale would otherwise reach ffmpeg as an un-parseable option.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var vf = NeedsFlip(height) ? " -vf vflip" : "";
        var q = lossless ? "" : $" -q:v {quality.ToString(ci)}";
        return $"-hide_banner -y -f rawvideo -pix_fmt {pixelFormat} " +
               $"-s {Math.Abs(width).ToString(ci)}x{Math.Abs(height).ToString(ci)} " +
               $"-i \"{binPath}\"{vf} -frames:v 1 " +
               $"-c:v libwebp -lossless {(lossless ? "1" : "0")}{q} -an \"{outputPath}\"";
    }

    /// <summary>
    /// Encode one row. Returns null when the row cannot be honestly decoded — unsupported
    /// bytes per pixel, or an on-disk body that does not hold width x height x bpp — so a
    /// miss never becomes a wrong image.
    /// </summary>
    public static async Task<RenderedCapture?> RenderAsync(
        ZaltaRiaSpoolRow row, string binPath, string wireKind, string outputPath,
        string ffmpegPath, Action<Process>? assignToJobObject, CancellationToken ct = default)
    {
        var pix = PixelFormat(row.BytesPerPixel);
        if (pix is null)
        {
            App.LogError("ZaltaRiaCapture",
                $"[{row.Session}#{row.ShotSeq}] {wireKind}: {row.BytesPerPixel} bytes per pixel is not a layout " +
                $"this build can decode — dropped rather than guessed");
            return null;
        }

        // Capacity belongs to the emitted row: width x height x bpp, never "rest of file".
        var width = Math.Abs(row.Width);
        var height = Math.Abs(row.Height);
        var expected = (long)width * height * row.BytesPerPixel;
        long actual;
        try { actual = new FileInfo(binPath).Length; }
        catch (Exception ex)
        {
            App.LogError("ZaltaRiaCapture", $"[{row.Session}#{row.ShotSeq}] {wireKind}: {ex.Message}");
            return null;
        }
        if (actual != expected)
        {
            App.LogError("ZaltaRiaCapture",
                $"[{row.Session}#{row.ShotSeq}] {wireKind}: {actual} bytes on disk against " +
                $"{width}x{height}x{row.BytesPerPixel} = {expected} — dropped");
            return null;
        }

        var lossless = ZaltaRiaCaptureContract.IsLossless(wireKind);
        var args = BuildArgs(binPath, outputPath, row.Width, row.Height, pix, lossless, quality: 90);
        var stderr = new Queue<string>(StderrRingLines);

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            using var process = new Process { StartInfo = psi };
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
            assignToJobObject?.Invoke(process);
            process.BeginErrorReadLine();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(Timeout);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Only the timeout is ours to report; a caller cancellation propagates as such.
                try { process.Kill(entireProcessTree: true); } catch { }
                if (ct.IsCancellationRequested) throw;
                App.LogError("ZaltaRiaCapture",
                    $"[{row.Session}#{row.ShotSeq}] {wireKind}: encode timed out after {Timeout.TotalSeconds:F0}s");
                return null;
            }

            if (process.ExitCode != 0 || !System.IO.File.Exists(outputPath))
            {
                string tail;
                lock (stderr) tail = string.Join(" | ", stderr);
                App.LogError("ZaltaRiaCapture",
                    $"[{row.Session}#{row.ShotSeq}] {wireKind}: encode failed (exit {process.ExitCode}): {tail}");
                return null;
            }

            return new RenderedCapture(wireKind, outputPath, width, height);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.LogError("ZaltaRiaCapture", $"[{row.Session}#{row.ShotSeq}] {wireKind}: encode threw: {ex.Message}");
            return null;
        }
    }
}
