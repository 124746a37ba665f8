/*
 * Decides what to do with a persisted round from the live round, whether the simulator is running
 * and the finished flag, checking the cases in a fixed order.
 */
namespace WelmeTor.Services.Sharing.Api;

public static class RoundReconcileRules
{
    public const int MaxWaitTicks = 3;

    public static RoundReconcileAction Decide(
        string? persistedSourceRoundId,
        string? liveSourceRoundId,
        bool simulatorRunning,
        bool? finished,
        int ticksWaited,
        int maxWaitTicks = MaxWaitTicks)
    {
        if (string.IsNullOrEmpty(persistedSourceRoundId))
        {
            return RoundReconcileAction.None;
        }

        if (liveSourceRoundId == persistedSourceRoundId)
        {
            return RoundReconcileAction.Continuing;
        }

        if (finished is null)
        {
            return RoundReconcileAction.Forget;
        }

        if (finished == true)
        {
            return RoundReconcileAction.Complete;
        }

        // Waiting happens only while the simulator runs with no live round; with the default of 3,
        // ticksWaited 3 gives Incomplete.
        if (simulatorRunning && liveSourceRoundId is null && ticksWaited < maxWaitTicks)
        {
            return RoundReconcileAction.Wait;
        }

        return RoundReconcileAction.Incomplete;
    }
}
