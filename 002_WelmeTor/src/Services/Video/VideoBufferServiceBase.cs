/*
 * Finds the ffmpeg, ffprobe and patched GPU ffmpeg binaries and runs a command to completion with
 * a timeout. The finders search the app folder, then its ffmpeg subfolder, then each PATH entry.
 * RunAsync starts the process, assigns it to FfmpegJobObject, drains both output streams and
 * returns a tuple instead of throwing when it times out or is cancelled.
 */
using System.Diagnostics;

namespace WelmeTor.Services.Video;

/// <summary>Where the ffmpeg binaries are found: beside the app (or its <c>ffmpeg</c>
/// folder), else on the PATH.</summary>
public abstract class VideoBufferServiceBase
{
    public static string FindFfmpegPath() => FindBinary("ffmpeg");

    public static string FindFfprobePath() => FindBinary("ffprobe");

    /// <summary>The patched build used for GPU screen capture, or null when it isn't installed.</summary>
    public static string? FindPatchedFfmpegPath()
    {
        // Only the gpu-ffmpeg folder is searched; there is no PATH fallback, so a missing file
        // gives null.
        var path = Path.Combine(AppContext.BaseDirectory, "gpu-ffmpeg", ExeName("ffmpeg"));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// ".exe" is appended only on Windows.
    /// </summary>
    private static string ExeName(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    private static string FindBinary(string name)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "ffmpeg") })
        {
            var path = Path.Combine(dir, ExeName(name));
            if (File.Exists(path)) return path;
        }
        // Quotes around PATH entries are removed, and an entry that Path.Combine rejects with
        // ArgumentException is skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try
            {
                var path = Path.Combine(dir.Trim('"'), ExeName(name));
                if (File.Exists(path)) return path;
            }
            catch (ArgumentException) { }
        }
        // When nothing is found the bare name is returned, so Process.Start gets the plain name to
        // resolve at launch.
        return ExeName(name);
    }

    /// <summary>Runs an ffmpeg/ffprobe command to completion and returns its exit code and output.</summary>
    internal static async Task<(int Exit, string StdOut, string StdErr)> RunAsync(string exe, string args,
        TimeSpan timeout, CancellationToken ct = default)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }
        };
        process.Start();
        FfmpegJobObject.AssignProcess(process);
        // Both streams are read before the wait so that a full pipe buffer cannot stall the child
        // while it waits for a reader.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // The linked source fires on either the caller's token or the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try { await process.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Both causes end the same way: the whole process tree is killed and (-1, "", "timed
            // out") is returned.
            try { process.Kill(true); } catch { }
            return (-1, "", "timed out");
        }
        // The output is awaited only after exit, when both reads can finish.
        return (process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }
}
