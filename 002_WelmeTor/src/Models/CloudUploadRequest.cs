/*
 * Immutable bundle of everything one upload needs, built with init-only properties; the settings
 * and screenshot format must be set when it is created.
 */
namespace WelmeTor.Models;

public class CloudUploadRequest
{
    public required CloudStorageSettings CloudSettings { get; init; }
    public required string ScreenshotFormat { get; init; }
    public string? GameType { get; init; }
    public string? LeagueNight { get; init; }
    public string? CourseName { get; init; }
    public string? PlayerNames { get; init; }
    public string? Notes { get; init; }
    public byte[]? ScreenshotBytes { get; init; }
    public string? ScreenshotContentType { get; init; }
    public string? ScreenVideoFilePath { get; init; }
    public string? CameraVideoFilePath { get; init; }
    public BrandingSettings? Branding { get; init; }

    /// <summary>
    /// Only the screen video path decides the mode; a camera path alone leaves this false.
    /// </summary>
    public bool IsVideoMode => ScreenVideoFilePath != null;
}
