using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services;

// Runs a staff button: checks the action against the principal and — only if allowed —
// invokes the handler the caller supplied for that action.
public sealed class StaffActionService(IReadOnlyDictionary<StaffAction, Action<PinPrincipal, object?>> acts)
{
    // `argument` carries the choice some actions ask for — null for the rest. A string
    // argument is written to the log with the action.
    public bool Run(StaffAction action, PinPrincipal? principal, object? argument = null)
    {
        if (!StaffActionRules.Allowed(action, principal))
        {
            App.Log("Pin", $"Staff controls: {action} refused for PIN '{principal?.Name}' " +
                $"(needs {string.Join("/", StaffActionRules.Needs(action).Select(ManagedPinRules.Token))})");
            return false;
        }
        if (!acts.TryGetValue(action, out var act))
        {
            App.Log("Pin", $"Staff controls: {action} has no handler on this bay");
            return false;
        }
        App.Log("Pin", $"Staff controls: {action}{(argument is string reason ? $" ({reason})" : "")} by PIN '{principal?.Name}'");
        act(principal!, argument);
        return true;
    }
}
