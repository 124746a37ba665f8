/*
 * Describes a named settings profile as JSON: $-prefixed metadata plus raw game and graphics
 * key/value maps.
 */
using System.Text.Json.Serialization;

namespace GspTools.Core.Services;

public class SettingsProfile
{
    [JsonPropertyName("$profile")]
    public string Name { get; set; } = "";

    [JsonPropertyName("$date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("$description")]
    public string? Description { get; set; }

    /// <summary>
    /// The values are untyped, and the dictionary type fits ApplyGameData's fields parameter
    /// directly.
    /// </summary>
    [JsonPropertyName("Game_s")]
    public Dictionary<string, object> GameSettings { get; set; } = new();

    [JsonPropertyName("Graphics_s")]
    public Dictionary<string, object> GraphicsSettings { get; set; } = new();
}
