/*
 * Immutable record of one player on a booking; the last four fields default to null.
 */
namespace WelmeTor.Models;

public record BookingPlayer(
    int PlayerId, string Name, string? Email, string? Phone, string Role,
    string? SgtId = null, decimal? Handicap = null, string? Tee = null, string? Handedness = null);
