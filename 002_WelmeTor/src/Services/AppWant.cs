/*
 * Value pairing a wanted running flag with an identity and manual flag, plus optional identifiers.
 */
namespace WelmeTor.Services;

public readonly record struct AppWant(
    bool Running, string Identity, bool Manual, bool Fresh = false, string? ActionId = null,
    int? BookingId = null, string? EntryId = null);
