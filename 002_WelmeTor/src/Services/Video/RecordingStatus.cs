namespace WelmeTor.Services.Video;

/// <summary>A recording badge update: either one source's state or the global
/// started/stopped state, with an optional balloon.</summary>
public sealed record RecordingStatus(
    string? SourceLabel,
    SourceStatusKind? SourceKind,
    GlobalStatusKind? GlobalKind,
    string Message,
    string? BalloonTitle = null,
    string? BalloonMessage = null)
{
    public static RecordingStatus ForSource(string label, SourceStatusKind kind, string message,
        string? toastTitle = null, string? toastMessage = null) =>
        new(label, kind, null, message, toastTitle, toastMessage);

    public static RecordingStatus Global(GlobalStatusKind kind, string message) =>
        new(null, null, kind, message);
}
