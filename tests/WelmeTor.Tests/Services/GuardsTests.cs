/*
 * Tests guard rules: when a stopped connector may be relaunched, the daily cap on crash bundles,
 * path scrubbing in crash text, and the seal check that decides whether a cached asset may be
 * served. Down builds one baseline input in which the connector has been gone a minute under a
 * running gspro, and each case flips a single field.
 */
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class GuardsTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Baseline: the connector has been absent for 1 minute and the gspro window present for 2
    /// minutes, with no reset, attempts or failures.
    /// </summary>
    static GspConnectRelaunchInput Down(bool stoppedByUs = false, bool stoodDown = false, int failures = 0) =>
        new(KeepRunning: true, GsproRunning: true, GsproWindowPresent: true, ConnectRunning: false,
            ConnectAbsentSinceUtc: Now.AddMinutes(-1), GsproWindowSinceUtc: Now.AddMinutes(-2), NowUtc: Now,
            StoppedByWelmeTor: stoppedByUs, ResetInFlight: false, ConsecutiveFailures: failures,
            LastAttemptUtc: null, LastSuccessUtc: null, NoConnectorAfterReset: false, StoodDown: stoodDown);

    [Fact]
    public void Connector_is_relaunched_only_when_nothing_holds_it()
    {
        // Stopped by us, stood down, or at MaxConsecutiveFailures each hold the relaunch.
        Assert.Equal(GspConnectRelaunchVerdict.Fire, GspConnectRelaunchRule.Decide(Down()).Verdict);
        Assert.Equal(GspConnectRelaunchVerdict.Hold, GspConnectRelaunchRule.Decide(Down(stoppedByUs: true)).Verdict);
        Assert.Equal(GspConnectRelaunchVerdict.Hold, GspConnectRelaunchRule.Decide(Down(stoodDown: true)).Verdict);
        Assert.Equal(GspConnectRelaunchVerdict.Hold,
            GspConnectRelaunchRule.Decide(Down(failures: GspConnectRelaunchRule.MaxConsecutiveFailures)).Verdict);
        // Absent for only 5 s gives NotNow rather than Hold.
        Assert.Equal(GspConnectRelaunchVerdict.NotNow,
            GspConnectRelaunchRule.Decide(Down() with { ConnectAbsentSinceUtc = Now.AddSeconds(-5) }).Verdict);
    }

    [Fact]
    public void Crash_bundles_are_capped_at_five_a_day()
    {
        // Four bundles in the last 4 hours leave room for one more; a fifth within the day reaches
        // the cap of five.
        var four = Enumerable.Range(1, 4).Select(h => Now.AddHours(-h)).ToList();
        Assert.True(CrashReportRules.ShouldSpoolBundle(four, Now));
        Assert.False(CrashReportRules.ShouldSpoolBundle(four.Append(Now.AddHours(-5)), Now));
        // A bundle from 25 hours ago is outside the day and does not count.
        Assert.True(CrashReportRules.ShouldSpoolBundle(four.Append(Now.AddHours(-25)), Now));
    }

    [Fact]
    public void A_scrubbed_path_keeps_the_text_after_it()
    {
        // Only the path is replaced; the text after it is kept.
        Assert.Equal("Access to <path> is denied.", CrashReportRules.ScrubPaths(@"Access to C:\Users\bob\a.txt is denied."));
    }

    [Fact]
    public void A_cached_asset_is_served_only_while_it_matches_its_seal()
    {
        var path = Path.Combine(Path.GetTempPath(), "wt-asset-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            File.WriteAllBytes(path, [1, 2, 3]);
            // An unsealed file is refetched, a sealed one is served, and changing one byte after
            // sealing makes it refetch again.
            Assert.Equal(CachedAssetVerdict.Refetch, CachedAssetStore.Resolve(path));
            CachedAssetStore.Seal(path);
            Assert.Equal(CachedAssetVerdict.Serve, CachedAssetStore.Resolve(path));
            File.WriteAllBytes(path, [1, 2, 4]);
            Assert.Equal(CachedAssetVerdict.Refetch, CachedAssetStore.Resolve(path));
        }
        finally
        {
            CachedAssetStore.Discard(path);
        }
    }
}
