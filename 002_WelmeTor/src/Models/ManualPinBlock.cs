/*
 * Immutable record holding a PIN, its UTC expiry, two flags and optional Id and Mode.
 */
namespace WelmeTor.Models;

public record ManualPinBlock(
	string Pin,
	DateTime ExpiresAtUtc,
	bool UntilBooking,
	bool BookingPinAllowed,
	string? Id = null,
	string? Mode = null);
