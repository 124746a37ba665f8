/*
 * Disposable video buffer: Start and Stop control recording, and CaptureVideoAsync returns a
 * VideoCaptureOutcome. Stream errors and recovery arrive as events.
 */
using System;
using System.Threading.Tasks;

namespace WelmeTor.Services.Video;

public enum GlobalStatusKind
{
    RecordingStarted,
    RecordingStopped,
}

public interface IVideoBufferService : IDisposable
{
    string Label { get; }
    bool IsRecording { get; }
    bool IsCaptureInFlight { get; }
    DateTime? GetEarliestSegmentTime();
    void Start();
    void Stop();
    /// <summary>
    /// Every argument is optional; a bare call passes null start, duration and id.
    /// </summary>
    Task<VideoCaptureOutcome> CaptureVideoAsync(
        DateTime? captureStartUtc = null,
        TimeSpan? captureDuration = null,
        string? captureId = null);
    void CleanupTempFiles();
    event Action<string>? StreamError;
    event Action? StreamRecovered;
}
