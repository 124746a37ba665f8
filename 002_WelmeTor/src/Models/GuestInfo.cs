/*
 * Guest records and results pairing a success flag and error with optional, null-defaulting
 * payloads.
 */
namespace WelmeTor.Models;

public record GuestInfo(int Id, string? Name, string? Email, string? Phone, string? SgtUsername, string? SgtId);
public record GuestResult(bool Success, string? Error, GuestInfo? Guest = null, bool WasCreated = false);
public record GuestQrCodeResult(bool Success, string? Error, string? Code = null, string? Url = null, DateTime? ExpiresAt = null);

public record QrPlayerSlot(int Slot, string? Name, bool Linked);

/// <summary>
/// Guest is nullable, so a completion can name a slot without a guest.
/// </summary>
public record GuestQrCompletion(int Id, int Slot, GuestInfo? Guest);
