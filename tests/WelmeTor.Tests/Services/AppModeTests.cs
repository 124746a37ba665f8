/*
 * Tests the app-mode block a heartbeat carries: which presets are offered, the default, the mode
 * in force and its source ids. It also covers how a locally known mode is weighed against the
 * delivered one, when a block is rejected, and that a configured mode keeps its window settings.
 * Each test parses JSON with JsonDocument and passes the root element to the rule classes.
 */
using System.Text.Json;
using SelraVik.Host;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class AppModeTests
{
    /// <summary>
    /// Three presets are offered; the third has the unrecognised gspro value "sideways", and the
    /// mode in force is the closed-gspro, jallelia View preset chosen by booking 5 at 11:00.
    /// </summary>
    const string Block = """
        {"offered":[{"apps":{"gspro":"running","jallelia":"ThirdPartyConnector"}},
                    {"apps":{"gspro":"closed","jallelia":"View"}},
                    {"apps":{"gspro":"sideways"}}],
         "default":{"apps":{"gspro":"running","jallelia":"ThirdPartyConnector"}},
         "mode":{"apps":{"gspro":"closed","jallelia":"View"}},
         "source":"booking","since":"2026-01-10T11:00:00Z","choice_id":"c1","booking_id":5}
        """;

    [Fact]
    public void Heartbeat_app_mode_block_names_the_offered_presets_and_the_mode_in_force()
    {
        using var doc = JsonDocument.Parse(Block);
        var info = AppModeRules.Parse(doc.RootElement)!;
        // The preset with "sideways" is dropped, so only two presets remain.
        Assert.Equal([AppModeRules.PresetGspro, AppModeRules.PresetJalleliaView], info.Offered.Select(m => m.Preset));
        Assert.Equal(AppModeRules.PresetGspro, info.Default.Preset);
        Assert.Equal((false, JalleliaLauncherApp.View), (info.Mode!.GsproRunning, info.Mode.Jallelia));
        Assert.Equal(("c1", 5), (info.ChoiceId, info.BookingId));

        var own = info.Default;
        var at = new DateTime(2026, 1, 10, 11, 30, 0, DateTimeKind.Utc);
        // At 11:30 a different choice id ("c2") keeps the caller's own mode, while the matching
        // choice "c1" returns the delivered mode.
        Assert.Same(own, AppModeRules.InForce(info, "c2", own, at));
        Assert.Same(info.Mode, AppModeRules.InForce(info, "c1", own, at));
        // At 10:30, before the block's since time of 11:00, the delivered mode is returned even
        // for "c2".
        Assert.Same(info.Mode, AppModeRules.InForce(info, "c2", own, at.AddHours(-1)));
    }

    [Fact]
    public void A_block_without_a_readable_default_or_mode_is_not_trusted()
    {
        using var noMode = JsonDocument.Parse("""{"offered":[],"default":{"apps":{"gspro":"running"}}}""");
        // A block with no mode is rejected unless "leave" is true, in which case Mode is null.
        Assert.Null(AppModeRules.Parse(noMode.RootElement));
        using var leave = JsonDocument.Parse("""{"offered":[],"default":{"apps":{"gspro":"running"}},"leave":true}""");
        Assert.Equal((true, null), (AppModeRules.Parse(leave.RootElement)!.Leave, AppModeRules.Parse(leave.RootElement)!.Mode));
        using var badDefault = JsonDocument.Parse("""{"offered":[],"default":{"apps":{"jallelia":"Bogus"}},"leave":true}""");
        // An unreadable jallelia value in the default rejects the block even when leave is set.
        Assert.Null(AppModeRules.Parse(badDefault.RootElement));
    }

    [Fact]
    public void A_gspro_only_closed_mode_is_named_none_and_not_offered()
    {
        using var doc = JsonDocument.Parse("""
            {"offered":[{"apps":{"gspro":"running"}},{"apps":{"gspro":"closed"}}],
             "default":{"apps":{"gspro":"running"}},"mode":{"apps":{"gspro":"closed"}}}
            """);
        var info = AppModeRules.Parse(doc.RootElement)!;
        // A preset that only closes gspro is named None and is left out of the offered list, while
        // the mode in force can still be None.
        Assert.Equal([AppModeRules.PresetGspro], info.Offered.Select(m => m.Preset));
        Assert.Equal(AppModeRules.PresetNone, info.Mode!.Preset);
    }

    [Fact]
    public void A_configured_mode_keeps_its_own_windows()
    {
        // "Windows" sits beside "apps" in each entry, and ParseEntries keeps it.
        using var doc = JsonDocument.Parse("""[{"apps":{"gspro":"running"},"Windows":{"Gspro":{"Windowed":true}}}]""");
        var entry = Assert.Single(AppModeWindowRules.ParseEntries(doc.RootElement));
        Assert.Equal((true, true), (entry.Apps.GsproRunning, entry.Windows.Gspro?.Windowed));
    }
}
