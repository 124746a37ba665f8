/*
 * Builds the ffmpeg input arguments for recording an RTSP camera and supplies the label, temp
 * folder name, error prefix and fatal stderr patterns that the inherited buffering uses.
 * Credentials are merged into the URL by WithCredentials, which the static CaptureSnapshotAsync
 * also uses when it runs ffmpeg once through RunAsync to grab a single JPEG outside any recording.
 */
using WelmeTor.Helpers;

namespace WelmeTor.Services.Video;

/// <summary>
/// Records an RTSP camera into a rolling buffer. The camera's H.264 is copied as it
/// arrives; clips are scaled and re-encoded only at capture time.
/// </summary>
public sealed class RtspBufferService : FfmpegBufferServiceBase
{
    public string SourceLabel { get; init; } = "RTSP Camera";
    public bool ShareByDefault { get; init; } = true;
    public string RtspUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RecordAudio { get; set; }
    /// <summary>"camera" keeps the camera's timestamps; anything else stamps frames on arrival.</summary>
    public string FrameTiming { get; set; } = "arrival";

    public override string Label => SourceLabel;
    protected override string TempDirName => "rtsp_" + FileNameHelper.SanitizeFileName(SourceLabel);
    protected override string ErrorPrefix => "RTSP camera";
    protected override bool HasAudio => RecordAudio;
    protected override TimeSpan CollectSettle => TimeSpan.FromSeconds(2);

    protected override string[] FatalPatterns =>
    [
        "401 Unauthorized",
        "404 Not Found",
        "Connection refused",
        "No route to host",
        "Invalid data found when processing input"
    ];

    /// <summary>
    /// A URL that is empty or only whitespace counts as absent, so nothing is started.
    /// </summary>
    protected override bool CanStart() => !string.IsNullOrWhiteSpace(RtspUrl);

    protected override string BuildFfmpegInputArguments()
    {
        // Quotes are stripped after the credentials are merged so the URL cannot end the quoted -i
        // value early.
        var url = WithCredentials(RtspUrl, Username, Password).Replace("\"", string.Empty);
        // The match ignores case, so "Camera" also keeps the camera's timestamps; any other value,
        // empty included, adds wall-clock stamping.
        var timing = string.Equals(FrameTiming, "camera", StringComparison.OrdinalIgnoreCase)
            ? ""
            : "-use_wallclock_as_timestamps 1 ";
        var audio = HasAudio ? "-c:a aac -b:a 128k" : "-an";
        // Example with arrival timing and no audio: "-rtsp_transport tcp
        // -use_wallclock_as_timestamps 1 -fflags +genpts -i "url" -map 0:v:0 -c:v copy -an". The
        // trailing "?" on the audio map lets a stream without an audio track still start, while
        // video is always copied as it arrives.
        return $"-rtsp_transport tcp {timing}-fflags +genpts -i \"{url}\" -map 0:v:0{(HasAudio ? " -map 0:a:0?" : "")} -c:v copy {audio}";
    }

    /// <summary>Puts user and password into an RTSP URL that carries none.</summary>
    public static string WithCredentials(string url, string? username, string? password)
    {
        // The URL comes back unchanged when there is no username, when it is not an absolute URI,
        // or when it already carries user info, so existing credentials are never replaced.
        if (string.IsNullOrEmpty(username) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return url;
        // Escaping keeps characters such as '@' or ':' from ending the user info early: "p@ss"
        // becomes "p%40ss". A null password becomes an empty one.
        var builder = new UriBuilder(uri)
        {
            UserName = Uri.EscapeDataString(username),
            Password = Uri.EscapeDataString(password ?? string.Empty)
        };
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>One JPEG frame from the camera, or null when none came within 10 s.</summary>
    public static async Task<byte[]?> CaptureSnapshotAsync(string url, string? username, string? password, CancellationToken ct)
    {
        // A GUID in the name keeps concurrent snapshots from writing to the same file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"rtsp_snapshot_{Guid.NewGuid():N}.jpg");
        try
        {
            var input = WithCredentials(url, username, password).Replace("\"", string.Empty);
            // On timeout RunAsync returns exit -1, which leads to null below.
            var (exit, _, _) = await RunAsync(FindFfmpegPath(),
                $"-rtsp_transport tcp -i \"{input}\" -frames:v 1 -q:v 5 -f image2 \"{tempFile}\"",
                TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            // Needs a zero exit code and a file that exists and is not empty; anything less gives
            // null.
            return exit == 0 && File.Exists(tempFile) && new FileInfo(tempFile).Length > 0
                ? await File.ReadAllBytesAsync(tempFile, ct).ConfigureAwait(false)
                : null;
        }
        catch
        {
            // Any failure, cancellation included, is reported as no snapshot rather than thrown.
            return null;
        }
        finally
        {
            // The temp file is removed on every path, and an error while deleting it is ignored.
            try { File.Delete(tempFile); } catch { }
        }
    }
}
