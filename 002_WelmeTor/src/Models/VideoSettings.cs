namespace WelmeTor.Models;

/// <summary>The video section of settings.json: the screen buffer and its one camera.</summary>
public class VideoSettings
{
    public bool Enabled { get; set; }
    public int BufferDurationSeconds { get; set; } = 90;
    public int FrameRate { get; set; } = 30;
    public int SegmentDurationSeconds { get; set; } = 30;
    /// <summary>"Native", "4K", "1080p" or "720p".</summary>
    public string OutputResolution { get; set; } = "Native";
    public int OutputQuality { get; set; } = 70;
    public CameraSettings Camera { get; set; } = new();
}
