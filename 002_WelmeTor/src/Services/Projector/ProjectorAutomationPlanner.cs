using WelmeTor.Services.Network;

namespace WelmeTor.Services.Projector;

/// <summary>
/// The pure decision inside ProjectorService.Reconcile: "what should this beat do?"
/// No service state, no I/O — every input is a parameter, "now" included, so each
/// scenario is exact in tests. Reconcile executes whatever Plan returns; no power
/// command ever goes out on assumed state.
/// </summary>
public enum ProjectorPlanStep
{
    /// <summary>Nothing held, no power command — settled, inside a transition window,
    /// throttled, or nothing resolved to act on.</summary>
    Skip,
    /// <summary>Observed on the first read: the event announced before the projector
    /// finished booting, and this beat is the confirmation.</summary>
    Confirmed,
    /// <summary>Observed, but only on the throttled retry — the held beats announced
    /// a change this node hadn't made yet when they first ran.</summary>
    ConfirmedAfterRetry,
    /// <summary>Nothing answered after the bounded retries — stop.</summary>
    Abandon,
    /// <summary>Send the desired state's power command this beat.</summary>
    Command,
}

public readonly record struct ProjectorPlanInput(
    ProjectorDesire Desired,
    ProjectorPowerState PolledPower,
    ProjectorReachability Health,
    DateTime TransitionUntilUtc,
    int Attempts,
    int MaxAttempts,
    DateTime NextAttemptUtc,
    bool OverrideActive,
    bool LocalGrant,
    DateTime NowUtc);

public static class ProjectorAutomationPlanner
{
    public static ProjectorPlanStep Plan(in ProjectorPlanInput s)
    {
        if (s.Desired == ProjectorDesire.None) return ProjectorPlanStep.Skip;
        if (s.OverrideActive || s.LocalGrant) return ProjectorPlanStep.Skip;

        var target = s.Desired == ProjectorDesire.On
            ? ProjectorPowerState.On : ProjectorPowerState.Off;

        // Already there and reachable: confirmed. A beat that got here on its first
        // attempt saw the change itself.
        if (s.Health == ProjectorReachability.Ok
            && s.PolledPower == target)
            return s.Attempts <= 1
                ? ProjectorPlanStep.Confirmed
                : ProjectorPlanStep.ConfirmedAfterRetry;

        // Inside the transition window a poll that says the wrong thing is progress,
        // not silence (warm-up/cool-down was commanded, PowerOnSeconds still running).
        var inWindow = s.TransitionUntilUtc > s.NowUtc
            || s.PolledPower is ProjectorPowerState.Warming or ProjectorPowerState.Cooling;
        if (inWindow) return ProjectorPlanStep.Skip;

        // Throttled: even a disagreement waits for the bounded retry cadence.
        if (s.NowUtc < s.NextAttemptUtc) return ProjectorPlanStep.Skip;

        // Exhausted: stop retrying.
        if (s.Attempts >= s.MaxAttempts) return ProjectorPlanStep.Abandon;

        return ProjectorPlanStep.Command;
    }
}
