using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.Models;

public class ModelRulesTests
{
    [Fact]
    public void Fold_moves_the_old_run_keys_onto_the_booking_options()
    {
        var config = new AppConfiguration
        {
            Gspro = new GsproOptions { Run = new GsproRunOptions { Managed = true, StartVia = "direct", KeepOn = true } },
            Jallelia = new JalleliaOptions { Run = new JalleliaRunOptions { Managed = false, App = "View" } },
        };

        var unmapped = SettingsKeyRenames.Fold(config);

        Assert.Empty(unmapped);
        Assert.Equal(GsproLaunchMode.Direct, config.Booking.Gspro.LaunchMode);
        Assert.True(config.Gspro.KeepRunning);
        Assert.Equal(SettingsKeyRenames.JalleliaNotManagedValue, config.Booking.Jallelia.RestartMode);
        Assert.Equal("View", config.Booking.Jallelia.App);
    }

    [Fact]
    public void Fold_reports_an_unknown_start_and_falls_back_to_the_launcher_and_unmanaged_is_none()
    {
        var odd = new AppConfiguration { Gspro = new GsproOptions { Run = new GsproRunOptions { Managed = true, StartVia = "Steam" } } };
        var unmapped = SettingsKeyRenames.Fold(odd);
        Assert.Single(unmapped);
        Assert.Equal(GsproLaunchMode.Launcher, odd.Booking.Gspro.LaunchMode);
        Assert.Null(odd.Booking.Jallelia.RestartMode);

        var off = new AppConfiguration { Gspro = new GsproOptions { Run = new GsproRunOptions { Managed = false, StartVia = "Steam" } } };
        Assert.Empty(SettingsKeyRenames.Fold(off));
        Assert.Equal(GsproLaunchMode.None, off.Booking.Gspro.LaunchMode);
    }

    [Fact]
    public void Local_only_settings_are_stripped_from_a_copy_and_restored_from_the_local_file()
    {
        var local = new AppSettings();
        local.Connections.CloudStorage.AutoSyncFromCloud = true;
        local.Sharing.EmailAddresses.Add("desk@example.test");

        var synced = AppSettings.StripLocalOnly(local);

        Assert.False(synced.Connections.CloudStorage.AutoSyncFromCloud);
        Assert.Equal(["desk@example.test"], synced.Sharing.EmailAddresses);
        Assert.True(local.Connections.CloudStorage.AutoSyncFromCloud);

        AppSettings.RestoreLocalOnly(synced, local);
        Assert.True(synced.Connections.CloudStorage.AutoSyncFromCloud);
    }

    [Fact]
    public void Booking_bound_unlocks_are_open_ended_and_timed_ones_are_not()
    {
        Assert.True(UnlockDuration.UntilBooking.OpenEnded);
        Assert.True(UnlockDuration.ThroughBooking.OpenEnded);
        Assert.True(new UnlockDuration(UnlockDurationKind.NextBookingLetIn).OpenEnded);
        Assert.False(UnlockDuration.ForMinutes(30).OpenEnded);
        Assert.False(UnlockDuration.AtLocalTime(new TimeSpan(18, 30, 0)).OpenEnded);
        Assert.False(new UnlockDuration(UnlockDurationKind.Invalid).OpenEnded);
        Assert.Equal("set_time", WindowModelRules.StaffUseMode(UnlockDuration.ForMinutes(30)));
        Assert.Equal("next_booking", WindowModelRules.StaffUseMode(UnlockDuration.UntilBooking));
    }

