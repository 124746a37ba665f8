using System.Drawing;
using WelmeTor.Services.Display;
using WelmeTor.Services.Video;

namespace WelmeTor.Tests.ServiceFolders;

public class DisplayVideoTests
{
    private static LogicalDisplayInfo Display(string device, int index, params string[] ids) =>
        new(device, index, new Rectangle(index * 1920, 0, 1920, 1080),
            ids.Select(id => new PhysicalMonitor(id, "Model " + id)).ToList());

    [Fact]
    public void Saved_stable_ids_bind_before_the_device_name_which_only_stands_in_for_a_source_without_ids()
    {
        var topology = new[] { Display(@"\\.\DISPLAY1", 0, "MON-A"), Display(@"\\.\DISPLAY2", 1, "MON-B") };

        var byId = DisplaySourceResolver.Resolve(["MON-B"], @"\\.\DISPLAY1", null, topology);
        Assert.Equal((DisplayMatchRule.StableId, @"\\.\DISPLAY2"), (byId.Rule, byId.Candidates.Single().DeviceName));

        var byName = DisplaySourceResolver.Resolve([], @"\\.\DISPLAY1", null, topology);
        Assert.Equal((DisplayMatchRule.DeviceName, @"\\.\DISPLAY1"), (byName.Rule, byName.Candidates.Single().DeviceName));

        var gone = DisplaySourceResolver.Resolve(["MON-Z"], @"\\.\DISPLAY1", null, topology);
        Assert.Equal(DisplayMatchRule.None, gone.Rule);
        Assert.Empty(gone.Candidates);

        Assert.True(DisplaySourceResolver.SameDisplay(["MON-A"], @"\\.\DISPLAY9", ["MON-A"], @"\\.\DISPLAY1"));
        Assert.False(DisplaySourceResolver.SameDisplay(["MON-A"], @"\\.\DISPLAY1", ["MON-B"], @"\\.\DISPLAY1"));
        Assert.True(DisplaySourceResolver.SameDisplay([], @"\\.\DISPLAY1", ["MON-B"], @"\\.\display1"));

        Assert.Equal(BackfillAction.Fill, MonitorIdBackfill.Decide([], ["MON-A"]));
        Assert.Equal(BackfillAction.KeepIntersecting, MonitorIdBackfill.Decide(["MON-A", "MON-C"], ["MON-A"]));
        Assert.Equal(BackfillAction.RejectDisjoint, MonitorIdBackfill.Decide(["MON-C"], ["MON-A"]));
        Assert.Equal(BackfillAction.None, MonitorIdBackfill.Decide(["MON-A"], []));
    }

    [Fact]
    public void Placement_refuses_a_model_only_match_on_two_displays_and_names_displays_model_first()
    {
        LogicalDisplayInfo Twin(string device, int index, string id) =>
            new(device, index, new Rectangle(index * 1920, 0, 1920, 1080), [new PhysicalMonitor(id, "ASUS VU239H")]);
        var topology = new[] { Twin(@"\\.\DISPLAY1", 0, "MON-A"), Twin(@"\\.\DISPLAY2", 1, "MON-B") };
        (Rectangle, double)? Metrics(LogicalDisplayInfo d) => (new Rectangle(d.Bounds.X, 0, 1920, 1040), 1.25);

        Assert.Null(DisplayPlacementResolver.Resolve(["MON-Z"], null, "ASUS VU239H", topology, Metrics, out var reason));
        Assert.Equal("target matched 2 displays by monitor model only", reason);
        var placed = DisplayPlacementResolver.Resolve(["MON-B"], null, "ASUS VU239H", topology, Metrics, out _)!;
        Assert.Equal((@"\\.\DISPLAY2", 1920, 1.25, 2), (placed.Display.DeviceName, placed.WorkingArea.X, placed.Scale, placed.AllBounds.Count));
        Assert.Null(DisplayPlacementResolver.Resolve(["MON-B"], null, null, topology, _ => null, out reason));
        Assert.EndsWith("work area or scale unavailable", reason);

        Assert.Equal("ASUS VU239H — Display 2", DisplayNames.Canonical(topology[1]));
        Assert.Equal("ASUS VU239H + Dell U2720Q — Display 1 (mirrored, 2 screens)",
            DisplayNames.Canonical(new LogicalDisplayInfo(@"\\.\DISPLAY1", 0, new Rectangle(0, 0, 1920, 1080),
                [new PhysicalMonitor("MON-A", "ASUS VU239H"), new PhysicalMonitor("MON-C", "Dell U2720Q")])));
        Assert.Equal(@"\\.\DISPLAY3", DisplayNames.Canonical(null, @"\\.\DISPLAY3", 1));
    }

    [Fact]
    public void Restart_planner_rebinds_a_moved_display_and_defers_while_the_topology_settles()
    {
        var saved = new SavedDisplayIdentity(["MON-B"], @"\\.\DISPLAY2", null);
        var current = new DisplayTopologyBinding(1, new Rectangle(1920, 0, 1920, 1080), @"\\.\DISPLAY2", ["MON-B"]);
        var moved = new[] { Display(@"\\.\DISPLAY3", 0, "MON-B") };

        var plan = ScreenRestartPlanner.Plan(saved, current, moved, topologySettling: false);
        Assert.Equal((RestartAction.Rebind, @"\\.\DISPLAY3", 0), (plan.Action, plan.NewBinding!.LogicalDeviceName, plan.NewBinding.OutputIndex));
        Assert.Equal(RestartAction.Defer, ScreenRestartPlanner.Plan(saved, current, moved, topologySettling: true).Action);
        Assert.Equal(RestartAction.TargetMissing, ScreenRestartPlanner.Plan(saved, current, [], false).Action);
    }

