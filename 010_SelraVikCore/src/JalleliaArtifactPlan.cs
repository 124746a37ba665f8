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
    private const int ProcessModeOverhead = 2;
    private const int ProcessModeBall = 1;

    public const string BallImpactFileName = "ballimpact.jpg";

    public static JalleliaArtifactPlan Plan(JalleliaImageInfo info, JalleliaShotInfo shot)
    {
        JalleliaCameraBlock? cameraA = info.Cameras.FirstOrDefault(c => c.ProcessMode == ProcessModeOverhead);
        JalleliaCameraBlock? cameraB = info.Cameras.FirstOrDefault(c => c.ProcessMode == ProcessModeBall);

        (JalleliaMonitorMode mode, string? conflict) = DetermineMode(info, shot);

        var expected = new List<string>();
        var artifacts = new List<PlannedArtifact>();

        if (mode == JalleliaMonitorMode.Putt)
        {
            // Putt sequences: jallelia_putt_view from camera A's frames, nothing from camera B or BALLIMPACT.
            if (cameraA is { Frames: { Count: > 0 } } a)
            {
                expected.Add("jallelia_putt_view");
                artifacts.Add(new PlannedArtifact("jallelia_putt_view",
                    a.Frames.Select(f => f.FileName).ToList(), 75, false, true));
            }

            return new JalleliaArtifactPlan(mode, expected, artifacts, conflict);
        }

        if (cameraA is { Frames: { Count: > 0 } } a2)
        {
            expected.Add("jallelia_club_optix");
            artifacts.Add(new PlannedArtifact("jallelia_club_optix",
                a2.Frames.Select(f => f.FileName).ToList(), 60, true, true));
        }

        if (cameraB is { Frames: { Count: > 0 } } b)
        {
            expected.Add("jallelia_ball_spin");
            artifacts.Add(new PlannedArtifact("jallelia_ball_spin",
                b.Frames.Select(f => f.FileName).ToList(), 75, false, true));
        }

        if (shot.BallImpactValid)
        {
            expected.Add("jallelia_impact");
            artifacts.Add(new PlannedArtifact("jallelia_impact", [BallImpactFileName], 0, false, false));
        }

        return new JalleliaArtifactPlan(mode, expected, artifacts, conflict);
    }

    private static (JalleliaMonitorMode mode, string? conflict) DetermineMode(JalleliaImageInfo info, JalleliaShotInfo shot)
    {
        int uniqueDimensionPairs = info.Cameras.Select(c => (c.DeclaredWidth, c.DeclaredHeight)).Distinct().Count();
        bool putt = info.Cameras.Count > 1 && uniqueDimensionPairs == 1;

        if (putt && shot.BallImpactValid)
        {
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
