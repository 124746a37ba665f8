using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.ServicesLZ;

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
}
