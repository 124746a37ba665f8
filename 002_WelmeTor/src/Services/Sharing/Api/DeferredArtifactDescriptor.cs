using System.Text.Json.Serialization;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>One deferred launch-monitor artifact in a <see cref="DeferredUploadManifest"/>.</summary>
public sealed class DeferredArtifactDescriptor
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("client_media_id")] public string? ClientMediaId { get; set; }
    [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
    [JsonPropertyName("mime_type")] public string MimeType { get; set; } = "";
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("duration_seconds")] public double? DurationSeconds { get; set; }
    [JsonPropertyName("expected_kinds")] public List<string>? ExpectedKinds { get; set; }
}
