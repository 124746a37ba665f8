namespace WelmeTor.Services;

/// <summary>
/// A guest's claim of a QR check-in slot: the slot that now holds the guest, or the error,
/// with <see cref="Expired"/> for an expired code and <see cref="Conflict"/> for a slot already taken.
/// </summary>
public sealed record GuestQrClaimResult(bool Success, string? Error, int? Slot = null, bool Expired = false, bool Conflict = false);
