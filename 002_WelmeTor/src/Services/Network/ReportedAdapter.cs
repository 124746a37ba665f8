using System.Collections.Generic;
using System.Net;

namespace WelmeTor.Services.Network;

public sealed record ReportedIpv4(IPAddress Address, int PrefixLength);

/// <summary>
/// A physical/virtual NIC whose status we want to report.
/// </summary>
public sealed record ReportedAdapter(
    int InterfaceIndex,
    string Name,
    string Description,
    string Type,
    bool Up,
    string? Mac,
    bool? DhcpEnabled,
    bool DefaultRoute,
    IReadOnlyList<ReportedIpv4> Ipv4,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);