    [Fact]
    public void An_end_time_unlock_runs_to_that_local_time_tomorrow_once_it_has_passed()
    {
        var now = new DateTime(2026, 3, 1, 20, 0, 0, DateTimeKind.Utc);
        var offset = TimeSpan.FromHours(-5); // 15:00 local

        var today = StaffUnlockOptionsRules.ExpiryUtc(UnlockDuration.AtLocalTime(new TimeSpan(18, 0, 0)), now, offset);
        Assert.Equal(new DateTime(2026, 3, 1, 23, 0, 0, DateTimeKind.Utc), today);

        // 14:00 local has passed: tomorrow's would be 23 h away, within the 24 h ceiling.
        var tomorrow = StaffUnlockOptionsRules.ExpiryUtc(UnlockDuration.AtLocalTime(new TimeSpan(14, 0, 0)), now, offset);
        Assert.Equal(new DateTime(2026, 3, 2, 19, 0, 0, DateTimeKind.Utc), tomorrow);

        Assert.Equal(now, StaffUnlockOptionsRules.ExpiryUtc(UnlockDuration.At(now), now, offset));
        Assert.NotNull(StaffUnlockOptionsRules.Validate(UnlockDuration.ForMinutes(0)));
        Assert.Null(StaffUnlockOptionsRules.Validate(UnlockDuration.AtLocalTime(new TimeSpan(9, 0, 0))));
    }

    [Fact]
    public void Club_catalog_finds_clubs_by_key_and_groups_them_by_category()
    {
        Assert.Equal("Pitching Wedge", ClubCatalog.Find("wedge-pw")!.Label);
        Assert.Null(ClubCatalog.Find(null));
        Assert.Null(ClubCatalog.Find("spoon"));
        Assert.All(ClubCatalog.InCategory(ClubCategory.Wedge), c => Assert.Equal(ClubCategory.Wedge, c.Category));
        Assert.Single(ClubCatalog.InCategory(ClubCategory.Putter));
        Assert.Equal("hybrid", ClubCatalog.WireValue(ClubCategory.Hybrid));
        Assert.Equal(ClubCatalog.All.Count, ClubCatalog.Categories.Sum(c => ClubCatalog.InCategory(c).Count));
    }

    [Theory]
    [InlineData("\"Native\"", true, true, 0, 0)]
    [InlineData("\"4K\"", true, false, 0, 0)]
    [InlineData("{\"Width\":1920,\"Height\":1080}", true, true, 1920, 1080)]
    [InlineData("{\"Width\":1920}", true, false, 0, 0)]
    [InlineData("null", false, false, 0, 0)]
    public void Launch_resolution_reads_native_or_a_full_size(string json, bool present, bool valid, int width, int height)
    {
        var options = new GsproLaunchOptions { Resolution = JsonDocument.Parse(json).RootElement.Clone() };
        Assert.Equal(present, options.TryReadResolution(out var native, out var w, out var h, out var ok));
        Assert.Equal(valid, ok);
        Assert.Equal(width, w);
        Assert.Equal(height, h);
        Assert.Equal(json == "\"Native\"", native);
    }

    [Fact]
    public void Option_defaults_hold_when_unset_and_a_master_switch_turns_every_part_off()
    {
        var strokes = new HandicapStrokesOptions();
        Assert.True(strokes.ScorecardEnabled);
        Assert.False(strokes.HoleToastEnabled);
        Assert.Equal(TimeSpan.FromSeconds(10), strokes.ToastDuration);
        Assert.Equal(TimeSpan.FromSeconds(15), new HandicapStrokesOptions { ToastSeconds = 60 }.ToastDuration);
        var off = new HandicapStrokesOptions { Enabled = false, ShowHoleToast = true };
        Assert.False(off.HoleToastEnabled || off.ScorecardEnabled || off.OverlayEnabled);

        Assert.Equal(new GspBookingSyncPolicy(false, false, GsproLaunchMode.None), GspBookingSyncPolicy.FromOptions(null));
        Assert.False(GspBookingSyncPolicy.FromOptions(null).AppliesAnyChange);

        Assert.False(new GsproPanelLayout().HasValidShape);
        Assert.True(new GsproPanelLayout { Sources = new int[12], Metric = new bool[12], Enabled = new bool[11] }.HasValidShape);

        Assert.Equal("Enrollment failed.", ErrorMessages.FormatEnrollmentError(null));
        Assert.StartsWith("Invalid enrollment passphrase", ErrorMessages.FormatEnrollmentError("invalid_enrollment_token"));
    }
}
