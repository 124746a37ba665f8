/*
 * Turns a burst's camera and shot metadata into a plan for the image artifacts to produce. Cameras
 * are picked out by their process mode, and DetermineMode decides between putt and normal
 * handling. Putt mode yields at most a putt-view animation built from the overhead camera's
 * frames. Normal mode may yield a club animation from the overhead camera, a ball-spin animation
 * from the ball camera, and a single impact still, each only when its source is present. The plan
 * lists each expected kind in the order its artifact was added, and carries any conflict between
 * the mode signals.
 */
namespace SelraVik.Core;

public sealed record PlannedArtifact(
    string Kind,
    IReadOnlyList<string> FrameFileNames,
    int Quality,
    bool Denoise,
    bool IsAnimated);

public sealed record JalleliaArtifactPlan(
    JalleliaMonitorMode Mode,
    IReadOnlyList<string> ExpectedKinds,
    IReadOnlyList<PlannedArtifact> Artifacts,
    string? ModeConflict);

public static class JalleliaArtifactPlanner
{
    /// <summary>
    /// ProcessMode values used to tell the overhead camera (A) from the ball camera (B).
    /// </summary>
    private const int ProcessModeOverhead = 2;
    private const int ProcessModeBall = 1;

    public const string BallImpactFileName = "ballimpact.jpg";

    public static JalleliaArtifactPlan Plan(JalleliaImageInfo info, JalleliaShotInfo shot)
    {
        // Only the first camera with a matching mode is used; if none matches, the result is null
        // and that camera's artifacts are skipped.
        JalleliaCameraBlock? cameraA = info.Cameras.FirstOrDefault(c => c.ProcessMode == ProcessModeOverhead);
        JalleliaCameraBlock? cameraB = info.Cameras.FirstOrDefault(c => c.ProcessMode == ProcessModeBall);

        (JalleliaMonitorMode mode, string? conflict) = DetermineMode(info, shot);

        var expected = new List<string>();
        var artifacts = new List<PlannedArtifact>();

        // Putt mode returns early, so camera B and the impact still are never planned for putts.
        if (mode == JalleliaMonitorMode.Putt)
        {
            // Putt sequences: jallelia_putt_view from camera A's frames, nothing from camera B or BALLIMPACT.
            if (cameraA is { Frames: { Count: > 0 } } a)
            {
                expected.Add(JalleliaArtifactContract.KindPuttView);
                artifacts.Add(new PlannedArtifact(JalleliaArtifactContract.KindPuttView,
                    a.Frames.Select(f => f.FileName).ToList(), JalleliaArtifactContract.PuttViewQuality, false, true));
            }

            return new JalleliaArtifactPlan(mode, expected, artifacts, conflict);
        }

        if (cameraA is { Frames: { Count: > 0 } } a2)
        {
            expected.Add(JalleliaArtifactContract.KindClubOptix);
            artifacts.Add(new PlannedArtifact(JalleliaArtifactContract.KindClubOptix,
                a2.Frames.Select(f => f.FileName).ToList(), JalleliaArtifactContract.ClubOptixQuality, true, true));
        }

        if (cameraB is { Frames: { Count: > 0 } } b)
        {
            expected.Add(JalleliaArtifactContract.KindBallSpin);
            artifacts.Add(new PlannedArtifact(JalleliaArtifactContract.KindBallSpin,
                b.Frames.Select(f => f.FileName).ToList(), JalleliaArtifactContract.BallSpinQuality, false, true));
        }

        if (shot.BallImpactValid)
        {
            expected.Add(JalleliaArtifactContract.KindImpact);
            // The impact still is a single fixed file, so quality is 0 and it is neither denoised
            // nor animated.
            artifacts.Add(new PlannedArtifact(JalleliaArtifactContract.KindImpact, [BallImpactFileName], 0, false, false));
        }

        return new JalleliaArtifactPlan(mode, expected, artifacts, conflict);
    }

    private static (JalleliaMonitorMode mode, string? conflict) DetermineMode(JalleliaImageInfo info, JalleliaShotInfo shot)
    {
        // Putt is inferred when every camera declares the same size. For example, two cameras that
        // both declare 1280x1024 give one distinct pair, so the shot reads as putt. A single
        // camera never reads as putt because of the Count > 1 check.
        int uniqueDimensionPairs = info.Cameras.Select(c => (c.DeclaredWidth, c.DeclaredHeight)).Distinct().Count();
        bool putt = info.Cameras.Count > 1 && uniqueDimensionPairs == 1;

        // A valid ball impact contradicts the putt reading; the flag wins, so the mode is Normal
        // and the conflict text is returned with it.
        if (putt && shot.BallImpactValid)
        {
            // Any camera's size could be reported here, since the putt reading means all of them
            // declared the same one.
            var cameraA = info.Cameras[0];
            string conflict =
                $"mode signals disagree: cameras all declare {cameraA.DeclaredWidth}x{cameraA.DeclaredHeight} " +
                "(reads as putt) but BALLIMPACT.valid=1 (reads as normal). Trusting the flag. " +
                "If this recurs, the equal-dimensions test no longer identifies putt mode.";
            return (JalleliaMonitorMode.Normal, conflict);
        }

        return (putt ? JalleliaMonitorMode.Putt : JalleliaMonitorMode.Normal, null);
    }
}
