namespace WelmeTor.Services.Network;

/// <summary>
/// L2/L3 neighbor: a network address together with its MAC address.
/// </summary>
public sealed record Neighbor(string Address, string Mac);