    [Fact]
    public void Segment_names_and_encoder_order_drive_the_ffmpeg_buffers()
    {
        var local = new DateTime(2026, 3, 1, 14, 5, 9, DateTimeKind.Local);
        Assert.Equal(local.ToUniversalTime(), FfmpegBufferServiceBase.ParseSegmentStamp("seg_20260301_140509"));
        Assert.Null(FfmpegBufferServiceBase.ParseSegmentStamp("clip_20260301_140509"));
        Assert.Equal((1080, 0), (FfmpegBufferServiceBase.TargetHeight("1080p"), FfmpegBufferServiceBase.TargetHeight("Native")));

        var bench = new EncoderBenchmarkResult("fp", "t", [
            new EncoderResult("h264_qsv", true, 240, 500),
            new EncoderResult("h264_nvenc", true, 610, 200),
            new EncoderResult("h264_amf", false),
            new EncoderResult("libx264", true, 90, 1300)]);
        Assert.Equal(["h264_nvenc", "h264_qsv", "libx264"], HardwareEncoderProbe.OrderFrom(bench));
        Assert.Contains("-crf 21", HardwareEncoderProbe.BuildH264EncoderArgs("libx264", 70, "high", false));
        Assert.Contains("-cq 10", HardwareEncoderProbe.BuildH264EncoderArgs("h264_nvenc", 100, "high", false));
        Assert.True(HardwareEncoderProbe.LooksLikeEncoderOpenFailure("[h264_nvenc] OpenEncodeSessionEx failed: out of memory"));
        Assert.False(HardwareEncoderProbe.LooksLikeEncoderOpenFailure("Conversion failed!"));

        Assert.Equal("rtsp://admin:p%40ss@10.0.0.9:554/stream1",
            RtspBufferService.WithCredentials("rtsp://10.0.0.9:554/stream1", "admin", "p@ss"));
        Assert.Equal("rtsp://u:v@cam/s", RtspBufferService.WithCredentials("rtsp://u:v@cam/s", "admin", "x"));
    }

    [Fact]
    public void Segment_plan_drops_the_open_tail_pads_gaps_and_trims_to_the_capture_window()
    {
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        SegmentPlanRules.ProbedSegment Seg(double start, double dur) => new(t0.AddSeconds(start), dur, 1000);
        var segments = new[] { Seg(0, 2), Seg(2, 2), Seg(10, 2), Seg(12, 0.2) };   // 6 s gap, then an open tail

        var plan = SegmentPlanRules.Plan(segments, new SegmentPlanRules.PlanInputs(90, 2, t0.AddSeconds(3),
            TimeSpan.FromSeconds(5), t0.AddSeconds(13), NeedsScale: false));
        Assert.Equal([0, 1, 2], plan.Kept);
        Assert.Equal(SegmentPlanRules.DropKind.OpenTail, plan.Drops.Single().Kind);
        Assert.Equal(("filter-complex", 6.0), (plan.Assembly, plan.GapPads[1]));
        Assert.Equal((12.0, 5.0, 3.0), (plan.ContentDuration, plan.TargetDuration, plan.TrimStart));

        var copy = SegmentPlanRules.Plan(segments[..2], new SegmentPlanRules.PlanInputs(90, 2, null, null, t0.AddSeconds(4), false));
        Assert.Equal(("stream-copy", false), (copy.Assembly, copy.NeedsTrim));
        Assert.Equal("no_segments", SegmentPlanRules.Plan([], new SegmentPlanRules.PlanInputs(90, 2, null, null, t0, false)).FailureReason);
    }

    [Fact]
    public void Screen_recorder_ladder_drops_gpu_resize_first_and_stops_on_a_lost_source()
    {
        var gpu = ScreenRecorderPlanner.Plan((1920, 1080), "h264_nvenc", true, () => true);
        Assert.Equal((ScreenResize.Gpu, true), (gpu.Resize, gpu.UsePatchedFfmpeg));
        Assert.Equal(ScreenResize.Cpu, ScreenRecorderPlanner.Plan((1920, 1080), "h264_qsv", true, () => true).Resize);

        var next = ScreenRecorderPlanner.NextRung(ScreenRecorderRung.Normal, ScreenResize.Gpu, true, false,
            "Error reinitializing filters", 0);
        Assert.Equal(ScreenRecorderRung.NoGpuResize, next!.Value.Rung);
        Assert.Null(ScreenRecorderPlanner.NextRung(ScreenRecorderRung.Normal, ScreenResize.Gpu, true, false,
            "ddagrab: AcquireNextFrame failed", 3));
        Assert.Null(ScreenRecorderPlanner.NextRung(ScreenRecorderRung.Normal, ScreenResize.Cpu, true, false, "exit 1", 0));
    }
}
