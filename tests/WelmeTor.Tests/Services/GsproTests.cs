/*
 * Tests the one-copy guard for gspro and its connectors, parsing of licence replies from the
 * update service, key masking, the auto-lock decisions, and the choice of round-defaults layout
 * from build facts. Each case feeds literal inputs to a static rule method and checks the result.
 */
using GspTools.Core.Configuration;
using GspTools.Core.Services;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class GsproTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void One_copy_guard_keeps_the_oldest_gspro_and_its_own_connector()
    {
        // gspro 10 started 9 minutes ago and 20 one minute ago; connector 11 belongs to 10 and
        // connector 21 to 20.
        GsproCopy[] gspro = [new(20, Now.AddMinutes(-1)), new(10, Now.AddMinutes(-9))];
        ConnectCopy[] connect = [new(11, 10, Now.AddMinutes(-8)), new(21, 20, Now.AddSeconds(-50))];
        // The oldest copy, 10, is kept, and 20 and its connector 21 are ended; no reset is needed
        // because 10 already has its connector.
        var plan = GsproOneCopyRules.Plan(gspro, connect, Now)!;
        Assert.Equal((10, false), (plan.KeepPid, plan.ResetNeeded));
        Assert.Equal([20], plan.EndGspro);
        Assert.Equal([21], plan.EndConnect);

        // When the kept copy has no connector of its own, a reset is needed.
        var orphaned = GsproOneCopyRules.Plan(gspro, [new(21, 20, Now.AddSeconds(-50))], Now)!;
        Assert.True(orphaned.ResetNeeded);
        // A single gspro with its connector needs no plan.
        Assert.Null(GsproOneCopyRules.Plan([gspro[1]], [connect[0]], Now));
    }

    [Fact]
    public void Licence_replies_from_the_update_service_are_read_and_the_key_masked()
    {
        // "OK" is followed by JSON; "ERROR" is followed by a kind and a message; a null reply
        // reads as service_unavailable.
        var ok = GsproLicenseRules.ParseServiceReply("""OK {"locked":false}""");
        Assert.True(ok.Ok);
        Assert.False(ok.Locked);
        Assert.Equal("invalid_key", GsproLicenseRules.ParseServiceReply("ERROR invalid_key bad key").ErrorKind);
        Assert.Equal("service_unavailable", GsproLicenseRules.ParseServiceReply(null).ErrorKind);
        // Every character except the dashes and the last group is masked.
        Assert.Equal("••••-•••••-ABCDE", GsproLicenseRules.Mask("1234-56789-ABCDE"));

        var valid = new GsProLicense("K-1", true, Now);
        // A valid unlocked licence is auto-locked and stays held after the simulator stands down;
        // an invalid one is not locked.
        Assert.True(GsproLicenseRules.ShouldAutoLock(valid, locked: false));
        Assert.True(GsproLicenseRules.AutoLockHeld(valid, false, simulatorStoodDown: true));
        Assert.False(GsproLicenseRules.ShouldAutoLock(valid with { IsValid = false }, false));
    }

    [Fact]
    public void Round_defaults_layout_follows_the_build_gspro_starts()
    {
        // Version 2018 maps to the Unity2018 layout; 6000 maps to V4 only when its third fact is
        // true, and otherwise to no layout.
        Assert.Equal(RoundDefaultsLayout.Unity2018, GsproRoundDefaultsApplier.LayoutOf(new GsProBuildFacts(2018, null, false)));
        Assert.Equal(RoundDefaultsLayout.V4, GsproRoundDefaultsApplier.LayoutOf(new GsProBuildFacts(6000, null, true)));
        Assert.Null(GsproRoundDefaultsApplier.LayoutOf(new GsProBuildFacts(6000, null, false)));
    }
}
