namespace WelmeTor.Services.Video;

/// <summary>What <see cref="ScreenRecorderPlanner.Plan"/> chose for a screen recording.</summary>
/// <param name="resize">Where the frame is resized, if at all.</param>
/// <param name="filterChain">The <c>-vf</c> value.</param>
/// <param name="usePatchedFfmpeg">Whether the patched ffmpeg binary runs this recording.</param>
/// <param name="sourceNeutral">Whether the frames reach the encoder still on the GPU.</param>
public sealed class ScreenRecorderPlan(ScreenResize resize, string filterChain, bool usePatchedFfmpeg, bool sourceNeutral)
{
    public ScreenResize Resize { get; } = resize;
    public string FilterChain { get; } = filterChain;
    public bool UsePatchedFfmpeg { get; } = usePatchedFfmpeg;
    public bool SourceNeutral { get; } = sourceNeutral;
}
