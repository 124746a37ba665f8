/*
 * Settings for screen capture: a list of per-screen sources plus a defaults block, both created at
 * construction so neither is null. ScreenshotResult pairs a captured WPF BitmapSource with its
 * label, format and quality.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
#nullable enable
namespace WelmeTor.Models;
public class ScreenshotOptions
{
    public List<ScreenshotScreenSource> Sources { get; set; } = new();
    public ScreenshotScreenDefaults Defaults { get; set; } = new();
}
public class ScreenshotScreenDefaults
{
    public bool Enabled { get; set; } = true;
    public bool ShareByDefault { get; set; } = true;
    public string Format { get; set; } = "png";
    public int OutputQuality { get; set; } = 90;
    public string OutputSize { get; set; } = "Native";
}
public class ScreenshotScreenSource
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool ShareByDefault { get; set; } = true;
    public string DeviceName { get; set; } = "";
    public string Format { get; set; } = "png";
    public int OutputQuality { get; set; } = 90;
    public string OutputSize { get; set; } = "Native";
    /// <summary>
    /// One source can list several monitor ids; the list starts empty, not null.
    /// </summary>
    public List<string> MonitorStableIds { get; set; } = new();
    public string MonitorFriendlyName { get; set; } = "";
}
/// <summary>
/// ShareByDefault is true when omitted, and the source ids and device name stay null.
/// </summary>
public record ScreenshotResult(
    string Label, BitmapSource Image, string Format, int OutputQuality,
    bool ShareByDefault = true, IReadOnlyList<string>? SourceStableIds = null,
    string? SourceDeviceName = null);
