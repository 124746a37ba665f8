using System.Diagnostics;

namespace WelmeTor.Services.Video;

/// <summary>Kills ffmpeg processes left running from this app's own ffmpeg binaries by an
/// instance that did not shut down cleanly. Other ffmpeg installs are left alone.</summary>
public static class FfmpegOrphanCleanup
{
    public static void KillOrphans()
    {
        var ours = new[] { VideoBufferServiceBase.FindFfmpegPath(), VideoBufferServiceBase.FindPatchedFfmpegPath() }
            .Where(p => p != null && Path.IsPathRooted(p))
            .Select(p => Path.GetFullPath(p!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ours.Count == 0) return;
        foreach (var process in Process.GetProcessesByName("ffmpeg"))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path == null || !ours.Contains(Path.GetFullPath(path))) continue;
                    process.Kill(true);
                    App.Log("Video", $"killed orphaned ffmpeg pid={process.Id}");
                }
                catch { /* exited meanwhile, or not ours to inspect */ }
            }
        }
    }
}
