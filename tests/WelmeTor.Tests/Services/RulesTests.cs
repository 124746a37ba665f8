using RenriVex.Core.Models.Round;
using WelmeTor.Models;
using WelmeTor.Services;
using Rv = RenriVex.Core.Models;

namespace WelmeTor.Tests.Services;

public class RulesTests
{
    private static readonly string Shared = Path.Combine("rt", "shared", "Microsoft.NETCore.App");

    [Fact]
    public void Runtime_guard_restarts_only_after_a_confirmed_loss_and_names_a_stranded_one_at_once()
    {
        var dir = Path.Combine(Shared, "10.0.1");
        var present = new HashSet<string> { Path.Combine(Shared, "10.0.2", "Microsoft.NETCore.App.deps.json") };
        RuntimeAssessment Assess() => RuntimeIntegrity.Assess(dir, present.Contains, _ => ["10.0.1", "10.0.2", "11.0.0"]);

        var removed = Assess();
        Assert.Equal(RuntimeIntegrityState.Removed, removed.State);
        Assert.Equal("10.0.2", removed.Replacement);

        var tracker = new RuntimeLossTracker();
        Assert.Equal(RuntimeVerdict.Suspected, tracker.Observe([removed]));
        Assert.Equal(RuntimeVerdict.Restart, tracker.Observe([removed]));

        present.Add(Path.Combine(dir, "Microsoft.NETCore.App.deps.json"));
        Assert.Equal(RuntimeVerdict.Intact, tracker.Observe([Assess()]));
        present.Clear();
        Assert.Equal(RuntimeVerdict.Stranded, tracker.Observe([Assess()]));
        Assert.Equal(RuntimeIntegrityState.Unknown, RuntimeIntegrity.Assess("not-a-runtime", _ => true, _ => []).State);
    }

    [Fact]
    public void Update_failures_are_told_apart_by_their_reason()
    {
        Assert.Equal(UpdateFailureKind.NotResponding, UpdateFailureRules.Classify(null));
        Assert.Equal(UpdateFailureKind.ServiceNeedsRestart, UpdateFailureRules.Classify(" "));
        Assert.Equal(UpdateFailureKind.Damaged, UpdateFailureRules.Classify("SHA-256 mismatch on download"));
        Assert.Equal(UpdateFailureKind.Network, UpdateFailureRules.Classify("HttpRequestException: No such host is known"));
        Assert.Equal(UpdateFailureKind.Other, UpdateFailureRules.Classify("disk full"));
    }

    [Fact]
    public void Lock_command_is_decided_once_and_its_receipt_is_chased_three_times()
    {
        var entry = LockCommandRules.Entry("r1", new LockCommandDecision(LockCommandOutcome.Refused, "unlicensed"), DateTime.UtcNow);
        Assert.False(entry.Ok);
        Assert.False(LockCommandRules.ShouldDecide(entry, "r1"));
        Assert.True(LockCommandRules.ShouldDecide(entry, "r2"));
        Assert.True(LockCommandRules.ReceiptDue(entry, "r1", 2, inFlight: false));
        Assert.False(LockCommandRules.ReceiptDue(entry, "r1", 3, inFlight: false));
        Assert.False(LockCommandRules.ReceiptDue(entry with { ReceiptSent = true }, "r1", 0, inFlight: false));
    }

    [Fact]
    public void Log_tail_drops_a_partial_first_line_and_keeps_the_last_lines()
    {
        Assert.Equal(new[] { "b", "c" }, LogTailRules.Tail("tial a\nb\nc\n", true));
        Assert.Equal(new[] { "b", "c" }, LogTailRules.Tail("a\r\nb\r\nc", false, 2));
        Assert.Empty(LogTailRules.Tail("", false));
    }

    [Fact]
    public void Timed_staff_use_goes_on_the_wire_as_set_time()
    {
        Assert.Equal("set_time", WindowModelRules.StaffUseMode(UnlockDuration.ForMinutes(40)));
        Assert.Equal("next_booking", WindowModelRules.StaffUseMode(UnlockDuration.UntilBooking));
    }

    [Fact]
    public void Putting_mode_follows_the_club_and_is_put_right_by_the_shot()
    {
        var sent = new List<PuttingModeAction>();
        var notes = new List<string>();
        var gsproAnswers = true;
        var putting = new PuttingModeCoordinator(a => { sent.Add(a); return gsproAnswers; }, notes.Add);
        var putter = ClubCatalog.InCategory(ClubCategory.Putter)[0];
        var driver = ClubCatalog.InCategory(ClubCategory.Driver)[0];

        putting.OnClubSelected(putter);
        putting.OnClubSelected(putter);
        Assert.Equal(new[] { PuttingModeAction.EnterPutting }, sent);

        gsproAnswers = false;
        putting.OnClubSelected(driver);
        Assert.True(putting.BelievedOn); // not confirmed, so still believed on

        putting.OnShotObserved(wasPutt: false);
        Assert.False(putting.BelievedOn);
        Assert.Empty(notes);
        putting.OnShotObserved(wasPutt: true);
        Assert.Contains("could not be switched", Assert.Single(notes));
    }

