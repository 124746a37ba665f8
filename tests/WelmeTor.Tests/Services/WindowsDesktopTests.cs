/*
 * Checks how a bay's desktop window is read from a delivered JSON record and merged into the held
 * state. It also checks how that state becomes decisions about ending Explorer or starting it
 * again, through static rule methods fed a fixed clock. The last test writes a report to a temp
 * file and builds a WindowsDesktopService over it. This shows whether the next run takes over an
 * Explorer end recorded by the previous one.
 */
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class WindowsDesktopTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Delivered_window_is_parsed_then_adopted_and_keeps_the_desktop_on()
    {
        var window = WindowsDesktopService.ParseDelivered(
            """{"id":"w1","expires_at":"2026-01-10T13:00:00Z","updated_at":"2026-01-10T11:59:00Z"}""");
        // Timestamps parse as UTC and a delivered window has false in its last field; a record
        // lacking the timestamps, or no record, gives null.
        Assert.Equal(new DesktopWindow("w1", Now.AddHours(1), Now.AddMinutes(-1), false), window);
        Assert.Null(WindowsDesktopService.ParseDelivered("""{"id":"w1"}"""));
        Assert.Null(WindowsDesktopService.ParseDelivered(null));

        // Reconciling into an empty state acknowledges the delivered window; it expires an hour
        // ahead, so it stands, and Want reports the window status with no stand-down reason.
        var state = WindowsDesktopRules.Reconcile(DesktopWindowState.None, window, Now);
        Assert.True(state.Acknowledged);
        var stands = WindowsDesktopRules.Stands(state.Window, Now);
        Assert.Equal((false, WindowsDesktopRules.StatusWindow, (string?)null),
            WindowsDesktopRules.Want(new WindowsDesktopInputs(true, stands, false)));
    }

    [Fact]
    public void Explorer_is_ended_at_most_three_times_and_given_back_only_if_we_ended_it()
    {
        // Ending is allowed at a count of 2 but not once MaxEnds is reached; Start is returned
        // only when the third argument is true.
        Assert.Equal(WindowsDesktopAction.End, WindowsDesktopRules.Decide(true, true, false, 2));
        Assert.Equal(WindowsDesktopAction.None, WindowsDesktopRules.Decide(true, true, true, WindowsDesktopRules.MaxEnds));
        Assert.Equal(WindowsDesktopAction.Start, WindowsDesktopRules.Decide(false, false, true, 0));
        Assert.Equal(WindowsDesktopAction.None, WindowsDesktopRules.Decide(false, false, false, 0));
        Assert.Equal((false, WindowsDesktopRules.StatusHeld, WindowsDesktopRules.HeldStandDown),
            WindowsDesktopRules.Want(new WindowsDesktopInputs(true, false, true)));
    }

    [Fact]
    public void A_bay_opened_window_survives_an_unacknowledged_delivery_of_the_same_expiry()
    {
        // The delivered expiry is one second later than the bay's, yet it is taken as the same
        // window: its id replaces local, OpenedAtBay stays true and the state is acknowledged.
        var opened = WindowsDesktopRules.OpenAtBay("local", Now.AddHours(1), Now);
        var delivered = new DesktopWindow("portal-1", Now.AddHours(1).AddSeconds(1), Now.AddSeconds(5), false);
        var state = WindowsDesktopRules.Reconcile(opened, delivered, Now.AddSeconds(10));
        Assert.Equal(("portal-1", true, true), (state.Window!.Id, state.Window.OpenedAtBay, state.Acknowledged));
    }

    [Fact]
    public void The_report_file_says_who_ended_explorer_and_the_next_run_takes_that_end_over()
    {
        // A unique name keeps parallel runs from sharing a report file.
        var path = Path.Combine(Path.GetTempPath(), "wt-desk-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var (report, _) = WindowsDesktopRules.Report(true, WindowsDesktopRules.StatusWindow, false, true, null, Now, null);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(report));
            // The constructor reads the report at the given path; only the first report, whose
            // fourth argument is true, gives EndedByUs true.
            Assert.True(new WindowsDesktopService(() => Now, () => false, path).EndedByUs);
            (report, _) = WindowsDesktopRules.Report(false, WindowsDesktopRules.StatusDisabled, true, false, null, Now, null);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(report));
            Assert.False(new WindowsDesktopService(() => Now, () => false, path).EndedByUs);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
