namespace WelmeTor.Services.Video;

/// <summary>One source's clip: the saved file, or why there is none
/// (e.g. <c>capture_in_flight</c>, <c>no_segments</c>).</summary>
public sealed record VideoCaptureOutcome(string? Path, string? FailureReason = null)
{
    public static VideoCaptureOutcome Saved(string path) => new(path);
    public static VideoCaptureOutcome Failed(string reason) => new(null, reason);
}
