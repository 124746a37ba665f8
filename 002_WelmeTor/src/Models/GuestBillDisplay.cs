using System;
using System.Collections.Generic;

namespace WelmeTor.Models;

public record BookingInfo(
    int Id,
    DateTime StartAt,
    DateTime EndAt,
    string Status,
    string? BookingPin,
    string? Notes,
    IReadOnlyList<BookingPlayer> Players,
    /// <summary>Parent-side "add time" offer, present while it is still actionable. Absent once
    /// the booking closes or the overtime window lapses, which ends the prompt.</summary>
    BookingExtensionOffer? Extension = null,
    /// <summary>The parent's own not-yet-decided request.</summary>
    BookingExtensionRequest? PendingExtensionRequest = null,
    /// <summary>The terminal verdict of the booking's most recent extension request.</summary>
    BookingExtensionOutcome? LastExtensionOutcome = null,
    /// <summary>Set when this visit is a continuation of another booking.</summary>
    int? ContinuesBookingId = null,
    /// <summary>End of the whole physical session when this visit is one of several chained
    /// continuations bridged into it.</summary>
    DateTime? SessionEndAt = null,
    /// <summary>Bookings that touch this one in time.</summary>
    IReadOnlyList<OverlappingBooking>? Overlapping = null);

/// <summary>A booking that overlaps the one a guest just opened.</summary>
public record OverlappingBooking(
    int Id,
    string BookingPin,
    DateTime StartAt,
    DateTime EndAt,
    string Kind,
    string Title,
    int? PlayerCount);

/// <summary>
/// One way of extending a session.
///
/// <see cref="MaxMinutes"/> is the budget of extra minutes, <see cref="Increments"/> the lengths
/// that may be requested, and <see cref="Options"/> the pre-computed choices.
/// </summary>
public record BookingExtensionOffer(
    string Mode,
    int MaxMinutes,
    IReadOnlyList<int> Increments,
    IReadOnlyList<BookingExtensionOption> Options,
    int PromptBeforeEndMinutes,
    bool StaffGrantAllowed,
    DateTime? ExpiresAtUtc,
    bool VendorPicksLength = false,
    bool? CardOnFile = null);
