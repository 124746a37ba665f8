using System.Diagnostics;
using System.IO;
using WelmeTor.Helpers;

namespace WelmeTor.Services.Video;

/// <summary>
/// Records video from a USB camera via FFmpeg's DirectShow input and writes a rolling
/// buffer. Uses its own temp directory prefix so several sources can run concurrently
/// without interfering.
/// </summary>
public sealed class UsbCameraBufferService : FfmpegBufferServiceBase
{
    /// <summary>Device name as shown by DirectShow -list_devices (e.g. "USB Camera").</summary>
    public string SourceLabel { get; init; } = "USB Camera";

    /// <summary>
    /// When true, the source should appear in the camera picker by default (opted-in).
    /// User can still remove it via right-click "Remove from List".
    /// </summary>
    public bool ShareByDefault { get; init; } = true;
    public string DeviceName { get; set; } = string.Empty;
    public string AudioDeviceName { get; set; } = string.Empty;
    public bool RecordAudio { get; set; }

    public override string Label => SourceLabel;

    protected override string TempDirName => "usb_" + FileNameHelper.SanitizeFileName(SourceLabel);
    protected override string ErrorPrefix => "USB camera";
    protected override bool HasAudio =>
        RecordAudio && !string.IsNullOrEmpty(AudioDeviceName) && AudioDeviceName != "(None)";

    protected override TimeSpan CollectSettle => TimeSpan.FromSeconds(1);

    protected override string[] FatalPatterns =>
    [
        "Could not find",
        "No such filter",
        "could not set video options",
        "device not found",
        "cannot open"
    ];

    protected override bool CanStart() => !string.IsNullOrEmpty(DeviceName);

    protected override string BuildFfmpegInputArguments()
    {
        // Quotes would break out of the quoted dshow input argument.
        var videoName = DeviceName.Replace("\"", string.Empty);
        var audioName = (AudioDeviceName ?? string.Empty).Replace("\"", string.Empty);

        // DirectShow video-only or with audio
        var deviceStr = HasAudio ? $"video={videoName}:audio={audioName}" : $"video={videoName}";

        // Audio output: use aac when recording audio (MPEG-TS supports aac), otherwise suppress
        var audioOut = HasAudio ? "-c:a aac -b:a 128k" : "-an";

        var fpsParam = FrameRate > 0 ? $"-r {FrameRate}" : "";
        var gopParam = FrameRate > 0 ? $"-g {FrameRate}" : "";
        var qualityArgs = HardwareEncoderProbe.BuildH264EncoderArgs(
            HardwareEncoderProbe.GetPreferredH264Encoder(),
            OutputQuality,
            "high",
            false);
        var encoderArgs = $"{qualityArgs} {fpsParam} {gopParam}";

        var dshowFpsArg = FrameRate > 0 ? $"-framerate {FrameRate}" : "";
        return
            $"-use_wallclock_as_timestamps 1 -fflags +genpts -thread_queue_size 512 {dshowFpsArg} " +
            $"-f dshow -i \"{deviceStr}\" {encoderArgs} {audioOut}";
    }

    public static async Task<byte[]?> CaptureSnapshotAsync(string deviceName, CancellationToken ct)
    {
        var ffmpegPath = FindFfmpegPath();
        var tempFile = Path.Combine(Path.GetTempPath(), $"usb_snapshot_{Guid.NewGuid():N}.jpg");

        try
        {
            // Capture one video frame from the DirectShow device and write it as JPEG.
            var safeDeviceName = (deviceName ?? string.Empty).Replace("\"", string.Empty);
            var args = $"-f dshow -i \"video={safeDeviceName}\" " +
                       $"-frames:v 1 -q:v 5 " +
                       $"-f image2 \"{tempFile}\"";

            var psi = new ProcessStartInfo(ffmpegPath!)
            {
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };

            using var process = new Process { StartInfo = psi };
            process.Start();
            FfmpegJobObject.AssignProcess(process);
            process.BeginErrorReadLine();

            // Give it up to 10s — DirectShow device open + decode can take a second or two,
            // and on multi-device machines (e.g. when another instance is recording) it can be slower.
            using var snapshotCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            snapshotCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                await process.WaitForExitAsync(snapshotCts.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }

                return null;
            }

            if (File.Exists(tempFile) && new FileInfo(tempFile).Length > 0)
            {
                return await File.ReadAllBytesAsync(tempFile, ct);
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            try
            {
                File.Delete(tempFile);
            }
            catch
            {
            }
        }
    }
}
