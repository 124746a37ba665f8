using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// A connected display: its key, the display it refers to, its venue label,
/// and the host monitor name when one was resolved.
/// </summary>
public sealed record ConnectedScreen(string Key, DisplayRef Display, string VenueLabel, string? MonitorName);
