namespace WelmeTor.Services.Video;

/// <summary>
/// The three shapes a screen-capture filter chain can take.
/// </summary>
public enum ScreenCaptureChainKind
{
    /// <summary>No downscale: download, convert to bgra, convert back to nv12.</summary>
    Native,

    /// <summary>The long-standing CPU download + scale path.</summary>
    CpuScale,

    /// <summary>
    /// Scale on the GPU (<c>scale_d3d11</c>) straight to NV12 and hand the hardware
    /// frames to the encoder. No mid-chain <c>hwdownload</c> or <c>hwupload</c>.
    /// </summary>
    GpuScaleDirect,
}

/// <summary>What <see cref="ScreenCaptureChain.Plan"/> produced, for logging and tests.</summary>
/// <param name="FilterChain">The <c>-vf</c> value.</param>
/// <param name="UseGpuFfmpeg">Whether <c>-ffmpeg</c> must point at the gpu-ffmpeg binary.</param>
/// <param name="HwFramesToEncoder">Whether <c>-hwaccel_output_format d3d11</c> is needed.</param>
public sealed record ScreenCaptureChainPlan(
    ScreenCaptureChainKind Kind,
    string? FilterChain,
    bool UseGpuFfmpeg,
    bool HwFramesToEncoder);

/// <summary>
/// Pure decision logic for the screen-capture filter chain, kept free of settings,
/// registry and filesystem access so it can be tested directly.
/// </summary>
public static class ScreenCaptureChain
{
    public const string GpuEncoder = "h264_nvenc";

    /// <summary>
    /// Decides the chain shape for an optional downscale.
    ///
    /// <paramref name="scaleTarget"/> is the already fitted <c>(width, height)</c>,
    /// or <c>null</c> for no downscale. <paramref name="scaleD3d11Usable"/> is deferred so
    /// it is only evaluated when the GPU encoder and the gpu-ffmpeg binary are both present.
    /// </summary>
    public static ScreenCaptureChainPlan Plan(
        (int Width, int Height)? scaleTarget,
        string encoder,
        bool gpuFfmpegPresent,
        Func<bool> scaleD3d11Usable)
    {
        // With no downscale the frames still go through a bgra step before nv12, and the encoder
        // gets software frames.
        if (scaleTarget is null)
        {
            return new ScreenCaptureChainPlan(
                ScreenCaptureChainKind.Native,
                "hwdownload,format=bgra,format=nv12",
                UseGpuFfmpeg: false,
                HwFramesToEncoder: false);
        }

        var (outputWidth, outputHeight) = scaleTarget.Value;

        // scaleD3d11Usable is called last, so short-circuiting skips the probe unless the encoder
        // is h264_nvenc and the gpu-ffmpeg binary is present.
        if (encoder == GpuEncoder && gpuFfmpegPresent && scaleD3d11Usable())
        {
            // The scale target keeps both fitted dimensions and emits nv12 directly, so the
            // encoder takes d3d11 frames without a download.
            return new ScreenCaptureChainPlan(
                ScreenCaptureChainKind.GpuScaleDirect,
                $"scale_d3d11=width={outputWidth}:height={outputHeight}:format=nv12",
                UseGpuFfmpeg: true,
                HwFramesToEncoder: true);
        }

        // The CPU path uses only the fitted height; width -2 keeps the aspect ratio and rounds the
        // width to an even number, so outputWidth is not used here.
        return new ScreenCaptureChainPlan(
            ScreenCaptureChainKind.CpuScale,
            $"hwdownload,format=bgra,format=nv12,scale=-2:{outputHeight}",
            UseGpuFfmpeg: false,
            HwFramesToEncoder: false);
    }
}
