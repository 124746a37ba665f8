/*
 * Immutable positional records for booking-extension options, requests, outcomes and results, plus
 * a booking summary and a heartbeat settings payload; being records, they compare by value.
 */
namespace WelmeTor.Models;

public record BookingExtensionOption(int Minutes, long? PriceCents, string Currency, string Label);

public record BookingExtensionRequest(
    string Id,
    string Status,
    string Mode,
    int Minutes,
    string? CheckoutUrl,
    DateTime? ExpiresAtUtc,
    string? FailureCode = null,
    string? FailureReason = null);

public record BookingExtensionOutcome(
    string Id,
    string Status,
    string Mode,
    int Minutes,
    string? FailureReason,
    string? FailureCode = null);

/// <summary>
/// Request and Reason default to null, so a result can be built from Success and Error alone.
/// </summary>
public record ExtensionRequestResult(bool Success, string? Error, BookingExtensionRequest? Request = null, string? Reason = null);

public record BookingSummary(int Id, DateTime StartAt, DateTime EndAt, int PlayerCount);
public record HeartbeatSettingsPayload(AppConfiguration? Settings, string? SettingsHash);
