/*
 * Positional records with value equality holding lease-extension outcomes, managed PIN data,
 * heartbeat booking and plan snapshots, and pending support-capture and process commands keyed by
 * request ID.
 */
using System;
using System.Collections.Generic;

namespace WelmeTor.Models;

public record BuildLeaseExtendResult(int? HttpStatus, string? Status, bool HasLeaseExpiresAt, string? Error);

public record ManagedPinInfo(string Pin, DateTime UpdatedAtUtc);

public record ManagedPinDelivery(
    int Id,
    string Name,
    string Pin,
    IReadOnlyList<string> Permissions,
    DateTime? ExpiresAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// Version and Current may be null, but Upcoming is declared non-nullable.
/// </summary>
public record HeartbeatBookings(long? Version, BookingInfo? Current, IReadOnlyList<BookingSummary> Upcoming);

public record HeartbeatPlan(string? Status, DateTime? ExpiresAtUtc);

public record PendingSupportCapture(string RequestId, string? Note);

public record PendingProcessCommand(string RequestId, string Target, string Action, string? Note);
