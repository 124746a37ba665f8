namespace WelmeTor.Services;

/// <summary>
/// A projector window opened by staff at this bay: held on or off in <see cref="Mode"/>
/// until the web's standing answer carries it, it is replaced, or it reaches its end.
/// </summary>
public sealed record ProjectorLocalWindow(
    string Id,
    bool On,
    string Mode,
    bool? YieldsToBooking,
    DateTime ExpiresUtc,
    DateTime OpenedUtc,
    int? BookingId,
    int? PinId,
    string? PinName);
