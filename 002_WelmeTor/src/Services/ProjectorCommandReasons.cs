using WelmeTor.Services.Projector;

namespace WelmeTor.Services;

/// <summary>The wire reason a projector command or target is sent with, by its origin.</summary>
public static class ProjectorCommandReasons
{
    /// <summary>The reason word for a command from <paramref name="origin"/> toward <paramref name="target"/>.</summary>
    public static string For(ProjectorCommandOrigin origin, ProjectorPowerState target) => origin switch
    {
        ProjectorCommandOrigin.ManualTab => "manual",
        ProjectorCommandOrigin.Portal => "portal_command",
        ProjectorCommandOrigin.StaffUnlock => "staff_unlock",
        ProjectorCommandOrigin.RemoteUnlock => "remote_unlock",
        ProjectorCommandOrigin.UnlockEnd => "unlock_ended",
        ProjectorCommandOrigin.LockRequest => "lock_request",
        ProjectorCommandOrigin.StandDownEnd => "stand_down_ended",
        ProjectorCommandOrigin.StandingManual => "standing_answer",
        _ => target == ProjectorPowerState.On ? "booking_start" : "booking_end",
    };

    /// <summary>
    /// Whether the command comes from the automation's own loop (a target it converges on),
    /// not from a person's one-off command at the tab or the portal.
    /// </summary>
    public static bool IsAutomation(ProjectorCommandOrigin origin)
        => origin is not (ProjectorCommandOrigin.ManualTab or ProjectorCommandOrigin.Portal);
}
