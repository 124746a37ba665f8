namespace WelmeTor.Services;

/// The procedure's seam onto the grounded half of the recording stand-down
/// (#190): while a stand-down of the recording is held, the recorders must be
/// stopped and nothing may open a camera at all.
///
/// Callers read <see cref="Held"/> on their own threads; the grounded action
/// itself runs once, from the change's notification.
public static class RecordingStandDown
{
    /// Whether the office has asked this bay to stop recording.
    public static bool Held => StandDownService.Covers(StandDownKey.Recording);

    /// A shot skipped while stood down is reported as a throttled bay event,
    /// keyed by its reason, with the shot's id when there is one.
    public static void ReportCaptureSkipped(string? shotId)
    {
        var data = new Dictionary<string, object?> { ["reason"] = RecordingStandDownRules.ShotSkippedReason };
        if (!string.IsNullOrEmpty(shotId)) data["shot_id"] = shotId;
        BayEventOutbox.EmitThrottled(
            "capture.shot_skipped",
            RecordingStandDownRules.ShotSkippedThrottleKey,
            BayEventOutbox.StandingFaultWindow,
            data);
    }
}
