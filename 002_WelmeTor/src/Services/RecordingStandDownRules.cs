namespace WelmeTor.Services;

/// The decisions behind the recording stand-down, kept apart from the
/// recorders so they can be read on their own.
public static class RecordingStandDownRules
{
    public const string ShotSkippedReason = "stood_down";
    public const string ShotSkippedThrottleKey = "shot_skipped:stood_down";

    /// Whether a stand-down change began or ended the recording's stand-down.
    public static RecordingStandDownEdge Edge(StandDownScope? before, StandDownScope? after)
    {
        var wasHeld = before?.Recording ?? false;
        var isHeld = after?.Recording ?? false;
        if (wasHeld == isHeld) return RecordingStandDownEdge.None;
        return isHeld ? RecordingStandDownEdge.Began : RecordingStandDownEdge.Ended;
    }

    public static bool MayClaimBuildWork(bool workerEnabled, bool bayBusy, bool recordingStoodDown)
        => workerEnabled && !bayBusy && !recordingStoodDown;

    /// What the stop pass does next: give up if the stand-down is gone, stop
    /// once no capture is in flight, and otherwise wait until the limit is spent.
    public static RecorderStopStep StopStep(bool stillStoodDown, bool captureInFlight, TimeSpan waited, TimeSpan limit)
    {
        if (!stillStoodDown) return RecorderStopStep.Abandon;
        if (!captureInFlight) return RecorderStopStep.Stop;
        return waited >= limit ? RecorderStopStep.StopExpired : RecorderStopStep.Wait;
    }
}
