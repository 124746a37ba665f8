/*
 * Pairs a success flag and error text with an optional booking sync claim, which defaults to null.
 */
namespace WelmeTor.Models;

public record BookingSyncResult(
    bool Success,
    string Error,
    BookingSyncClaim? Claim = null);
