/*
 * Tests how a delivered app instruction becomes a want with an identity, how that want maps to a
 * keep state, and how an unexpired local entry overrides the delivered answer. It also covers the
 * relaunch-window and reapply checks and which simulator the bay activity rule names. Every test
 * runs against one fixed UTC instant, so expiry cases can be checked by adding minutes.
 */
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class AppWindowAndSoftwareTests
{
    /// <summary>
    /// A fixed instant keeps the expiry arithmetic below exact.
    /// </summary>
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a delivered answer issued one minute before Now and expiring five minutes after it,
    /// so any time past Now+5 counts as stale.
    /// </summary>
    static AppDesiredInfo Delivered(AppAnswerState state, string source, string? entryId = null, int? bookingId = null) =>
        new(state, source, Now.AddMinutes(-1), "a1", [], Now.AddMinutes(5), bookingId, Fresh: true, EntryId: entryId);

    [Fact]
    public void A_staff_use_want_carries_its_entry_and_a_stale_answer_asks_nothing()
    {
        // A staff-use answer keeps its entry id "e7" but yields Fresh false, even though the
        // delivered answer is marked fresh.
        var want = AppWindowRules.Want(Delivered(AppAnswerState.Running, AppWindowRules.SourceStaffUse, "e7"), Now);
        Assert.Equal(("e7", true, false), (want?.EntryId, want?.Running, want?.Fresh));

        // A booking answer drops the entry id and keeps booking id 42 with Fresh true.
        var booking = AppWindowRules.Want(Delivered(AppAnswerState.Running, AppWindowRules.SourceBooking, "e7", 42), Now);
        Assert.Equal((null, 42, true), (booking?.EntryId, booking?.BookingId, booking?.Fresh));

        // At Now+6 the answer has expired, so no want is produced.
        Assert.Null(AppWindowRules.Want(Delivered(AppAnswerState.Running, AppWindowRules.SourceBooking), Now.AddMinutes(6)));
    }

    [Fact]
    public void Keep_state_follows_the_acted_identity()
    {
        var run = new AppWant(true, "id-1", false);
        // When the acted identity matches the want's, the keep state follows Running, and flipping
        // Running gives Closed.
        Assert.Equal(new AppKeepState(AppKeepKind.Running, "id-1"), AppWindowRules.KeepStateOf(false, run, "id-1"));
        Assert.Equal(AppKeepKind.Closed, AppWindowRules.KeepStateOf(false, run with { Running = false }, "id-1").Kind);
        // A mismatched identity ("id-0") gives Pending; no want and no identity gives None.
        Assert.Equal(AppKeepKind.Pending, AppWindowRules.KeepStateOf(false, run, "id-0").Kind);
        Assert.Equal(AppKeepState.None, AppWindowRules.KeepStateOf(false, null, null));
    }

    [Fact]
    public void An_edited_manual_instruction_is_carried_out_again()
    {
        var action = Guid.NewGuid().ToString();
        // Both wants share the same action id and differ only in ChoiceId.
        AppWant? Manual(string choice) => AppWindowRules.Want(new AppDesiredInfo(AppAnswerState.Running,
            AppWindowRules.SourceManual, Now.AddMinutes(-1), action, [], Now.AddMinutes(5), ChoiceId: choice), Now);
        // Since the choice id changes the identity, the edited instruction reads as Pending and is
        // carried out again.
        Assert.Equal(AppKeepKind.Pending, AppWindowRules.KeepStateOf(false, Manual("c2"), Manual("c1")?.Identity).Kind);
    }

    [Fact]
    public void A_local_entry_wins_until_it_expires()
    {
        // The local entry closes gspro and is valid from Now-2 to Now+3.
        var entry = new AppLocalEntry("e1", AppWindowRules.SourceStaffUse,
            new Dictionary<string, string> { ["gspro"] = AppWindowRules.StateClosed }, Now.AddMinutes(-2), Now.AddMinutes(3));
        var delivered = Delivered(AppAnswerState.Running, AppWindowRules.SourceBooking, bookingId: 5);

        // While the entry is valid it overrides the delivered Running answer and reports its own
        // entry id.
        var want = AppWindowRules.EffectiveWant(entry, "gspro", delivered, Now);
        Assert.Equal((false, "e1"), (want?.Running, want?.EntryId));
        // At Now+4 the entry has expired and the delivered Running answer applies again.
        Assert.True(AppWindowRules.EffectiveWant(entry, "gspro", delivered, Now.AddMinutes(4))?.Running);
    }

    [Fact]
    public void Relaunch_window_reads_presence_from_the_keep_state()
    {
        // A Running keep state makes the window present, and Pending makes it absent despite a
        // true second argument.
        Assert.True(BayAppRelaunchRules.Window(new AppKeepState(AppKeepKind.Running, "w"), false, 0, false).Present);
        Assert.False(BayAppRelaunchRules.Window(new AppKeepState(AppKeepKind.Pending, null), true, 0, false).Present);
        // With no keep state, the other inputs decide presence.
        Assert.True(BayAppRelaunchRules.Window(AppKeepState.None, true, 3, false).Present);
        // Having run is not enough on its own; a Running keep state is needed, or a run seen since
        // counting began.
        Assert.False(BayAppRelaunchRules.WantedGivenItRan(true, AppKeepState.None, seenRunningSinceCountBegan: false));
        Assert.True(BayAppRelaunchRules.WantedGivenItRan(true, new AppKeepState(AppKeepKind.Running, "w"), false));
    }

    [Fact]
    public void Connector_windows_are_placed_only_when_a_mode_is_set()
    {
        // With no window mode nothing is reapplied; a Hidden mode is applied once and not again.
        Assert.False(GspConnectRules.ShouldReapply(null, keepWindow: true, appliedBefore: false));
        Assert.True(GspConnectRules.ShouldReapply(GspConnectWindowMode.Hidden, keepWindow: false, appliedBefore: false));
        Assert.False(GspConnectRules.ShouldReapply(GspConnectWindowMode.Hidden, keepWindow: false, appliedBefore: true));
    }

    [Fact]
    public void Bay_activity_names_the_simulator_in_play_and_its_stopped_feeder()
    {
        // Two simulators run; the connector feeding gspro is stopped, and the launch monitor feeds
        // that connector.
        BayActivityInput[] products =
        [
            new("gspro", "simulator", true, null),
            new("zaltaria", "simulator", true, null),
            new("gspconnect", "connector", false, "gspro"),
            new("jallelia_launcher", "launch_monitor", true, "gspconnect"),
        ];
        // A gspro shot 3 minutes ago names gspro on shot basis and lists the stopped connector as
        // down.
        var byShot = BayActivityRule.Evaluate(products, new LastShot(Now.AddMinutes(-3), "gspro"), Now);
        Assert.Equal(("gspro", BayActivityRule.BasisShot, BayActivityRule.FeedersDown), (byShot.Simulator, byShot.Basis, byShot.Feeders));
        Assert.Equal(["gspconnect"], byShot.Down!);

        // An hour-old shot gives way to the configured simulator, with no feeders reported.
        var configured = BayActivityRule.Evaluate(products, new LastShot(Now.AddHours(-1), "gspro"), Now, configured: "zaltaria");
        Assert.Equal(("zaltaria", BayActivityRule.BasisConfigured, BayActivityRule.FeedersNone),
            (configured.Simulator, configured.Basis, configured.Feeders));
        // With no shot and nothing configured, no simulator is named.
        Assert.Null(BayActivityRule.Evaluate(products, null, Now).Simulator);
    }
}
