using System.Text.Json.Serialization;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>One deferred clip in a <see cref="DeferredUploadManifest"/>: its spool file and how it is described.</summary>
public sealed class DeferredVideoDescriptor
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("client_media_id")] public string? ClientMediaId { get; set; }
    [JsonPropertyName("source_type")] public string? SourceType { get; set; }
    [JsonPropertyName("source_stable_ids")] public List<string>? SourceStableIds { get; set; }
    [JsonPropertyName("source_device_name")] public string? SourceDeviceName { get; set; }
}
