namespace WelmeTor.Models;

/// <summary>The camera recorded beside the screens: an RTSP stream or a USB capture device.</summary>
public class CameraSettings
{
    public CameraType Type { get; set; } = CameraType.RTSP;
    public bool Enabled { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RecordAudio { get; set; }
    public bool IncludeByDefault { get; set; } = true;
    public string OutputResolution { get; set; } = "Native";
    /// <summary>0 keeps the camera's own rate.</summary>
    public int FrameRate { get; set; }
    public int OutputQuality { get; set; } = 70;
    public string UsbDeviceName { get; set; } = string.Empty;
    public string UsbAudioDeviceName { get; set; } = string.Empty;
}
