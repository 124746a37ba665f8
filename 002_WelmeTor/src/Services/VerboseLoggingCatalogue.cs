/*
 * Holds the fixed menus for verbose logging: a list of categories and a list of durations, each
 * entry keyed by the string sent to the service. Both lists and the default are built once, when
 * the class is first used. The default duration is read from the duration list while it is being
 * set up, so that list must be built first. Incoming category keys are checked against the
 * category list by exact key.
 */
namespace WelmeTor.Services;

/// <summary>
/// The verbose-logging categories and durations offered as rows, each
/// identified by the key sent to the service. The default duration is 24h.
/// </summary>
public static class VerboseLoggingCatalogue
{
    /// <summary>
    /// Entries keep their declared order. Keys are compared exactly and case-sensitively, so a key
    /// is matched only when written as it appears here, such as "clip_pipeline".
    /// </summary>
    public static IReadOnlyList<Category> Categories { get; } =
    [
        new(
            Key: "clip_pipeline",
            Label: "Clip pipeline",
            Description: "Segment collection, concat, gap padding, and trim math — for diagnosing missing or malformed clips."),
        new(
            Key: "ffmpeg",
            Label: "FFmpeg lifecycle",
            Description: "ffmpeg process exits, stderr ring buffer, and restart backoff — for diagnosing recording-process failures."),
        new(
            Key: "auto_trigger",
            Label: "Auto-trigger",
            Description: "Shot-rule matches, pre/post-roll math, and the silent-vs-preview path — for diagnosing auto-captured clips."),
        new(
            Key: "upload",
            Label: "Upload",
            Description: "Recording creation, presigned URLs, and share-link generation — for diagnosing upload and sharing failures."),
        new(
            Key: "round_lifecycle",
            Label: "Round lifecycle",
            Description: "Round detection, player resolve, and guest enrollment — for diagnosing round and roster issues."),
        new(
            Key: "heartbeat",
            Label: "Heartbeat / settings sync",
            Description: "Per-minute heartbeat, settings-hash diff, and applied config — for diagnosing why a bay isn't picking up config changes."),
        new(
            Key: "bookings",
            Label: "Bookings",
            Description: "Booking activate/deactivate/violation and sim-lock state — for diagnosing booking-lock and reservation issues."),
        new(
            Key: "course_render",
            Label: "Course render",
            Description: "Thumbnail pipeline, viewer-bundle fetch, and course catalog — for diagnosing course rendering."),
        new(
            Key: "update",
            Label: "Auto-update",
            Description: "Update check, download, and install — for diagnosing the background updater."),
        new(
            Key: "booking_sync",
            Label: "Booking sync",
            Description: "Vendor poll schedule, per-page fetches and uploads — for diagnosing a booking-sync agent's tee-sheet polling."),
        new(
            Key: "jallelia",
            Label: "Jallelia artifacts",
            Description: "Launch-monitor burst capture, render plan, and which artifact bound to which shot — for diagnosing missing or mis-attached Club Optix imagery."),
    ];

    /// <summary>
    /// Seconds are computed in int arithmetic; the largest, 1w, is 60*60*24*7 = 604800, well within
    /// range. Static initializers run in textual order, so this list must stay above
    /// DefaultDuration. If this list were empty, DefaultDuration's Durations[^1] fallback would
    /// throw when the class is first used.
    /// </summary>
    public static IReadOnlyList<Duration> Durations { get; } =
    [
        new(Key: "30m", Label: "30 minutes", Seconds: 30 * 60),
        new(Key: "1h", Label: "1 hour", Seconds: 60 * 60),
        new(Key: "4h", Label: "4 hours", Seconds: 60 * 60 * 4),
        new(Key: "8h", Label: "8 hours", Seconds: 60 * 60 * 8),
        new(Key: "24h", Label: "24 hours", Seconds: 60 * 60 * 24),
        new(Key: "72h", Label: "3 days", Seconds: 60 * 60 * 24 * 3),
        new(Key: "1w", Label: "1 week", Seconds: 60 * 60 * 24 * 7),
    ];

    /// <summary>24h when the catalogue has one — the last duration otherwise.</summary>
    public static Duration DefaultDuration { get; } =
        Durations.FirstOrDefault(d => d.Key == "24h") ?? Durations[^1];

    /// <summary>
    /// A linear scan with ordinal, case-sensitive equality and no trimming. "FFmpeg" or " ffmpeg"
    /// returns false, and so does a null key, since no category key is null.
    /// </summary>
    public static bool IsKnownCategory(string key)
        => Categories.Any(c => c.Key == key);

    /// <summary>One verbose-logging category (clip pipeline; FFmpeg lifecycle…).</summary>
    public sealed record Category(string Key, string Label, string Description);

    /// <summary>One verbose-logging duration (30 minutes; 1 hour; 24 hours…).</summary>
    public sealed record Duration(string Key, string Label, int Seconds);
}
