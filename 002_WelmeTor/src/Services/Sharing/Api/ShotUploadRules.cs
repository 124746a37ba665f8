using WelmeTor.Models;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// The pure decisions that drive which media the shot (or remainder) upload
/// actually sends. No I/O, no UI, no network.
/// </summary>
public static class ShotUploadRules
{
    /// <summary>True when the request carries any media at all (the non-artifacts-only path).</summary>
    public static bool HasUploadableMedia(ShareRequest request) =>
        request.Screenshots.Count > 0 || request.VideoFiles.Count > 0 || request.Artifacts.Count > 0;

    /// <summary>
    /// True when the request is one a shotless (Jallelia-only) track queues:
    /// artifacts and no raster or video media.
    /// </summary>
    public static bool IsArtifactsOnly(ShareRequest request) =>
        request.Screenshots.Count == 0 && request.VideoFiles.Count == 0 && request.Artifacts.Count > 0;

    /// <summary>
    /// The number of files an upload will attempt: rasters plus videos plus the
    /// artifacts this wire actually sends, with Jallelia-kind artifacts counted
    /// only when the Jallelia wire is open (a retry with Jallelia off skips them).
    /// </summary>
    public static int AttemptedFileCount(ShareRequest request, bool jalleliaWireOpen) =>
        request.Screenshots.Count + request.VideoFiles.Count +
        request.Artifacts.Count(a => jalleliaWireOpen || !IsJalleliaKind(a.Kind));

    /// <summary>
    /// True when an upload that attempted files failed every one of them.
    /// Requires at least one attempted file: an upload that attempted none
    /// never counts as all failed.
    /// </summary>
    public static bool AllFailed(int attempted, int failed) => attempted > 0 && failed >= attempted;

    /// <summary>True for an artifact kind carrying the <c>jallelia_</c> prefix.</summary>
    public static bool IsJalleliaKind(string kind) => kind.StartsWith("jallelia_", StringComparison.Ordinal);

    /// <summary>
    /// The retryable remainder after a partial failure: the same metadata,
    /// carrying only the media parts whose upload failed, under the
    /// same capture id. Indices come from <see cref="FailedParts"/>; out-of-range
    /// or duplicate indices are the caller's bug, not defended against here.
    /// </summary>
    public static ShareRequest Remainder(ShareRequest request, FailedParts failed, string captureId) =>
        new()
        {
            GameType = request.GameType,
            LeagueNight = request.LeagueNight,
            CourseName = request.CourseName,
            PlayerNames = request.PlayerNames,
            Notes = request.Notes,
            GuestIds = request.GuestIds.ToList(),

            HoleNumber = request.HoleNumber,
            ShotNumber = request.ShotNumber,
            ActivePlayerName = request.ActivePlayerName,
            ActivePlayerSlot = request.ActivePlayerSlot,
            TriggerCode = request.TriggerCode,
            TriggerReason = request.TriggerReason,

            ShotId = request.ShotId,
            RoundId = request.RoundId,
            SourceRoundId = request.SourceRoundId,
            CaptureId = captureId ?? request.CaptureId,
            GlobalShot = request.GlobalShot,
            RoundOrder = request.RoundOrder,
            MatchedRules = request.MatchedRules,
            ShotTitle = request.ShotTitle,
            ShotUnbound = request.ShotUnbound,

            Screenshots = failed.Screenshots.Select(i => request.Screenshots[i]).ToList(),
            VideoFiles = failed.Videos.Select(i => request.VideoFiles[i]).ToList(),
            Artifacts = failed.Artifacts.Select(i => request.Artifacts[i]).ToList(),
        };
}

/// <summary>
/// Which media parts failed a partial upload, by index into the originating
/// request's lists, so <see cref="ShotUploadRules.Remainder"/> can rebuild a
/// retryable request. Indices keep their request order.
/// </summary>
public sealed record FailedParts(
    IReadOnlyList<int> Screenshots, IReadOnlyList<int> Videos, IReadOnlyList<int> Artifacts)
{
    public static readonly FailedParts None =
        new([], [], []);

    public bool IsEmpty => Screenshots.Count == 0 && Videos.Count == 0 && Artifacts.Count == 0;
}
