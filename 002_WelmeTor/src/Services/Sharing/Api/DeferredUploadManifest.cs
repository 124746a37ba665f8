/*
 * Describes one deferred share as a JSON document, with each property mapped to a fixed snake_case
 * key by its JsonPropertyName attribute. Scalar fields hold the share's metadata, and three
 * descriptor lists name the spool files that hold its bodies. MemberwiseCopy gives a shallow copy
 * whose lists can be replaced without touching the source. AllSpoolFiles walks those three lists
 * to yield every referenced file name.
 */
namespace WelmeTor.Services.Sharing.Api;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The on-disk form of one deferred share (schema 1): everything needed to rebuild the ShareRequest itself
/// without a running process.
/// Body bytes live as spool files beside the manifest; the manifest only names them.
/// </summary>
public sealed class DeferredUploadManifest
{
    /// <summary>
    /// Set to 1 by the initializer, so a JSON document with no "schema" key still reads back as
    /// schema 1.
    /// </summary>
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("enqueued_at")]
    public DateTime EnqueuedAtUtc { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("game_type")]
    public string? GameType { get; set; }

    [JsonPropertyName("league_night")]
    public string? LeagueNight { get; set; }

    [JsonPropertyName("course_name")]
    public string? CourseName { get; set; }

    [JsonPropertyName("player_names")]
    public string? PlayerNames { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("guest_ids")]
    public List<int>? GuestIds { get; set; }

    [JsonPropertyName("hole")]
    public int? HoleNumber { get; set; }

    [JsonPropertyName("hole_shot")]
    public int? ShotNumber { get; set; }

    [JsonPropertyName("player")]
    public string? ActivePlayerName { get; set; }

    [JsonPropertyName("player_slot")]
    public int? ActivePlayerSlot { get; set; }

    [JsonPropertyName("trigger_code")]
    public string? TriggerCode { get; set; }

    [JsonPropertyName("trigger_reason")]
    public string? TriggerReason { get; set; }

    [JsonPropertyName("shot_id")]
    public string? ShotId { get; set; }

    [JsonPropertyName("round_id")]
    public int? RoundId { get; set; }

    [JsonPropertyName("source_round_id")]
    public string? SourceRoundId { get; set; }

    [JsonPropertyName("capture_id")]
    public string? CaptureId { get; set; }

    [JsonPropertyName("global_shot")]
    public int? GlobalShot { get; set; }

    [JsonPropertyName("round_order")]
    public int? RoundOrder { get; set; }

    [JsonPropertyName("matched_rules")]
    public List<string>? MatchedRules { get; set; }

    [JsonPropertyName("title")]
    public string? ShotTitle { get; set; }

    /// <summary>
    /// Not nullable, so a missing "hole_shot"-style omission of this key deserializes as false.
    /// </summary>
    [JsonPropertyName("shot_unbound")]
    public bool ShotUnbound { get; set; }

    /// <summary>
    /// These three lists start empty, so a fresh manifest, or JSON that omits the key, yields an
    /// empty list rather than null.
    /// </summary>
    [JsonPropertyName("videos")]
    public List<DeferredVideoDescriptor> Videos { get; set; } = new List<DeferredVideoDescriptor>();

    [JsonPropertyName("screenshots")]
    public List<DeferredScreenshotDescriptor> Screenshots { get; set; } = new List<DeferredScreenshotDescriptor>();

    [JsonPropertyName("artifacts")]
    public List<DeferredArtifactDescriptor> Artifacts { get; set; } = new List<DeferredArtifactDescriptor>();

    /// <summary>Shallow copy for the partial-drain subset manifest.</summary>
    internal DeferredUploadManifest MemberwiseCopy()
    {
        // The copy is shallow: lists and descriptors are shared with the original. Assigning a new
        // list to the copy is isolated, but editing a shared list in place changes both.
        return (DeferredUploadManifest)MemberwiseClone();
    }

    /// <summary>Every spool file name the manifest references - presence checking and the age-sweep summary.</summary>
    public IEnumerable<string> AllSpoolFiles()
    {
        // The result is lazy, in the order videos, screenshots, artifacts, and keeps duplicates.
        // It reads the lists at enumeration time, not when called.
        return Videos.Select(v => v.File)
            .Concat(Screenshots.Select(s => s.File))
            .Concat(Artifacts.Select(a => a.File));
    }
}
