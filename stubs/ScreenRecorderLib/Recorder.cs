// Stand-in for the ScreenRecorderLib package (not served by the registry): the members
// VideoBufferService calls. It reports no recordable displays and records nothing; a
// recording it is asked for fails through OnRecordingFailed. Screen capture runs through
// ffmpeg's ddagrab (ScreenFfmpegBufferService) instead.
namespace ScreenRecorderLib;

public enum RecorderStatus { Idle, Recording, Paused, Finishing }

public enum RecorderApi { DesktopDuplication, WindowsGraphicsCapture }

public enum H264BitrateControlMode { CBR, Quality, UnconstrainedVBR }

public enum H264Profile { Baseline, Main, High }

public sealed class ScreenSize(double width, double height)
{
    public double Width { get; } = width;
    public double Height { get; } = height;
}

/// <summary>A display the recorder can capture.</summary>
public sealed class RecordableDisplay(string deviceName, ScreenSize? outputSize)
{
    public string DeviceName { get; } = deviceName;
    public ScreenSize? OutputSize { get; } = outputSize;
}

public abstract class RecordingSourceBase
{
    public ScreenSize? OutputSize { get; set; }
    public bool IsCursorCaptureEnabled { get; set; }
}

public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    public string DeviceName { get; } = deviceName;
    public RecorderApi RecorderApi { get; set; }

    /// <summary>The primary display, or null when none is known.</summary>
    public static DisplayRecordingSource? MainMonitor => null;
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = new();
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public int Framerate { get; set; }
    public int Quality { get; set; }
    public bool IsFragmentedMp4Enabled { get; set; }
    public bool IsLowLatencyEnabled { get; set; }
    public bool IsFixedFramerate { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public bool IsOutputDeviceEnabled { get; set; }
    public bool IsInputDeviceEnabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
}

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
}

public sealed class RecordingCompleteEventArgs(string? filePath) : EventArgs
{
    public string? FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class Recorder : IDisposable
{
    private Recorder(RecorderOptions options) => Options = options;

    public RecorderOptions Options { get; }
    public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    /// <summary>The displays this stand-in can record: none.</summary>
    public static List<RecordableDisplay> GetDisplays() => new();

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>
    /// Record raises OnRecordingFailed synchronously, before it returns, so only handlers attached
    /// beforehand see it, and Status never leaves Idle. ScreenRecorderLib instead starts a
    /// recording and moves Status to Recording.
    /// </summary>
    public void Record(Stream stream)
    {
        Status = RecorderStatus.Idle;
        OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs("screen recording is not available in this stand-in"));
    }

    public void Stop()
    {
        Status = RecorderStatus.Idle;
        OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(null));
    }

    public void Dispose() => Status = RecorderStatus.Idle;
}