    private static ZaltaRiaShot Shot(int number, bool putt, Rv.BallLandingTerrain from, float startX, float endX, bool holed) => new()
    {
        Id = "s" + number, PlayerId = "p1", PlayerSlot = 0, PlayerName = "Ann", HoleNumber = 1, ShotNumber = number,
        ShotIndex = number, Club = putt ? Rv.ClubId.PT : Rv.ClubId.PW, StartedTerrain = from,
        EndedTerrain = holed ? Rv.BallLandingTerrain.HoleCup : Rv.BallLandingTerrain.Fairway,
        Start = new(startX, 0, 0), End = new(endX, 0, 0), StartAngleDeg = 0,
        StrokeTypes = [putt ? Rv.StrokeType.PUTTING : Rv.StrokeType.SWING], HoleOut = holed, HoleIn = holed,
        IsDropzoneWithNoPenalty = false, CreatedAtUtc = DateTimeOffset.UnixEpoch, IsMeasured = true,
        LaunchType = Rv.LaunchType.SWING, Raw = Rv.Persist.ShotInfo.Read([]), HasReplay = false,
    };

    [Fact]
    public void Simulator_shots_trigger_chip_in_long_putt_and_wrong_way_from_their_ball_positions()
    {
        var round = new ZaltaRiaRoundSnapshot
        {
            SessionId = "r1", CourseId = 7, GameType = Rv.GameType.ROUND, GameSubType = Rv.GameSubType.STROKE,
            PlayableHoles = [1], Players = [], Holes = [new ZaltaRiaHoleSnapshot(1, 4, false, false, new(100, 0, 0))],
            Shots = [], ReadAtUtc = DateTimeOffset.UnixEpoch,
        };
        var options = new AutoTriggerOptions();
        IReadOnlyList<string> Match(ZaltaRiaShot shot) => ZaltaRiaShotRules.Match(shot, round, options);

        Assert.Equal(new[] { "ChipIn" }, Match(Shot(3, false, Rv.BallLandingTerrain.Rough, 80, 100, holed: true)));
        Assert.Empty(Match(Shot(3, false, Rv.BallLandingTerrain.Fringe, 95, 100, holed: true)));
        Assert.Equal(new[] { "LongPutt" }, Match(Shot(4, true, Rv.BallLandingTerrain.Green, 85, 100, holed: true)));
        Assert.Equal(new[] { "WrongWay" }, Match(Shot(2, false, Rv.BallLandingTerrain.Fairway, 0, -10, holed: false)));
        Assert.Empty(Match(Shot(2, false, Rv.BallLandingTerrain.Fairway, 40, 30, holed: false))); // inside the threshold
    }

    [Fact]
    public void Stand_down_follows_the_portal_unless_this_bay_changed_it_later_and_ends_by_the_clock()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var portal = new StandDownInfo(now.AddDays(30), now, new StandDownOpener("portal"), now, StandDownScope.Default, "maintenance", "sd-1");

        var (opened, openedBy) = StandDownRules.Reconcile(StandDownRecord.Empty, portal, now);
        Assert.Equal(StandDownTransitionKind.Opened, openedBy!.Kind);
        Assert.Equal(now + StandDownRules.MaxLength, opened.State!.ExpiresAtUtc);

        var (lifted, _) = StandDownRules.LiftLocal(opened, 4, "Sam", now.AddMinutes(10));
        Assert.Null(StandDownRules.Reconcile(lifted, portal, now.AddMinutes(11)).Transition); // the older portal word loses

        var (_, expired) = StandDownRules.Reconcile(opened, portal, now.AddDays(31));
        Assert.Equal(StandDownTransitionKind.Lifted, expired!.Kind);
        Assert.Equal(StandDownTransitionKind.Expired, StandDownRules.Expire(opened, now.AddDays(8)).Transition!.Kind);
    }

    [Fact]
    public void A_repeated_portal_stand_down_past_the_ceiling_holds_still_and_ends_at_it()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var portal = new StandDownInfo(now.AddDays(30), now, new StandDownOpener("portal"), now, StandDownScope.Default, "maintenance", "sd-1");

        var (opened, _) = StandDownRules.Reconcile(StandDownRecord.Empty, portal, now);

        Assert.Null(StandDownRules.Reconcile(opened, portal, now.AddMinutes(1)).Transition);
        Assert.Null(StandDownRules.Reconcile(StandDownRecord.Empty, portal, now.AddDays(8)).Transition);
    }
}
