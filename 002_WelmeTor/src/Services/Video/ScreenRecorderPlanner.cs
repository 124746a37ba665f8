using System;
using System.Linq;

namespace WelmeTor.Services.Video;

/// <summary>
/// Chooses the GPU-or-not ffmpeg pipeline for a screen recording, and describes the result.
///
/// Pure logic — no I/O, no process, no clock.
/// </summary>
public static class ScreenRecorderPlanner
{
    public const string GpuEncoder = "h264_nvenc";

    /// <summary>
    /// Picks how to resize the captured frame.
    ///
    /// GPU resize needs the NVENC encoder, the patched ffmpeg and a rung above stock ffmpeg;
    /// it is only used on the normal rung and when scale_d3d11 is usable. Otherwise the
    /// frame is downloaded and resized on the CPU.
    /// </summary>
    public static ScreenRecorderPlan Plan(
        (int Width, int Height)? scaleTarget,
        string encoder,
        bool patchedFfmpegPresent,
        Func<bool> scaleD3d11Usable,
        ScreenRecorderRung rung = ScreenRecorderRung.Normal)
    {
        bool gpuResize = encoder == GpuEncoder && patchedFfmpegPresent
            && rung != ScreenRecorderRung.StockFfmpeg;

        if (scaleTarget == null)
        {
            return new ScreenRecorderPlan(ScreenResize.None,
                "hwdownload,format=bgra,format=nv12",
                usePatchedFfmpeg: gpuResize,
                sourceNeutral: false);
        }

        var (width, height) = scaleTarget.Value;

        if (gpuResize && rung == ScreenRecorderRung.Normal && scaleD3d11Usable())
        {
            return new ScreenRecorderPlan(ScreenResize.Gpu,
                $"scale_d3d11=width={width}:height={height}:format=nv12",
                usePatchedFfmpeg: true,
                sourceNeutral: true);
        }

        // scale= with -2 preserves aspect and rounds to even; height is ours to
        // guarantee "at most this tall".
        return new ScreenRecorderPlan(ScreenResize.Cpu,
            $"hwdownload,format=bgra,format=nv12,scale=-2:{height}",
            usePatchedFfmpeg: gpuResize,
            sourceNeutral: false);
    }

    /// <summary>Readable description of a plan's resize step.</summary>
    public static string Describe(ScreenResize resize) => resize switch
    {
        ScreenResize.None => "no resize",
        ScreenResize.Cpu => "CPU resize",
        _ => "GPU resize",
    };

    /// <summary>
    /// Terse configuration tag for the capture recap line — what the recording is running on.
    /// </summary>
    public static string ShortName(ScreenResize resize) => resize switch
    {
        ScreenResize.None => "no-resize",
        ScreenResize.Cpu => "CPU-resize",
        _ => "GPU-resize",
    };

    /// <summary>
    /// Capture-recap description of the resize, with the actual source→target pixel
    /// heights when known. Returns just "none" when there is no resize.
    /// </summary>
    public static string DescribeResize(ScreenResize resize, int? sourceHeight, int? targetHeight)
    {
        if (resize == ScreenResize.None) return "none";
        string where = resize == ScreenResize.Cpu ? "CPU" : "GPU";
        return sourceHeight is > 0 && targetHeight is > 0
            ? $"{where} {sourceHeight}→{targetHeight}"
            : where;
    }

    /// <summary>Readable encoder name for log lines. Anything unrecognized rides through
    /// as-is, so a new encoder shows up by its ffmpeg name rather than blank.</summary>
    public static string DescribeEncoder(string encoder) => encoder switch
    {
        GpuEncoder => "NVENC",
        "h264_qsv" => "QSV",
        "h264_amf" => "AMF",
        "libx264" => "x264",
        _ => encoder,
    };

    public static string DescribeFfmpeg(bool onPatchedFfmpeg) => onPatchedFfmpeg ? "patched ffmpeg" : "stock ffmpeg";

    /// <summary>
    /// Source markers mean the capture lost its Desktop Duplication feed. Another rung down
    /// the ladder won't help, so they stop the ladder.
    /// </summary>
    private static readonly string[] SourceMarkers =
        ["ddagrab", "Desktop duplication", "AcquireNextFrame", "DXGI output"];

    /// <summary>
    /// Filter markers mean the filter graph was refused; one such failure is enough to move
    /// down a rung.
    /// </summary>
    private static readonly string[] FilterMarkers =
        [
            "scale_d3d11", "hwdownload", "AVHWFramesContext", "hwframes",
            "Invalid output format", "Error reinitializing filters",
        ];

    /// <summary>
    /// Another rung down the ladder after a process that died before its first frame, or
    /// null when that isn't the question.
    ///
    /// Only the patched-ffmpeg rungs move: on stock ffmpeg, or once output has been produced,
    /// there is no next rung. A lost source stops the ladder. A named filter failure moves
    /// down at once; any other failure only after it repeated.
    ///
    /// The ladder: GPU resize → no GPU resize → stock ffmpeg.
    /// </summary>
    public static (ScreenRecorderRung Rung, string Reason)? NextRung(
        ScreenRecorderRung current,
        ScreenResize resize,
        bool onPatchedFfmpeg,
        bool producedOutput,
        string? stderrSummary,
        int sameFailureRepeats)
    {
        if (!onPatchedFfmpeg || producedOutput || current == ScreenRecorderRung.StockFfmpeg)
            return null;

        string summary = stderrSummary ?? "";
        if (SourceMarkers.Any(m => summary.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return null;

        bool namedFilterFailure = FilterMarkers.Any(m => summary.Contains(m, StringComparison.OrdinalIgnoreCase));
        if (!namedFilterFailure && sameFailureRepeats < 1)
            return null;

        string because = namedFilterFailure
            ? "died before its first frame"
            : $"died before its first frame {sameFailureRepeats + 1} times in a row for the same reason";

        // A GPU resize on the normal rung drops the GPU resize first; everything else
        // falls to stock ffmpeg.
        return resize == ScreenResize.Gpu && current == ScreenRecorderRung.Normal
            ? (ScreenRecorderRung.NoGpuResize, $"GPU resize {because}: " + summary)
            : (ScreenRecorderRung.StockFfmpeg,
                $"{Capitalize(Describe(resize))} on the patched ffmpeg {because}: {summary}");
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
