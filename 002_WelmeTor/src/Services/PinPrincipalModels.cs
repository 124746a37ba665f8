using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>Who authorized the current action: a portal-managed principal, or a bundled-mode group that has
/// no identity -- the name is then the role.</summary>
public sealed record PinPrincipal(int? Id, string Name, IReadOnlySet<string> Permissions)
{
    /// <summary>Bundled mode's identities, fixed and without an id.</summary>
    public static readonly PinPrincipal LegacyStaff =
        new(null, "Staff PIN", new HashSet<string>(StringComparer.Ordinal) { ManagedPinRules.Token(PinPermission.Unlock) });
    public static readonly PinPrincipal LegacyAdmin =
        new(null, "Admin PIN", new HashSet<string>(ManagedPinRules.ConsoleFamily.Select(ManagedPinRules.Token), StringComparer.Ordinal));

    public bool Holds(PinPermission permission) => Permissions.Contains(ManagedPinRules.Token(permission));
    public bool HoldsAny(IEnumerable<PinPermission> permissions) => permissions.Any(Holds);
}

/// <summary>One roster entry as the PIN cache keeps it.</summary>
public sealed record CachedManagedPin(int Id, string Name, IReadOnlyList<string> Permissions, System.DateTime? ExpiresAtUtc,
                                      System.DateTime UpdatedAtUtc, byte[] Hash, byte[] Salt)
{
    public PinPrincipal Principal => new(Id, Name, new HashSet<string>(Permissions, StringComparer.Ordinal));
    public bool IsExpired(System.DateTime nowUtc) => ExpiresAtUtc is { } expiry && nowUtc > expiry;
}

/// <summary>The PIN gate's verdict: who authorized, and why a PIN was refused -- a pin that matches nothing
/// and one whose grant has lapsed are not the same situation.</summary>
public sealed record PinAuthorization(PinOutcome Outcome, PinPrincipal? Principal, IReadOnlyList<PinPermission> Needed)
{
    public bool IsGranted => Outcome == PinOutcome.Granted;

    public static PinAuthorization NoMatch(IReadOnlyList<PinPermission> needed) => new(PinOutcome.NoMatch, null, needed);

    /// <summary>The dialog prose for a refusal, or none when there is no refusal to report.</summary>
    public string? RefusalMessage => Outcome switch
    {
        PinOutcome.Expired => "This PIN has expired.",
        PinOutcome.Denied => "This PIN can't " + ManagedPinRules.Describe(Needed) + ".",
        _ => null,
    };
}
