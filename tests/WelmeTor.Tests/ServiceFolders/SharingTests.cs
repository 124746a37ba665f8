using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Tests.ServiceFolders;

public class SharingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wt-share-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private ShareRequest Request()
    {
        var clip = Path.Combine(_dir, "clip.mp4");
        File.WriteAllBytes(clip, [1, 2, 3]);
        return new ShareRequest
        {
            CourseName = "Pebble", ShotId = "s-1", RoundId = 12, SourceRoundId = "r-1",
            VideoFiles = [new VideoFile("Down the line", clip, "camera", ["MON-1"], @"\\.\DISPLAY2")],
            Screenshots = [new ScreenshotFile("Screen 1", [9, 9], "jpg", "image/jpeg")],
            Artifacts = [new ArtifactFile("jallelia_ball_spin", "spin.webp", "image/webp", [7], 640, 480, 2.4,
                ["jallelia_ball_spin", "jallelia_impact"])],
        };
    }

    [Fact]
    public void A_deferred_upload_spools_to_a_snake_case_manifest_and_comes_back_whole()
    {
        var request = Request();
        var entry = DeferredUploadSpool.Spool(request, "plan_paused", DateTime.UtcNow);
        try
        {
            Assert.False(File.Exists(Path.Combine(_dir, "clip.mp4")));   // moved into the spool
            var manifestFile = Directory.GetFiles(entry.Dir!, "*.json").Single();
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestFile));
            var video = doc.RootElement.GetProperty("videos")[0];
            Assert.Equal("camera", video.GetProperty("source_type").GetString());
            Assert.Equal("MON-1", video.GetProperty("source_stable_ids")[0].GetString());
            var artifact = doc.RootElement.GetProperty("artifacts")[0];
            Assert.Equal(2, artifact.GetProperty("expected_kinds").GetArrayLength());

            var back = DeferredUploadSpool.Materialize(entry);
            Assert.Equal(("Down the line", "camera", @"\\.\DISPLAY2"),
                (back.VideoFiles[0].Label, back.VideoFiles[0].SourceType, back.VideoFiles[0].SourceDeviceName));
            Assert.Equal(request.VideoFiles[0].ClientMediaId, back.VideoFiles[0].ClientMediaId);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(back.VideoFiles[0].FilePath));
            Assert.Equal("image/jpeg", back.Screenshots[0].ContentType);
            Assert.Equal([9, 9], back.Screenshots[0].Bytes);
            Assert.Equal((640, 2.4), (back.Artifacts[0].Width, back.Artifacts[0].DurationSeconds));

            File.Delete(back.VideoFiles[0].FilePath);
            Assert.Throws<FileNotFoundException>(() => DeferredUploadSpool.Materialize(entry));
        }
        finally { Directory.Delete(entry.Dir!, recursive: true); }
    }

    [Fact]
    public void Partial_drain_keeps_only_failed_parts_and_deferrals_expire_after_14_days()
    {
        var request = Request();
        var names = DeferredUploadRules.AssignFileNames(request);
        var manifest = DeferredUploadRules.ToManifest(request, names, DateTime.UtcNow, "upload_failed");
        var subset = DeferredUploadRules.Subset(manifest, new FailedParts([], [0], []), "cap-2");
        Assert.Equal(("cap-2", 1, 0), (subset.CaptureId, subset.Videos.Count, subset.Screenshots.Count));
        Assert.Equal(2, DeferredUploadRules.LandedFiles(manifest, subset).Count);

        var now = DateTime.UtcNow;
        Assert.False(DeferredUploadRules.IsExpired(now.AddDays(-13), now));
        Assert.True(DeferredUploadRules.IsExpired(now.AddDays(-15), now));
        Assert.Equal(3, ShotUploadRules.AttemptedFileCount(request, jalleliaWireOpen: true));
        Assert.Equal(2, ShotUploadRules.AttemptedFileCount(request, jalleliaWireOpen: false));
    }

    [Fact]
    public void A_round_from_before_the_start_is_continued_waited_for_or_closed()
    {
        Assert.Equal(RoundReconcileAction.None, RoundReconcileRules.Decide(null, "r1", true, false, 0));
        Assert.Equal(RoundReconcileAction.Continuing, RoundReconcileRules.Decide("r1", "r1", true, false, 0));
        Assert.Equal(RoundReconcileAction.Forget, RoundReconcileRules.Decide("r1", null, true, null, 0));
        Assert.Equal(RoundReconcileAction.Complete, RoundReconcileRules.Decide("r1", "r2", true, true, 0));
        Assert.Equal(RoundReconcileAction.Wait, RoundReconcileRules.Decide("r1", null, true, false, 1));
        Assert.Equal(RoundReconcileAction.Incomplete, RoundReconcileRules.Decide("r1", null, true, false, 3));
        Assert.Equal(RoundReconcileAction.Incomplete, RoundReconcileRules.Decide("r1", null, false, false, 0));
    }
}
