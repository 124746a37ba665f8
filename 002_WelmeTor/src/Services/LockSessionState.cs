using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelmeTor.Services;

/// <summary>
/// Persistent "the previous lock session was dirty" sidecar. It is meant for state worth preserving:
/// a staged booking-details memo, a live check-in grant, a hold for the next booking, a relock grace
/// window after the last exit, or a dismissed hold. A crash, reboot or reinstall can then restore that
/// state instead of dropping back to a clean slate.
/// </summary>
public sealed record LockSessionRecord(
    [property: JsonPropertyName("saved_at")] string SavedAt,
    [property: JsonPropertyName("active_booking_id")] int? ActiveBookingId,
    [property: JsonPropertyName("memo_booking_id")] int? MemoBookingId,
    [property: JsonPropertyName("memo_pin_hash")] string? MemoPinHash,
    [property: JsonPropertyName("grant")] bool Grant,
    [property: JsonPropertyName("grant_expires_at")] string? GrantExpiresAt,
    [property: JsonPropertyName("grant_kind")] string? GrantKind,
    [property: JsonPropertyName("admit_next_booking_by")] string? AdmitNextBookingBy,
    [property: JsonPropertyName("relock_grace_until")] string? RelockGraceUntil,
    [property: JsonPropertyName("use_options")] LockSessionUseOptions UseOptions,
    [property: JsonPropertyName("dismissed_hold_updated_at")] string? DismissedHoldUpdatedAt = null,
    // Whether the grant is for every bay rather than this bay only. Absent (false) on an older record.
    // Only meaningful while `grant` itself is held.
    [property: JsonPropertyName("grant_yields")] bool GrantYields = false,
    // The GUID of the action that armed the next-booking hold. Absent on every record written before
    // this field existed.
    [property: JsonPropertyName("admit_next_booking_action_id")] string? AdmitNextBookingActionId = null)
{
    public const string KindStaffChoice = "staff_choice";
    public const string KindManualPin = "manual_pin";

    /// <summary>True when this record has anything worth restoring — otherwise the caller just discards
    /// it (a record that's purely UI options with no member state isn't worth resurrecting).</summary>
    public bool HasContent =>
        MemoBookingId is not null
        || Grant
        || AdmitNextBookingBy is not null
        || RelockGraceUntil is not null
        || DismissedHoldUpdatedAt is not null;   // an operator dismissal must survive a crash past the seat-in grant

    /// <summary>Hashes a manual PIN for the on-disk record so the plaintext is not stored: lowercase hex
    /// SHA-256 of the UTF-8 bytes, with a null PIN treated as empty.</summary>
    public static string HashPin(string pin) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(pin ?? "")))
            .ToLowerInvariant();
}

/// <summary>The staff's Simulator/Monitor checkbox state. <c>DeclinedBy</c> is null when
/// absent/unset.</summary>
public sealed record LockSessionUseOptions(
    [property: JsonPropertyName("start_simulator")] bool StartSimulator,
    [property: JsonPropertyName("start_launch_monitor")] bool StartLaunchMonitor,
    [property: JsonPropertyName("declined_by")] string? DeclinedBy);

/// <summary>A previous session's picker state, restored (when the member opts in to keep it) into
/// the booking-details row.</summary>
public sealed record LockSessionRestore(
    int? MemoBookingId,
    string? MemoPin,
    bool Grant,
    DateTime? GrantExpiresUtc,
    string? GrantKind,
    string? AdmitNextBookingBy,
    DateTime? RelockGraceUntil,
    LockSessionUseOptions? UseOptions,
    IReadOnlyList<string> Notes,
    DateTime? DismissedHoldUpdatedAt = null,
    // Whether the grant is for every bay — true restores the fire-everywhere state after a crash
    // restart, so it doesn't silently drop to a this-bay-only hold.
    bool GrantYields = false,
    // The arming action's GUID — binds the "booked earlier" hold to the action that armed it
    // across a crash.
    string? AdmitNextBookingActionId = null)
{
    /// <summary>"Stand by for this member" (the previous session's Walk Up): the grant, or the relock
    /// grace that follows it.</summary>
    public bool WalkInStands => Grant || RelockGraceUntil is not null;

    /// <summary>The "nothing restored, here's why" result. A read / decode failure yields this with a
    /// note rather than a throw.</summary>
    public static LockSessionRestore Nothing(params string[] notes) =>
        new(null, null, false, null, null, null, null, null, notes);
}
