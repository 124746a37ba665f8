/*
 * Records one display through ddagrab and keeps state across ffmpeg runs so that each restart can
 * change the recording. When ffmpeg exits, OnFfmpegExited marks a restart and may move _rung down
 * the planner's ladder. The next CanStart then re-plans the display binding, and the next
 * BuildFfmpegInputArguments builds a fresh plan at the current rung. FfmpegExecutable reads the
 * plan from the most recent build; before any build it falls back to the regular ffmpeg.
 */
using WelmeTor.Helpers;
using WelmeTor.Services.Display;

namespace WelmeTor.Services.Video;

/// <summary>
/// Records one display through Desktop Duplication (ffmpeg's <c>ddagrab</c>) into a
/// rolling buffer. The filter chain and binary come from <see cref="ScreenRecorderPlanner"/>;
/// a recording that dies before its first frame moves down the planner's ladder. After
/// any stop the display binding is re-planned through <see cref="ScreenRestartPlanner"/>.
/// </summary>
public sealed class ScreenFfmpegBufferService : FfmpegBufferServiceBase
{
    /// <summary>
    /// The rung stays the same across restarts and changes only when NextRung returns a step.
    /// </summary>
    private ScreenRecorderRung _rung = ScreenRecorderRung.Normal;
    private ScreenRecorderPlan? _plan;
    /// <summary>
    /// The last stderr line and a count of how many exits in a row ended with it: the same line
    /// three times in a row gives 0, then 1, then 2.
    /// </summary>
    private string? _lastFailure;
    private int _sameFailureRepeats;
    /// <summary>
    /// Set on the first exit and never cleared here, so every later start goes through the restart
    /// planner.
    /// </summary>
    private bool _restarting;
    /// <summary>
    /// Null until the first probe; the probe's answer, false included, is cached for this instance.
    /// </summary>
    private bool? _scaleD3d11Usable;

    public string SourceLabel { get; init; } = "Screen";
    public bool ShareByDefault { get; init; } = true;
    public string DisplayDeviceName { get; set; } = string.Empty;
    /// <summary>The output this recorder captures; rebound by the manager on topology changes.</summary>
    public DisplayTopologyBinding? ResolvedTopology { get; set; }
    public SavedDisplayIdentity? SavedIdentity { get; set; }
    public Func<bool>? TopologyIsSettling { get; set; }

    public override string Label => SourceLabel;
    protected override string TempDirName => "screen_" + FileNameHelper.SanitizeFileName(SourceLabel);
    protected override string ErrorPrefix => "Screen capture";
    protected override TimeSpan CollectSettle => TimeSpan.FromSeconds(1);
    protected override string[] FatalPatterns => ["Desktop duplication not supported", "DXGI_ERROR_UNSUPPORTED"];

    /// <summary>
    /// The patched binary runs only when the plan asks for it and the file exists; otherwise the
    /// regular lookup is used.
    /// </summary>
    protected override string FfmpegExecutable =>
        _plan is { UsePatchedFfmpeg: true } && FindPatchedFfmpegPath() is { } patched ? patched : FindFfmpegPath();

    protected override bool CanStart()
    {
        // The binding is re-planned only after an exit and only with a saved identity; the first
        // start uses ResolvedTopology as it was set.
        if (_restarting && SavedIdentity is not null)
        {
            var plan = ScreenRestartPlanner.Plan(SavedIdentity, ResolvedTopology,
                DisplayIdentityService.GetCurrentTopology(), TopologyIsSettling?.Invoke() ?? false);
            App.Log("Display", $"[{SourceLabel}] restart plan: {plan.Action} rule={plan.Rule}");
            // Defer and TargetMissing refuse the start and leave the current binding unchanged.
            if (plan.Action is RestartAction.Defer or RestartAction.TargetMissing) return false;
            ResolvedTopology = plan.NewBinding;
        }
        return ResolvedTopology is not null;
    }

