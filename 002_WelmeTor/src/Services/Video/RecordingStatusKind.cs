/*
 * Status kinds for screen and camera capture, plus recording start and stop.
 */
namespace WelmeTor.Services.Video;

public enum RecordingStatusKind
{
    ScreenRecording,
    ScreenDisabled,
    ScreenCapturing,
    ScreenError,
    CameraRecording,
    CameraDisabled,
    CameraCapturing,
    CameraError,
    CameraRecovered,
    RecordingStarted,
    RecordingStopped,
}
