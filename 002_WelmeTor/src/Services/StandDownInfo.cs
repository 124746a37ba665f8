using System;
using System.Text.Json.Serialization;

namespace WelmeTor.Services;

// Bay stand-down records: the current state, who opened it, the wire-status
// info, the stored record and a transition between two states.

/// <summary>
/// The stand-down authority — who currently owns it and why.
/// </summary>
public sealed record StandDownState(
    DateTime ExpiresAtUtc,
    DateTime OpenedAtUtc,
    StandDownOpener OpenedBy,
    DateTime UpdatedAtUtc,
    StandDownScope Scope,
    string Purpose,
    string? ActionId = null);

/// <summary>Who or what opened a stand-down.</summary>
public sealed record StandDownOpener(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("pin_id")] int? PinId = null,
    [property: JsonPropertyName("pin_name")] string? PinName = null,
    [property: JsonPropertyName("user_id")] int? UserId = null)
{
    /// <summary>Opened with a staff PIN.</summary>
    public const string KindPin = "pin";
    /// <summary>Opened through the portal.</summary>
    public const string KindPortal = "portal";
}

/// <summary>
/// A stand-down as wire-status info.
/// </summary>
public sealed record StandDownInfo(
    DateTime ExpiresAtUtc,
    DateTime? OpenedAtUtc,
    StandDownOpener OpenedBy,
    DateTime? UpdatedAtUtc,
    StandDownScope Scope,
    string Purpose,
    string? Id = null);

/// <summary>
/// The standdown record as read from bay state — wraps the state with its
/// local-change timestamp and acknowledgement flag.
/// </summary>
public sealed record StandDownRecord(StandDownState? State, DateTime? LocalChangeUtc, bool Acknowledged)
{
    public static readonly StandDownRecord Empty = new(null, null, false);
}

/// <summary>
/// A change from one stand-down state to another, with who caused it.
/// </summary>
public sealed record StandDownTransition(
    StandDownTransitionKind Kind,
    StandDownState Before,
    StandDownState After,
    bool ByPortal,
    int? PinId = null,
    string? PinName = null);
