namespace WelmeTor.Services.Video;

/// <summary>One source's pending clip from a capture: its label, the encode task and how
/// the clip is described when shared.</summary>
public sealed record CaptureResult(
    string Label,
    Task<VideoCaptureOutcome> Task,
    bool ShareByDefault,
    string SourceType,
    IReadOnlyList<string>? SourceStableIds,
    string? SourceDeviceName);
