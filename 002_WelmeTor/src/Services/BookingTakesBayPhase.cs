using System;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// A still-running booking this installation started, with the id of its
/// recorded entry.
/// </summary>
public sealed record HeldBookingInfo(
    BookingInfo Booking,
    DateTime TakesBayAtUtc,
    string EntryId,
    DeliveredLetIn? LetIn);

public sealed record AheadBookingInfo(
    BookingInfo Booking,
    DateTime TakesBayAtUtc,
    DeliveredLetIn? LetIn = null);

/// <summary>
/// An end delivered to the bay, addressed by <see cref="EndId"/>, with
/// <see cref="Acknowledged"/> telling whether it has been confirmed.
/// </summary>
public sealed record BayEndedBooking(
    int BookingId,
    string EndId,
    DateTime OriginalEndUtc,
    bool Acknowledged,
    string? RowEventId = null,
    DateTime? RowAcceptedUtc = null);

/// <summary>
/// A booking this installation ended whose end has not yet been confirmed
/// as applied.
/// </summary>
public sealed record EndedBookingInfo(string Id, int BookingId, DateTime EndedAtUtc);
