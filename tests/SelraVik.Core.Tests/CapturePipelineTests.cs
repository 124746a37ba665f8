/*
 * Runs the capture pipeline on a fabricated camera burst. JalleliaBurstWatcher stages the dropped
 * folder, JalleliaArtifactPlanner picks the monitor mode and artifact kinds from the image and
 * shot metadata, JalleliaFrameSequence gathers the frames, and JalleliaArtifactRenderer encodes
 * them with ffmpeg. ImageInfo writes the XML the metadata parser reads, and MakeJpeg produces real
 * frames, so ffmpeg must be on the path. A further test drives JalleliaArtifactCorrelator with a
 * fixed clock to check how bursts are matched to shots by age.
 */
using System.Diagnostics;
using SelraVik.Core;

namespace SelraVik.Core.Tests;

public class CapturePipelineTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary root; xUnit disposes the instance after the test, which
    /// deletes the root and everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("capture-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each frame's time is 1_700_000_000_000_000 µs plus 1000 µs per frame index, so every
    /// camera's first frame shares one instant.
    /// </summary>
    private static string ImageInfo(string guid, (int id, int mode, int w, int h, string[] frames)[] cameras) =>
        $"<imageinfo><guid>{guid}</guid>" + string.Concat(cameras.Select(c =>
            $"<camera id=\"{c.id}\"><imagedata><processmode>{c.mode}</processmode><width>{c.w}</width><height>{c.h}</height></imagedata><images>" +
            string.Concat(c.frames.Select((f, i) => $"<image><filename>{f}</filename><timetick_unix_us>{1_700_000_000_000_000 + i * 1000}</timetick_unix_us></image>")) +
            "</images></camera>")) + "</imageinfo>";

    private static void MakeJpeg(string path)
    {
        // Renders one 32×24 solid-colour frame from ffmpeg's lavfi source; with UseShellExecute
        // false, ffmpeg is started directly.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-hide_banner -loglevel error -y -f lavfi -i color=red:s=32x24 -frames:v 1 \"{path}\"") { UseShellExecute = false })!;
        // Waiting for exit ensures the file is complete before the test reads it.
        ffmpeg.WaitForExit();
    }

    [Fact]
    public async Task DroppedBurstIsStagedPlannedSequencedAndRendered()
    {
        var scam = Path.Combine(_root, "SCAMIMG");
        var current = Path.Combine(scam, "CURRENT");
        Directory.CreateDirectory(current);
        var frames = new[] { "a_0.jpg", "a_1.jpg", "a_2.jpg" };
        foreach (var f in frames) MakeJpeg(Path.Combine(current, f));
        File.WriteAllBytes(Path.Combine(current, "ballimpact.jpg"), [0xFF, 0xD8, 0x00, 0xFF]); // still being written
        // Camera 1 is 32×24 with three frames; camera 2 is 64×48 with one.
        File.WriteAllText(Path.Combine(current, "imageinfo.xml"), ImageInfo("0123456789abcdef", [(1, 2, 32, 24, frames), (2, 1, 64, 48, ["b_0.jpg"])]));
        File.WriteAllText(Path.Combine(current, "shotinfo.json"),
            """{"BALLIMPACT":{"valid":"1"},"DATA":{"ClubSpeed":"0042.5","Assurance_ClubSpeed":"3"}}""");

        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // BurstStaged.
        var staged = new TaskCompletionSource<JalleliaStagedBurst>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (var watcher = new JalleliaBurstWatcher(scam, Path.Combine(_root, "stage"), () => DateTime.UtcNow))
        {
            watcher.BurstStaged += b => staged.TrySetResult(b);
            watcher.Start();
            // Gives the watcher up to 10 s; the await using block disposes it before the burst is
            // inspected.
            var done = await Task.WhenAny(staged.Task, Task.Delay(10_000));
            Assert.Same(staged.Task, done);
        }
        var burst = await staged.Task;

        Assert.Equal("0123456789abcdef", burst.Guid);
        // The first frame time, 1_700_000_000_000_000 µs, is 1_700_000_000 s after the Unix epoch.
        Assert.Equal(DateTime.UnixEpoch.AddSeconds(1_700_000_000), burst.InstantUtc);
        Assert.Equal("1>2", burst.ImageInfo.CameraOrder);
        Assert.True(burst.ShotInfo.BallImpactValid);
        // The frames are copied into the staging directory.
        Assert.True(File.Exists(Path.Combine(burst.StageDir, "a_2.jpg")));

        var plan = JalleliaArtifactPlanner.Plan(burst.ImageInfo, burst.ShotInfo);
        Assert.Equal(JalleliaMonitorMode.Normal, plan.Mode);
        Assert.Equal([JalleliaArtifactContract.KindClubOptix, JalleliaArtifactContract.KindBallSpin, JalleliaArtifactContract.KindImpact], plan.ExpectedKinds);

        var optix = plan.Artifacts[0];
        // The first planned artifact's frames are gathered from the staged copy into a separate
        // sequence directory.
        var sequence = JalleliaFrameSequence.Build(burst.StageDir, Path.Combine(_root, "seq"), optix.FrameFileNames)!;
        // All three frames are found, at camera 1's 32×24.
        Assert.Equal((3, 3, 32, 24), (sequence.FrameCount, sequence.ExpectedCount, sequence.Width, sequence.Height));
        Assert.True(sequence.IsComplete);
        // A list naming the truncated JPEG and an absent file yields null rather than a partial
        // sequence.
        Assert.Null(JalleliaFrameSequence.Build(burst.StageDir, Path.Combine(_root, "seq2"), ["ballimpact.jpg", "missing.jpg"]));

        var output = Path.Combine(_root, "optix.webp");
        var rendered = await JalleliaArtifactRenderer.RenderAsync(sequence, output, optix.Quality, optix.Denoise, burst.Guid[..8], "ffmpeg", null);
        Assert.Equal(output, rendered);
        // A WebP file has RIFF at byte 0 and WEBP at byte 8.
        var head = File.ReadAllBytes(output)[..12];
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(head, 0, 4));
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(head, 8, 4));
    }

    [Fact]
    public void EqualCameraSizesReadAsPuttUnlessTheImpactFlagSaysOtherwise()
    {
        // Both cameras are 64×48.
        var info = JalleliaMetadata.ParseImageInfo(ImageInfo("g1234567", [(1, 2, 64, 48, ["p0.jpg"]), (2, 1, 64, 48, ["p1.jpg"])]))!;

        var putt = JalleliaArtifactPlanner.Plan(info, JalleliaMetadata.ParseShotInfo("""{"BALLIMPACT":{"valid":"0"}}""")!);
        var flagged = JalleliaArtifactPlanner.Plan(info, JalleliaMetadata.ParseShotInfo("""{"BALLIMPACT":{"valid":"1"}}""")!);

        // Equal sizes read as a putt when the impact flag is 0, with no conflict.
        Assert.Equal(JalleliaMonitorMode.Putt, putt.Mode);
        Assert.Equal(["jallelia_putt_view"], putt.ExpectedKinds);
        Assert.Null(putt.ModeConflict);
        // A valid impact flag overrides the size reading, and the disagreement is recorded in
        // ModeConflict.
        Assert.Equal(JalleliaMonitorMode.Normal, flagged.Mode);
        Assert.NotNull(flagged.ModeConflict);
        // An image info with no camera, and text that isn't JSON, both parse to null.
        Assert.Null(JalleliaMetadata.ParseImageInfo("<imageinfo><guid>x</guid></imageinfo>"));
        Assert.Null(JalleliaMetadata.ParseShotInfo("not json"));
    }

    [Fact]
    public void CorrelatorHandsTheNewestInWindowSessionToOneShotOnly()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The clock is frozen at now, so burst ages are exact.
        var correlator = new JalleliaArtifactCorrelator(() => now);
        var plan = new JalleliaArtifactPlan(JalleliaMonitorMode.Normal, [], [], null);
        // Builds a pending burst that is secondsBefore seconds older than now.
        PendingJalleliaArtifact Session(string guid, double secondsBefore) => new(guid, now.AddSeconds(-secondsBefore), _root, plan);

        Assert.Equal(JalleliaClaimOutcome.NoCandidates, correlator.TryClaim("s1", now).Outcome);
        var old = Session("aaaaaaaa1", 40);
        // Bursts are offered at ages 40, 10, 5 and 0.2 s.
        correlator.Offer(old);
        correlator.Offer(Session("bbbbbbbb2", 10));
        correlator.Offer(Session("cccccccc3", 5));
        var repeat = old with { };
        // Offering a copy of a burst offered earlier returns the instance passed in.
        Assert.Same(repeat, correlator.Offer(repeat));
        correlator.Offer(Session("dddddddd4", 0.2));

        var claim = correlator.TryClaim("s1", now);
        Assert.Equal(JalleliaClaimOutcome.Bound, claim.Outcome);
        // 40 s is too old and 0.2 s too recent, so the newest burst in the window is the 5 s one.
        Assert.Equal("cccccccc3", claim.Artifact!.Guid);
        Assert.Contains(claim.CandidateTrace, t => t.StartsWith("aaaaaaaa") && t.EndsWith("too-old"));
        Assert.Contains(claim.CandidateTrace, t => t.StartsWith("dddddddd") && t.EndsWith("too-recent"));
        // A shot binds at most once.
        Assert.Equal(JalleliaClaimOutcome.ShotAlreadyBound, correlator.TryClaim("s1", now).Outcome);
        // With cccccccc3 taken, s2 gets the 10 s burst.
        Assert.Equal("bbbbbbbb2", correlator.TryClaim("s2", now).Artifact!.Guid);
        // Only the too-old and too-recent bursts remain.
        Assert.Equal(JalleliaClaimOutcome.NoneInWindow, correlator.TryClaim("s3", now).Outcome);

        // Of the remaining bursts, only the 40 s one is older than 30 s.
        Assert.Equal(["aaaaaaaa1"], correlator.ExpireOlderThanWindow(TimeSpan.FromSeconds(30)).Select(p => p.Guid));
        Assert.Equal(TimeSpan.FromSeconds(55), correlator.RetentionFor(TimeSpan.FromSeconds(10)));
        // Only the 0.2 s burst is left to drain.
        Assert.Single(correlator.DrainAll());
    }
}
