namespace WelmeTor.Services;

public readonly record struct AppWant(
    bool Running, string Identity, bool Manual, bool Fresh, string ActionId,
    int? BookingId = null, string? EntryId = null);
