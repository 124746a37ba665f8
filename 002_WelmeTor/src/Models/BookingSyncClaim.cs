/*
 * Immutable record of a claimed booking sync: account, vendor, optional team, optional lease
 * expiry, polling interval and fetch items.
 */
namespace WelmeTor.Models;

public record BookingSyncClaim(
    int AccountId,
    string Vendor,
    string? TeamId,
    DateTime? LeaseExpiresAtUtc,
    int PollIntervalSeconds,
    IReadOnlyList<BookingSyncFetchItem> Fetch);
