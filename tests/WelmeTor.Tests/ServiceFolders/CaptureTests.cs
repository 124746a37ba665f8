using WelmeTor.Services.Jallelia;
using WelmeTor.Services.ZaltaRia;

namespace WelmeTor.Tests.ServiceFolders;

public class CaptureTests
{
    [Fact]
    public void ZaltaRia_captures_bind_to_the_shot_whose_speeds_agree_and_only_once()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var correlator = new ZaltaRiaCaptureCorrelator(() => now);
        PendingZaltaRiaCapture Seen(int seq, int secondsBeforeShot, float ball)
        {
            var p = correlator.GetOrCreate("S1", seq, now.AddSeconds(-secondsBeforeShot), "/stage", out _)!;
            p.BallSpeedMps = ball;
            p.Rendered[ZaltaRiaCaptureContract.KindBallView] =
                new RenderedCapture(ZaltaRiaCaptureContract.KindBallView, $"/stage/{seq}.webp", 640, 480);
            return p;
        }
        Seen(1, 3, 60f);           // closest, but another ball
        var mine = Seen(2, 12, 71.5f);
        correlator.GetOrCreate("S1", 3, now, "/stage", out _);   // nothing rendered yet

        var claim = correlator.TryClaim("shot-a", now, 71.5f, null);
        Assert.Equal((ZaltaRiaClaimOutcome.Bound, 2), (claim.Outcome, claim.Capture!.ShotSeq));
        Assert.Same(mine, claim.Capture);
        Assert.Equal(ZaltaRiaClaimOutcome.ShotAlreadyBound, correlator.TryClaim("shot-a", now, 71.5f, null).Outcome);
        Assert.Null(correlator.GetOrCreate("S1", 2, now, "/stage", out _));   // a late generation can't reopen it
        Assert.Equal(ZaltaRiaClaimOutcome.NoneInWindow, correlator.TryClaim("shot-b", now.AddMinutes(-2), null, null).Outcome);
    }

    [Fact]
    public void ZaltaRia_rows_render_flipped_when_bottom_up_and_refuse_unknown_layouts()
    {
        var args = ZaltaRiaCaptureRenderer.BuildArgs("in.bin", "out.webp", 640, 480, "rgba", lossless: false, quality: 90);
        Assert.Contains("-s 640x480", args);
        Assert.Contains("-vf vflip", args);
        Assert.Contains("-lossless 0 -q:v 90", args);
        var topDown = ZaltaRiaCaptureRenderer.BuildArgs("in.bin", "out.webp", 640, -480, "gray", lossless: true, quality: 90);
        Assert.DoesNotContain("vflip", topDown);
        Assert.Contains("-lossless 1 -an", topDown);
        Assert.Null(ZaltaRiaCaptureRenderer.PixelFormat(2));
    }

    [Fact]
    public void Jallelia_autostart_is_removed_only_for_a_managed_launcher_that_has_not_stood_down()
    {
        var present = new JalleliaAutostartSnapshot("other", "bay", 0, 0, null, null, null, null, DateTime.UtcNow, null);
        var absent = present with { Task = "absent" };
        Assert.True(JalleliaLifecyclePolicy.ShouldRemoveAutostart(managed: true, stoodDown: false, present));
        Assert.False(JalleliaLifecyclePolicy.ShouldRemoveAutostart(true, stoodDown: true, present));
        Assert.False(JalleliaLifecyclePolicy.ShouldRemoveAutostart(false, false, present));
        Assert.False(JalleliaLifecyclePolicy.ShouldRemoveAutostart(true, false, absent));
        Assert.True(JalleliaLifecyclePolicy.ShouldRemoveAutostart(true, false, absent with { StartupShortcuts = 1 }));

        var stopped = DateTime.UtcNow;
        Assert.False(JalleliaLifecyclePolicy.ShouldStartLauncher(true, false, stopped, stopped.AddSeconds(30)));
        Assert.True(JalleliaLifecyclePolicy.ShouldStartLauncher(true, false, stopped, stopped.AddMinutes(3)));
        Assert.False(JalleliaLifecyclePolicy.ShouldStartLauncher(true, true, stopped, stopped.AddMinutes(3)));
    }

    [Fact]
    public void Jallelia_launcher_window_is_kept_in_its_chosen_state_and_moved_at_most_three_times()
    {
        Assert.Equal(JalleliaWindowChoice.Tray, JalleliaWindowRules.Effective(new() { Window = "Tray", Maximized = true }, out _));
        Assert.Equal(JalleliaWindowChoice.Normal, JalleliaWindowRules.Effective(new() { Maximized = false }, out _));
        Assert.Null(JalleliaWindowRules.Effective(new() { Window = "Fullscreen" }, out var unknown));
        Assert.True(unknown);

        Assert.Equal(JalleliaKeepAction.HideToTray, JalleliaWindowRules.Keep(JalleliaWindowChoice.Tray, visible: true, minimized: true, false, false, false));
        Assert.Equal(JalleliaKeepAction.Maximize, JalleliaWindowRules.Keep(JalleliaWindowChoice.Maximized, true, false, false, false, false, maximized: false));
        Assert.Equal(JalleliaKeepAction.None, JalleliaWindowRules.Keep(JalleliaWindowChoice.Minimized, true, false, shownByStaff: true, false, false));
        Assert.Equal(JalleliaKeepAction.None, JalleliaWindowRules.Keep(JalleliaWindowChoice.Minimized, true, false, false, false, appliedByThisProcess: true, keep: false));
        Assert.Equal(JalleliaKeepAction.Restore, JalleliaWindowRules.Keep(null, visible: false, false, false, false, appliedByThisProcess: true));

        JalleliaMoveAction Move(int moves, bool? onChosen = false, int ticks = 2) =>
            JalleliaWindowRules.MoveToChosen(JalleliaWindowChoice.Normal, kept: true, ticks, false, false, keep: true, moves, onChosen);
        Assert.Equal(JalleliaMoveAction.Move, Move(2));
        Assert.Equal(JalleliaMoveAction.GaveUp, Move(3));
        Assert.Equal(JalleliaMoveAction.None, Move(0, onChosen: null));
        Assert.Equal(JalleliaMoveAction.None, Move(0, ticks: 1));
        var moved = DateTime.UtcNow;
        Assert.Equal((3, 0), (JalleliaWindowRules.MovesAfterStaying(3, moved, moved.AddSeconds(59)), JalleliaWindowRules.MovesAfterStaying(3, moved, moved.AddSeconds(60))));
    }
}
