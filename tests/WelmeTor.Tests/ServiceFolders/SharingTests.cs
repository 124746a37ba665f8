/*
 * Tests the sharing pipeline with no live server: spooling a deferred upload to disk and reading
 * it back, the manifest rules for partial drains, expiry and loss counts, round reconciliation and
 * resolution, row-watch reporting, the round body sent for a course or range session, and parsing
 * of the handicap strokes reply. Each test builds its own inputs and asserts on the outputs of
 * static rule classes or on the files the spool writes.
 */
using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Tests.ServiceFolders;

/// <summary>
/// Implements IDisposable so the per-instance temp directory is removed after each test; xUnit
/// creates a fresh instance for every test method, so tests do not share clip files.
/// </summary>
public class SharingTests : IDisposable
{
    /// <summary>
    /// The prefixed temp subdirectory is unique per instance, so the "clip.mp4" that Request writes
    /// cannot collide between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("wt-share-").FullName;

    /// <summary>
    /// Recursive delete is needed because Request leaves a file in the directory, except where
    /// spooling has moved it out.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Builds a request holding one video, one screenshot and one artifact, which is three files in
    /// all; LossSummary and AttemptedFileCount in the tests below count against that total.
    /// </summary>
    private ShareRequest Request()
    {
        var clip = Path.Combine(_dir, "clip.mp4");
        // The clip has to exist on disk, because spooling moves it and Materialize later reads
        // these three bytes back.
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
        // The spool takes ownership of the request's files, so the original clip path is expected
        // to be gone afterwards.
        var entry = DeferredUploadSpool.Spool(request, "plan_paused", DateTime.UtcNow);
        try
        {
            Assert.False(File.Exists(Path.Combine(_dir, "clip.mp4")));   // moved into the spool
            // Single() also asserts that the spool directory holds exactly one JSON manifest.
            var manifestFile = Directory.GetFiles(entry.Dir!, "*.json").Single();
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestFile));
            // The keys read here ("videos", "source_type", "source_stable_ids", "expected_kinds")
            // pin the manifest to snake_case names.
            var video = doc.RootElement.GetProperty("videos")[0];
            Assert.Equal("camera", video.GetProperty("source_type").GetString());
            Assert.Equal("MON-1", video.GetProperty("source_stable_ids")[0].GetString());
            var artifact = doc.RootElement.GetProperty("artifacts")[0];
            Assert.Equal(2, artifact.GetProperty("expected_kinds").GetArrayLength());

