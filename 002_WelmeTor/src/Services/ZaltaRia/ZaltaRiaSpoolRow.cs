using System.Text.Json.Serialization;

namespace WelmeTor.Services.ZaltaRia;

/// <summary>
/// One emitted row of the capture spool, read from its <c>.json</c> descriptor; the
/// pixel body is the <c>.bin</c> file of the same name. A positive height marks a
/// bottom-up body.
/// </summary>
public sealed record ZaltaRiaSpoolRow(
    [property: JsonPropertyName("session")] string Session,
    [property: JsonPropertyName("shot_seq")] int ShotSeq,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("bytes_per_pixel")] int BytesPerPixel,
    [property: JsonPropertyName("ball_speed_mps")] float? BallSpeedMps = null,
    [property: JsonPropertyName("club_speed_mps")] float? ClubSpeedMps = null);
