using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

// Who may MAKE the bay do more than watch.
public static class StaffActionRules
{
    private static readonly PinPermission[] None = [];
    private static readonly PinPermission[] Unlock = [PinPermission.Unlock];
    private static readonly PinPermission[] StandDown = [PinPermission.StandDown];
    private static readonly PinPermission[] Update = [PinPermission.Update];
    private static readonly PinPermission[] Exit = [PinPermission.Exit];
    private static readonly PinPermission[] WindowsDesktop = [PinPermission.WindowsDesktop];

    public static IReadOnlyList<PinPermission> Needs(StaffAction action) => action switch
    {
        StaffAction.LockBay or StaffAction.UnlockBay or StaffAction.EndBooking => Unlock,
        StaffAction.ProjectorOn or StaffAction.ProjectorOff or StaffAction.ProjectorRestart
            or StaffAction.ProjectorInput or StaffAction.ProjectorMore or StaffAction.ProjectorOnAsk
            or StaffAction.ProjectorOffAsk or StaffAction.ProjectorWindowApply
            or StaffAction.ProjectorAutomatic => Unlock,
        StaffAction.ModeAsk or StaffAction.ModeApply => Unlock,
        StaffAction.AppRestartAsk or StaffAction.AppRestartApply => Unlock,
        StaffAction.GsproFront => None,
        StaffAction.StandDownOpen or StaffAction.StandDownApply or StaffAction.StandDownLift => StandDown,
        StaffAction.DesktopOpen or StaffAction.DesktopApply or StaffAction.DesktopOff => WindowsDesktop,
        StaffAction.OpenConsole => ManagedPinRules.ConsoleFamily,
        StaffAction.InstallUpdate => Update,
        StaffAction.Exit => Exit,
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    // An action that needs nothing is always allowed; otherwise the principal must hold any
    // one of the permissions it needs.
    public static bool Allowed(StaffAction action, PinPrincipal? principal)
    {
        var needs = Needs(action);
        return needs.Count == 0 || (principal?.HoldsAny(needs) ?? false);
    }

    /// <summary>A staff unlock at the bay goes on to Staff controls only for a PIN that may do
    /// more there than unlock; an unlock-only PIN just unlocks.</summary>
    public static bool OpensAfterUnlock(PinPrincipal? principal) =>
        principal is not null && Enum.GetValues<PinPermission>().Any(p => p != PinPermission.Unlock && principal.Holds(p));

    /// <summary>The refusal reason — describes the ACTION, never the holder.</summary>
    public static string WhyNot(StaffAction action) =>
        "This PIN can't " + ManagedPinRules.Describe(Needs(action)) + ".";

    /// <summary>
    /// The refusal line for the console, update and exit actions, or null when this PIN may do
    /// all three.
    /// </summary>
    public static string? FootWhyNot(PinPrincipal? principal)
    {
        var cannot = new List<string>();
        if (!Allowed(StaffAction.OpenConsole, principal)) cannot.Add("open the console");
        if (!Allowed(StaffAction.InstallUpdate, principal)) cannot.Add("install updates");
        if (!Allowed(StaffAction.Exit, principal)) cannot.Add("exit WelmeTor");

        return cannot.Count switch
        {
            0 => null,
            1 => "This PIN can't " + cannot[0] + ".",
            2 => $"This PIN can't {cannot[0]} or {cannot[1]}.",
            _ => $"This PIN can't {cannot[0]}, {cannot[1]} or {cannot[2]}.",
        };
    }
}