            // Materialize rebuilds a request from the spool entry, and the assertions below check
            // that label, source fields, client media id, bytes, content type and artifact
            // dimensions all survive the round trip.
            var back = DeferredUploadSpool.Materialize(entry);
            Assert.Equal(("Down the line", "camera", @"\\.\DISPLAY2"),
                (back.VideoFiles[0].Label, back.VideoFiles[0].SourceType, back.VideoFiles[0].SourceDeviceName));
            Assert.Equal(request.VideoFiles[0].ClientMediaId, back.VideoFiles[0].ClientMediaId);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(back.VideoFiles[0].FilePath));
            Assert.Equal("image/jpeg", back.Screenshots[0].ContentType);
            Assert.Equal([9, 9], back.Screenshots[0].Bytes);
            Assert.Equal((640, 2.4), (back.Artifacts[0].Width, back.Artifacts[0].DurationSeconds));

            // Deleting the spooled video shows that Materialize needs every referenced file and
            // throws FileNotFoundException rather than returning a partial request.
            File.Delete(back.VideoFiles[0].FilePath);
            Assert.Throws<FileNotFoundException>(() => DeferredUploadSpool.Materialize(entry));
        }
        finally { Directory.Delete(entry.Dir!, recursive: true); }
    }

    [Fact]
    public void Loss_summary_counts_every_spooled_file_of_a_dropped_upload()
    {
        var request = Request();
        // Builds the manifest directly from the rules without touching disk, using the file names
        // AssignFileNames gives the request.
        var manifest = DeferredUploadRules.ToManifest(request, DeferredUploadRules.AssignFileNames(request), DateTime.UtcNow, "plan_paused");
        // One dropped upload made of one video, one screenshot and one artifact gives (1 upload, 3
        // files).
        Assert.Equal((1, 3), DeferredUploadRules.LossSummary([manifest]));
    }

    [Fact]
    public void Partial_drain_keeps_only_failed_parts_and_deferrals_expire_after_14_days()
    {
        var request = Request();
        var names = DeferredUploadRules.AssignFileNames(request);
        var manifest = DeferredUploadRules.ToManifest(request, names, DateTime.UtcNow, "upload_failed");
        // Subset re-targets the manifest to capture "cap-2" and keeps only what the FailedParts
        // lists name; with one index failed, the subset here holds one video and no screenshots.
        var subset = DeferredUploadRules.Subset(manifest, new FailedParts([], [0], []), "cap-2");
        Assert.Equal(("cap-2", 1, 0), (subset.CaptureId, subset.Videos.Count, subset.Screenshots.Count));
        // Of the three files, the one still failed is excluded and 3 - 1 = 2 are reported as
        // landed.
        Assert.Equal(2, DeferredUploadRules.LandedFiles(manifest, subset).Count);

        var now = DateTime.UtcNow;
        // 13 days old is not expired and 15 days is; the exact 14-day boundary is not tested.
        Assert.False(DeferredUploadRules.IsExpired(now.AddDays(-13), now));
        Assert.True(DeferredUploadRules.IsExpired(now.AddDays(-15), now));
        // With the jallelia wire open all three files are attempted; with it closed the one
        // artifact is left out, which gives 2.
        Assert.Equal(3, ShotUploadRules.AttemptedFileCount(request, jalleliaWireOpen: true));
        Assert.Equal(2, ShotUploadRules.AttemptedFileCount(request, jalleliaWireOpen: false));
    }

    [Fact]
    public void A_round_from_before_the_start_is_continued_waited_for_or_closed()
    {
        // Cases traced: no remembered round gives None; equal ids give Continuing; a null fourth
        // argument gives Forget; a different current round with true gives Complete; a count of 1
        // gives Wait, 3 gives Incomplete, and false for the third argument gives Incomplete even
        // at 0.
        Assert.Equal(RoundReconcileAction.None, RoundReconcileRules.Decide(null, "r1", true, false, 0));
        Assert.Equal(RoundReconcileAction.Continuing, RoundReconcileRules.Decide("r1", "r1", true, false, 0));
        Assert.Equal(RoundReconcileAction.Forget, RoundReconcileRules.Decide("r1", null, true, null, 0));
        Assert.Equal(RoundReconcileAction.Complete, RoundReconcileRules.Decide("r1", "r2", true, true, 0));
        Assert.Equal(RoundReconcileAction.Wait, RoundReconcileRules.Decide("r1", null, true, false, 1));
        Assert.Equal(RoundReconcileAction.Incomplete, RoundReconcileRules.Decide("r1", null, true, false, 3));
        Assert.Equal(RoundReconcileAction.Incomplete, RoundReconcileRules.Decide("r1", null, false, false, 0));
    }

    [Fact]
    public void Rows_left_unclaimed_past_the_confirm_time_are_reported_once_and_vanished_ones_are_named()
    {
        var t0 = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // suspects is state shared by every Evaluate call below; it records first-seen times and
        // what has already been reported.
        var suspects = new Dictionary<string, SuspectRow>();
        var claimed = new HashSet<string> { "c" };
        WatchedRow[] rows = [new("a", 7), new("b", 7), new("c", 7)];
        var hour = TimeSpan.FromMinutes(60);

        // At t0, "c" is claimed and skipped while "a" and "b" become suspects, and nothing is
        // reported before the hour has passed.
        Assert.Null(ShotRowWatchRules.Evaluate(rows, claimed.Contains, suspects, t0, hour));
        Assert.Equal(["a", "b"], suspects.Keys.Order());
        claimed.Add("b");
        // At 61 minutes "b" has since been claimed, so only "a" is reported, and its first-seen
        // time is t0.
        var report = ShotRowWatchRules.Evaluate(rows, claimed.Contains, suspects, t0.AddMinutes(61), hour)!;
        Assert.Equal((new WatchedRow("a", 7), t0), (Assert.Single(report.Present), report.OldestFirstSeenUtc));
        Assert.Null(ShotRowWatchRules.Evaluate(rows, claimed.Contains, suspects, t0.AddMinutes(90), hour));   // once

        // At 91 minutes "a" is no longer listed but was already reported, so nothing comes back,
        // while "d" is newly tracked.
        var next = ShotRowWatchRules.Evaluate([new("d", 8)], claimed.Contains, suspects, t0.AddMinutes(91), hour);
        Assert.Null(next);                                      // a reported row going away is not news
        // At 95 minutes the list is empty and "d" is named as vanished, even though it was seen
        // only 4 minutes earlier.
        Assert.Equal(new WatchedRow("d", 8), Assert.Single(ShotRowWatchRules.Evaluate([], claimed.Contains, suspects, t0.AddMinutes(95), hour)!.Vanished));
    }

    [Fact]
    public void Shots_are_owed_until_the_server_holds_their_revision_and_practice_closes_by_what_it_has()
    {
        UploadShotRow Row(string id, int rev) => new(id, 1, new Dictionary<string, object?>(), Revision: rev);
        // "a" is held at revision 1 and is not owed; "b" has revision 2 against the server's 1,
        // and "c" is missing from the server map, so both are owed.
        var owed = ShotTailRules.Owed([Row("a", 1), Row("b", 2), Row("c", 0)], new Dictionary<string, int> { ["a"] = 1, ["b"] = 1 });
        Assert.Equal(["b", "c"], owed.Select(r => r.ShotId));

        // Status 201 counts as created, and so does 200 when the elapsed time is 30 s but not 5
        // min; a round resolved before is never counted as created, even on 201.
        Assert.True(RoundResolveRules.WasCreated(201, null, previouslyResolved: false));
        Assert.True(RoundResolveRules.WasCreated(200, TimeSpan.FromSeconds(30), false));
        Assert.False(RoundResolveRules.WasCreated(200, TimeSpan.FromMinutes(5), false));
        Assert.False(RoundResolveRules.WasCreated(201, null, previouslyResolved: true));

        // A real round starting with nothing recorded and no guest skips the final upload as an
        // unused handover, while a guest or an inactivity timeout sends it.
        Assert.Equal(PracticeFinalUpload.SkipNothingToReport, PracticeCloseRules.Decide(PracticeCloseReason.GsProExited, false, 0, true));
        Assert.Equal(PracticeFinalUpload.SkipHandoverUnused, PracticeCloseRules.Decide(PracticeCloseReason.RealRoundStarted, true, 0, false));
        Assert.Equal(PracticeFinalUpload.Upload, PracticeCloseRules.Decide(PracticeCloseReason.RealRoundStarted, true, 0, hasGuest: true));
        Assert.Equal(PracticeFinalUpload.Upload, PracticeCloseRules.Decide(PracticeCloseReason.InactivityTimeout, true, 0, false));
    }

    [Fact]
    public void ZaltaRia_round_body_scores_course_rounds_by_hole_and_counts_shots_for_the_range()
    {
        // A course round body has kind "round", is stroke scored with game type 0, and carries no
        // total_shots.
        var body = ZaltaRiaRoundMapper.BuildRoundBody(ScorecardTests.ZaltaRiaRound(), "hw-1", null, "Old Course", "2.1", "in_progress", null);
        Assert.Equal(("round", true, 0), (body["kind"], body["is_stroke_scored"], (int)body["game_type_index"]));
        Assert.False(body.ContainsKey("total_shots"));
        var holes = (List<Dictionary<string, object>>)body["holes"];
        Assert.True(holes[0].ContainsKey("pin_pos"));
        // pin_pos is left out rather than sent empty when a hole has no cup position.
        Assert.False(holes[1].ContainsKey("pin_pos"));                   // no cup known
        var players = (List<Dictionary<string, object>>)body["players"];
        Assert.Equal([1, 2], players.Select(p => (int)p["id"]));
        var cy = players[1];
        // Player 2 is expected at total 5, one under par, through 1 hole, from the White tee.
        Assert.Equal((5, -1, 1, "White"), ((int)cy["total"], (int)cy["vs_par"], (int)cy["thru"], (string)cy["tee"]));
        var open = ((List<Dictionary<string, object>>)cy["scores"])[1];
        // An unfinished hole score has completed false and no vs_par key.
        Assert.Equal((false, false), ((bool)open["completed"], open.ContainsKey("vs_par")));

        // A training driving-range round has kind "driving_range", is not stroke scored, has
        // total_shots 0, and carries no holes or per-player scores.
        var range = ZaltaRiaRoundMapper.BuildRoundBody(
            ScorecardTests.ZaltaRiaRound(RenriVex.Core.Models.GameType.TRAINING, RenriVex.Core.Models.GameSubType.TRAINING_DRIVING_RANGE),
            "hw-1", null, null, null, "in_progress", null);
        Assert.Equal(("driving_range", false, 0), (range["kind"], range["is_stroke_scored"], (int)range["total_shots"]));
        Assert.False(range.ContainsKey("holes"));
        Assert.False(((List<Dictionary<string, object>>)range["players"])[0].ContainsKey("scores"));
    }

    [Fact]
    public void Handicap_strokes_reply_is_read_per_player_and_a_reply_for_another_round_is_refused()
    {
        const string body = """
            {"round_id":41,"players":[
              {"player_id":1,"strokes":2,"received":2,"holes":[3,7],"strokes_by_hole":{"3":1,"7":1,"x":4},"handicap_index_display":"12.4","missing":[]},
              {"player_id":2,"received":0,"missing":["index"],"notice":"Add an index"},
              {"strokes":9}]}
            """;
        // The reply belongs to round 41 and matches the request, so mismatch stays false.
        var strokes = RoundHandicapStrokesService.TryParse(body, 41, out var mismatch)!;
        Assert.False(mismatch);
        // The third row lacks player_id and is dropped; in the first row the "x" key of
        // strokes_by_hole is dropped, which leaves 2 holes.
        Assert.Equal(2, strokes.Players.Count);                                 // a row without player_id is dropped
        var first = strokes.ForSlot(1)!;
        // Hole 7 carries 1 stroke and hole 8, absent from the map, reads as 0.
        Assert.Equal((true, 1, 0, "12.4"), (first.HasFigures, first.StrokesOnHole(7), first.StrokesOnHole(8), first.HandicapIndexDisplay));
        Assert.Equal(2, first.StrokesByHole.Count);
        var second = strokes.ForSlot(2)!;
        // Player 2 has no figures, and its "index" entry under missing makes HasNoIndex true.
        Assert.Equal((false, true), (second.HasFigures, second.HasNoIndex));

        // Asking for round 40 returns null and sets mismatch, and a non-JSON body also returns
        // null.
        Assert.Null(RoundHandicapStrokesService.TryParse(body, 40, out mismatch));
        Assert.True(mismatch);
        Assert.Null(RoundHandicapStrokesService.TryParse("<html>", 41, out _));
    }
}
