using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// One display choice for the action panel's screen combos: its token, its
/// label, the display it refers to, whether it is the connected one, and its
/// role, venue and monitor names.
/// </summary>
public sealed record AppScreenChoice(string Token, string Label, DisplayRef? Display,
    bool Connected, string? RoleName, string? VenueLabel, string? MonitorName);
