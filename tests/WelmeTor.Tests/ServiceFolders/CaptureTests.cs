using WelmeTor.Models;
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
    public async Task ZaltaRia_spool_rows_become_webp_stills_that_the_shot_claims()
    {
        var spool = Directory.CreateTempSubdirectory("zaltaria-spool").FullName;
        try
        {
            void Row(string name, string kind, int bodyBytes)
            {
                File.WriteAllText(Path.Combine(spool, name + ".json"), "{\"session\":\"S9\",\"shot_seq\":4,\"kind\":\"" + kind +
                    "\",\"width\":4,\"height\":2,\"bytes_per_pixel\":3,\"ball_speed_mps\":70.5}");
                File.WriteAllBytes(Path.Combine(spool, name + ".bin"), new byte[bodyBytes]);
            }
            Row("a", ZaltaRiaCaptureContract.KindImpact, 24);
            Row("b", "thermal", 24);                                   // no capture kind: dropped
            Row("c", ZaltaRiaCaptureContract.KindBallView, 10);        // body still being written: left
            var now = DateTime.UtcNow;
            await using var collector = new ZaltaRiaCaptureCollector(() => new ArtifactOptions { Enabled = true }, () => spool, () => now);

            await collector.CollectAsync(spool, CancellationToken.None);

            Assert.Equal(["c.bin", "c.json"], Directory.GetFiles(spool).Select(Path.GetFileName).Order());
            var still = Assert.Single(collector.ClaimFor("shot-1", now.AddSeconds(2), 70.5f, null));
            Assert.Equal((ZaltaRiaCaptureContract.KindImpact, "image/webp", 4, 2), (still.Kind, still.MimeType, still.Width, still.Height));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(still.Bytes, 0, 4));
            Assert.Empty(collector.ClaimFor("shot-2", now.AddSeconds(2), null, null));
        }
        finally { Directory.Delete(spool, true); }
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
}