    protected override void OnFfmpegExited(bool producedOutput, string stderrTail)
    {
        _restarting = true;
        // The last non-empty stderr line, trimmed; an empty tail gives null, which matches an
        // earlier null.
        var summary = stderrTail.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
        _sameFailureRepeats = summary == _lastFailure ? _sameFailureRepeats + 1 : 0;
        _lastFailure = summary;
        // Before any plan has been built, only the failure counters are updated.
        if (_plan is null) return;
        var next = ScreenRecorderPlanner.NextRung(_rung, _plan.Resize, _plan.UsePatchedFfmpeg,
            producedOutput, stderrTail, _sameFailureRepeats);
        if (next is { } step)
        {
            App.Log("Display", $"[{SourceLabel}] {step.Reason} — moving to {step.Rung}");
            _rung = step.Rung;
            // The repeat count restarts on the new rung so that earlier failures do not count
            // against it.
            _sameFailureRepeats = 0;
        }
    }

    protected override string BuildFfmpegInputArguments()
    {
        // The binding is asserted non-null here because CanStart returns true only when one is
        // set.
        var binding = ResolvedTopology!;
        var encoder = HardwareEncoderProbe.GetPreferredH264Encoder();
        // A positive target below the display height asks for scaling. For example, 2560x1440 at
        // 1080 gives 1920x1080, and 1366x768 at 480 gives 853.75, rounded to 854, halved to 427
        // and doubled to 854, so the width is always even. A target of zero or below, or one at or
        // above the display height, means no scaling.
        var targetHeight = TargetHeight(OutputResolution);
        (int, int)? scaleTarget = targetHeight > 0 && targetHeight < binding.Bounds.Height
            ? (((int)Math.Round((double)binding.Bounds.Width / binding.Bounds.Height * targetHeight) / 2) * 2, targetHeight)
            : null;
        // The scale_d3d11 check is passed as a method rather than a value.
        _plan = ScreenRecorderPlanner.Plan(scaleTarget, encoder, FindPatchedFfmpegPath() is not null,
            ScaleD3d11Usable, _rung);
        // A frame rate of zero or below falls back to 30.
        var fps = FrameRate > 0 ? FrameRate : 30;
        var encoderArgs = HardwareEncoderProbe.BuildH264EncoderArgs(encoder, OutputQuality, "high", false);
        App.Log("Display", $"[{SourceLabel}] recording output_idx={binding.OutputIndex} " +
            $"{ScreenRecorderPlanner.ShortName(_plan.Resize)} {ScreenRecorderPlanner.DescribeEncoder(encoder)} " +
            $"on {ScreenRecorderPlanner.DescribeFfmpeg(_plan.UsePatchedFfmpeg)}");
        // "-g {fps}" puts one keyframe in every fps frames, which is one per second: 30 frames at
        // 30 fps. The "-an" flag drops audio because this input has none.
        return $"-f lavfi -i ddagrab=output_idx={binding.OutputIndex}:framerate={fps} " +
               $"-vf \"{_plan.FilterChain}\" {encoderArgs} -g {fps} -an";
    }

    /// <summary>Whether the patched ffmpeg offers <c>scale_d3d11</c>; asked once.</summary>
    private bool ScaleD3d11Usable()
    {
        if (_scaleD3d11Usable is { } known) return known;
        var patched = FindPatchedFfmpegPath();
        var usable = false;
        if (patched is not null)
        {
            // This waits synchronously, for up to 10 s, on a run of "-filters". A failed or
            // timed-out run gives false, and that result is cached like any other.
            var (exit, stdout, _) = RunAsync(patched, "-hide_banner -filters", TimeSpan.FromSeconds(10))
                .GetAwaiter().GetResult();
            usable = exit == 0 && stdout.Contains("scale_d3d11", StringComparison.Ordinal);
        }
        _scaleD3d11Usable = usable;
        return usable;
    }
}
