using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class UpdateScheduleTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    static UpdateSchedule Armed(string target, UpdateTrigger source, int attempts = 0) =>
        new(target, source, null, Now.AddDays(7), attempts, false);

    [Fact]
    public void Stronger_trigger_or_newer_target_takes_over_and_a_repeat_does_not()
    {
        var policy = Armed("2.0.0", UpdateTrigger.Policy);
        Assert.True(policy.Beats(Armed("2.0.0", UpdateTrigger.Command)));
        Assert.True(policy.Beats(Armed("2.1.0", UpdateTrigger.Policy)));
        Assert.False(policy.Beats(Armed("2.0.0", UpdateTrigger.Policy)));
        Assert.False(Armed("2.0.0", UpdateTrigger.Command).Beats(Armed("2.0.0", UpdateTrigger.Floor)));
        Assert.False(policy.Beats(Armed("1.9.0", UpdateTrigger.Command)));
    }

    [Fact]
    public void Three_failures_block_and_only_a_newer_target_re_arms()
    {
        var blocked = Armed("2.0.0", UpdateTrigger.Policy, attempts: UpdateSchedule.MaxAttempts);
        Assert.True(blocked.IsBlocked);
        Assert.False(Armed("2.0.0", UpdateTrigger.Policy, attempts: 2).IsBlocked);
        Assert.False(blocked.Beats(Armed("2.0.0", UpdateTrigger.Command)));
        Assert.True(blocked.Beats(Armed("2.0.1", UpdateTrigger.Policy)));
    }

    [Fact]
    public void Adopted_command_only_tightens_the_deadline_and_needs_a_new_ack()
    {
        var armed = Armed("2.0.0", UpdateTrigger.Policy) with { Acked = true };
        var later = armed.AdoptCommand("r1", Now.AddDays(30));
        Assert.Equal(("r1", UpdateTrigger.Command, armed.DeadlineUtc, false),
            (later.RequestId, later.Source, later.DeadlineUtc, later.Acked));
        Assert.Equal(Now, armed.AdoptCommand("r2", Now).DeadlineUtc);
    }

    [Fact]
    public void Satisfied_once_installed_reaches_the_target()
    {
        var s = Armed("2.0.0", UpdateTrigger.Floor);
        Assert.True(s.IsSatisfiedBy("2.0.0"));
        Assert.True(s.IsSatisfiedBy("2.1.0"));
        Assert.False(s.IsSatisfiedBy("1.9.9"));
    }

    [Fact]
    public void Account_tab_update_button_follows_the_download()
    {
        Assert.Equal(("Up to date", false), AppUpdateService.OneStepButton("1.0.0", "1.0.0", AppUpdateService.UpdateState.None, false));
        Assert.Equal(("Download and install 1.1.0", true), AppUpdateService.OneStepButton("1.1.0", "1.0.0", AppUpdateService.UpdateState.None, false));
        Assert.Equal(("Install update 1.1.0", true), AppUpdateService.OneStepButton("1.1.0", "1.0.0", AppUpdateService.UpdateState.Ready, false));
        Assert.Equal(("Downloading, then installing…", false), AppUpdateService.OneStepButton("1.1.0", "1.0.0", AppUpdateService.UpdateState.Downloading, true));
    }

    [Fact]
    public void Store_keeps_schedule_and_marker_across_a_restart_and_null_clears_them()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wt-upd-" + Guid.NewGuid().ToString("N"));
        var previous = UpdateScheduleStore.Directory;
        UpdateScheduleStore.Directory = dir;
        try
        {
            Assert.Null(UpdateScheduleStore.LoadSchedule());
            var schedule = new UpdateSchedule("2.0.0", UpdateTrigger.Command, "r9", Now, 1, true);
            UpdateScheduleStore.SaveSchedule(schedule);
            var marker = new UpdateInstallMarker("2.0.0", "1.9.0", Now, "r9", BayWasBusy: true);
            UpdateScheduleStore.SaveMarker(marker);
            Assert.Equal(schedule, UpdateScheduleStore.LoadSchedule());
            Assert.Equal(marker, UpdateScheduleStore.LoadMarker());

            UpdateScheduleStore.SaveSchedule(null);
            UpdateScheduleStore.SaveMarker(null);
            Assert.Null(UpdateScheduleStore.LoadSchedule());
            Assert.Null(UpdateScheduleStore.LoadMarker());
        }
        finally
        {
            UpdateScheduleStore.Directory = previous;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Gate_defers_on_a_live_bay_but_past_the_deadline_only_for_capture_or_upload()
    {
        DateTime? lastShot = Now.AddMinutes(-10);
        var booking = false;
        var upload = false;
        var gate = new BayActivityGate(() => Now, () => lastShot, () => booking,
            () => new[] { Now.AddMinutes(40) }, () => false, () => upload, () => false);

        Assert.Equal("shot_recent", gate.BusyReason(BayBusyTier.Full));
        Assert.Null(gate.BusyReason(BayBusyTier.Minimal));
        lastShot = Now.AddMinutes(-31);
        Assert.Null(gate.BusyReason(BayBusyTier.Full));
        booking = true;
        Assert.Equal("booking_active", gate.BusyReason(BayBusyTier.Full));
        upload = true;
        Assert.Equal("upload_in_flight", gate.BusyReason(BayBusyTier.Minimal));
    }
}
