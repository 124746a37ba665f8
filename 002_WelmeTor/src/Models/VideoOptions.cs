/*
 * Describes the rolling video buffer as a tree of plain settable classes: one top object with
 * buffer and segment lengths in seconds and three source groups, each holding a list of per-source
 * entries, with screens also carrying defaults. Every list and nested object starts non-null.
 */
namespace WelmeTor.Models;

/// <summary>The rolling video buffer's configuration: screens, RTSP cameras and USB cameras.</summary>
public class VideoOptions
{
    public bool Enabled { get; set; }
    public int BufferDurationSeconds { get; set; } = 90;
    public int SegmentDurationSeconds { get; set; } = 2;
    public ScreenVideoOptions Screens { get; set; } = new();
    public RtspCameraOptions RtspCameras { get; set; } = new();
    public UsbCameraOptions UsbCameras { get; set; } = new();
}

public class ScreenVideoOptions
{
    public List<ScreenSource> Sources { get; set; } = new();
    public ScreenSourceDefaults Defaults { get; set; } = new();
}

public class ScreenSourceDefaults
{
    public bool ShareByDefault { get; set; } = true;
    public int FrameRate { get; set; } = 30;
    /// <summary>"Native", "4K", "1080p" or "720p".</summary>
    public string OutputResolution { get; set; } = "Native";
    /// <summary>30–100, higher is better.</summary>
    public int OutputQuality { get; set; } = 70;
}

/// <summary>
/// Each screen source repeats the defaults' fields with the same starting values, and names its
/// monitor three ways: stable ids, a friendly name and a device name.
/// </summary>
public class ScreenSource
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string DeviceName { get; set; } = "";
    public List<string> MonitorStableIds { get; set; } = new();
    public string MonitorFriendlyName { get; set; } = "";
    public bool ShareByDefault { get; set; } = true;
    public int FrameRate { get; set; } = 30;
    public string OutputResolution { get; set; } = "Native";
    public int OutputQuality { get; set; } = 70;
}

/// <summary>
/// The RTSP and USB groups hold only their lists, with no defaults object like the screens have.
/// </summary>
public class RtspCameraOptions
{
    public List<RtspCameraSource> Sources { get; set; } = new();
}

public class RtspCameraSource
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Url { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RecordAudio { get; set; }
    public bool ShareByDefault { get; set; } = true;
    public string OutputResolution { get; set; } = "Native";
    /// <summary>
    /// FrameRate starts at 0 here and for USB cameras, unlike the 30 that screen sources start
    /// with.
    /// </summary>
    public int FrameRate { get; set; }
    /// <summary>"arrival" (default) stamps frames on arrival; "camera" keeps the camera's clock.</summary>
    public string FrameTiming { get; set; } = "arrival";
    public int OutputQuality { get; set; } = 70;
}

public class UsbCameraOptions
{
    public List<UsbCameraSource> Sources { get; set; } = new();
}

public class UsbCameraSource
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The only nullable string among these sources; the audio device name beside it starts empty
    /// instead.
    /// </summary>
    public string? UsbDeviceName { get; set; }
    public string UsbAudioDeviceName { get; set; } = "";
    public bool RecordAudio { get; set; }
    public bool ShareByDefault { get; set; } = true;
    public string OutputResolution { get; set; } = "Native";
    public int FrameRate { get; set; }
    public int OutputQuality { get; set; } = 70;
}
