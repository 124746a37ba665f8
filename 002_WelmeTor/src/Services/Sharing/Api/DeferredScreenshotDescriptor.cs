using System.Text.Json.Serialization;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>One deferred screenshot in a <see cref="DeferredUploadManifest"/>.</summary>
public sealed class DeferredScreenshotDescriptor
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("client_media_id")] public string? ClientMediaId { get; set; }
    [JsonPropertyName("format")] public string? Format { get; set; }
    [JsonPropertyName("content_type")] public string? ContentType { get; set; }
    [JsonPropertyName("source_stable_ids")] public List<string>? SourceStableIds { get; set; }
    [JsonPropertyName("source_device_name")] public string? SourceDeviceName { get; set; }
}
