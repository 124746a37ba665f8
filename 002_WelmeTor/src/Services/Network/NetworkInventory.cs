using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services.Network;

/// <summary>
/// Gathers the PC's local network picture for the telemetry block.
/// Interfaces, routes and the ARP cache are read locally; no pings are sent
/// to configured hosts. The neighbour section turns the configured host
/// <b>IPs</b> (or hostnames) into MAC matches by reading what the machine
/// learned when it last talked to them.
/// </summary>
public static class NetworkInventory
{
    private const int MaxAdapters = 16;
    private const int MaxNeighbors = 64;

    private static readonly object Lock = new();
    private static readonly Dictionary<string, string> ResolvedHosts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Resolving = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, Neighbor>? _sticky;

    private static string StickyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WelmeTor", "network-neighbors.json");

    /// <summary>
    /// The wire block for the telemetry payload, plus a change hash for the
    /// heartbeat cadence (same fields → same form). Adapter order is the OS
    /// enumeration order so the block — and the hash — are stable sweep to
    /// sweep; each adapter capped so a degenerate machine can't bloat the beat.
    /// </summary>
    public static (Dictionary<string, object?> block, string changeHash) BuildBlock(IReadOnlyList<string> configuredHosts)
    {
        var adapters = ReadAdapters();
        var neighbors = UpdateNeighbors(configuredHosts);

        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["adapters"] = adapters.Take(MaxAdapters).Select(a => new Dictionary<string, object?>
            {
                ["name"] = a.Name,
                ["description"] = a.Description,
                ["type"] = a.Type,
                ["up"] = a.Up,
                ["mac"] = a.Mac,
                ["dhcp_enabled"] = a.DhcpEnabled,
                ["default_route"] = a.DefaultRoute,
                ["ipv4"] = a.Ipv4.Select(ip => new Dictionary<string, object?>
                {
                    ["address"] = ip.Address.ToString(),
                    ["prefix_length"] = ip.PrefixLength,
                }).ToList(),
                ["gateways"] = a.Gateways,
                ["dns_servers"] = a.DnsServers,
            }).ToList(),
            ["neighbors"] = neighbors.Take(MaxNeighbors).Select(kv =>
            {
                var d = new Dictionary<string, object?>
                {
                    ["address"] = kv.Value.Address,
                    ["mac"] = kv.Value.Mac,
                };
                // Which configured host this IP answered for, when it was a
                // hostname.
                if (!string.Equals(kv.Key, kv.Value.Address, StringComparison.OrdinalIgnoreCase))
                    d["configured"] = kv.Key;
                return d;
            }).ToList(),
        };

        return (block, NetworkInventoryRules.ChangeHash(adapters, neighbors));
    }

    /// <summary>
    /// Active interfaces worth reporting — see <see cref="NetworkInventoryRules.Report"/>
    /// for the filter.
    /// </summary>
    public static IReadOnlyList<ReportedAdapter> ReadAdapters()
    {
        var result = new List<ReportedAdapter>();
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return result; }

        var defaultIndex = IpHelper.DefaultRouteInterfaceIndex();
        foreach (var nic in interfaces)
        {
            try
            {
                var props = nic.GetIPProperties();
                int? index = null;
                bool? dhcp = null;
                try
                {
                    var v4 = props.GetIPv4Properties();
                    if (v4 != null)
                    {
                        index = v4.Index;
                        dhcp = v4.IsDhcpEnabled;
                    }
                }
                catch (NetworkInformationException) { /* no IPv4 stack on this NIC */ }

                var ipv4 = props.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => new ReportedIpv4(u.Address, u.PrefixLength))
                    .ToList();
                var gateways = props.GatewayAddresses
                    .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any))
                    .Select(g => g.Address.ToString())
                    .ToList();
                var isDefault = defaultIndex.HasValue && index == defaultIndex && gateways.Count > 0;
                var up = nic.OperationalStatus == OperationalStatus.Up;
                if (!NetworkInventoryRules.Report(up, nic.NetworkInterfaceType, nic.Name, nic.Description, isDefault, ipv4.Count))
                    continue;

                var dns = props.DnsAddresses
                    .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                    .Select(d => d.ToString())
                    .ToList();

                result.Add(new ReportedAdapter(
                    index ?? -1,
                    nic.Name,
                    string.IsNullOrWhiteSpace(nic.Description) ? null : nic.Description,
                    NetworkInventoryRules.TypeToken(nic.NetworkInterfaceType),
                    up,
                    Mac: NetworkInventoryRules.FormatMac(nic.GetPhysicalAddress()?.GetAddressBytes()),
                    DhcpEnabled: dhcp,
                    DefaultRoute: isDefault,
                    Ipv4: ipv4,
                    Gateways: gateways,
                    DnsServers: dns));
            }
            catch { }
        }
        return result;
    }

    /// <summary>Resolved MAC for an IP straight from the OS ARP table, if present.</summary>
    public static string? MacFor(string address)
        => IpHelper.ReadArpTable().TryGetValue(address, out var mac) ? mac : null;

    /// <summary>
    /// Track where each configured host answers and whose MAC that is. Pure LAN
    /// stays on the sweep cadence: IP literals need no name lookup, hostnames
    /// resolve once in the background and are then plain ARP reads.
    /// </summary>
    private static Dictionary<string, Neighbor> UpdateNeighbors(IReadOnlyList<string> configuredHosts)
    {
        lock (Lock)
        {
            _sticky ??= LoadSticky();

            // The IP each configured host currently answers for. Hostnames not
            // resolved yet fall back to their last known address, if any.
            var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var host in configuredHosts.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    resolved[host] = ip.ToString();
                }
                else if (ResolvedHosts.TryGetValue(host, out var address))
                {
                    resolved[host] = address;
                }
                else
                {
                    BeginResolve(host);
                    if (_sticky.TryGetValue(host, out var last))
                        resolved[host] = last.Address;
                }
            }

            var observed = IpHelper.ReadArpTable();
            var updated = NetworkInventoryRules.MergeNeighbors(_sticky, resolved, observed);

            if (!SameEntries(_sticky, updated))
            {
                _sticky = updated;
                SaveSticky(updated);
            }
            return _sticky;
        }
    }

    private static void BeginResolve(string host)
    {
        if (!Resolving.Add(host)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var addr = (await Dns.GetHostAddressesAsync(host))
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (addr != null)
                    lock (Lock) ResolvedHosts[host] = addr.ToString();
            }
            catch { }
            finally { lock (Lock) Resolving.Remove(host); }
        });
    }

    private static bool SameEntries(Dictionary<string, Neighbor> a, Dictionary<string, Neighbor> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var o) && o == kv.Value);

    // ---------- Persistence (last-known-good across restarts) ----------

    private static Dictionary<string, Neighbor> LoadSticky()
    {
        try
        {
            if (File.Exists(StickyPath))
            {
                var data = JsonSerializer.Deserialize<Dictionary<string, Neighbor>>(File.ReadAllText(StickyPath));
                if (data != null)
                    return new Dictionary<string, Neighbor>(data, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        return new Dictionary<string, Neighbor>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveSticky(Dictionary<string, Neighbor> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StickyPath)!);
            File.WriteAllText(StickyPath, JsonSerializer.Serialize(entries));
        }
        catch { }
    }
}

/// <summary>
/// The pure rules behind the inventory — no OS calls.
/// </summary>
public static class NetworkInventoryRules
{
    // Name or description fragments that mark virtual, tunnel or filter adapters.
    private static readonly string[] VirtualMarkers =
    {
        "Hyper-V", "VMware", "VirtualBox", "TAP-Windows", "TAP Adapter",
        "WireGuard", "Wintun", "Tailscale", "ZeroTier", "Npcap", "Loopback",
        "Bluetooth", "Wi-Fi Direct", "Virtual", "Filter", "Scheduler", "Kernel Debug",
        "LightWeight", "Pseudo", "Teredo", "ISATAP",
    };

    private static readonly System.Text.RegularExpressions.Regex FilterInstanceSuffix =
        new(@"-\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Report-worthy: physical transport, not virtual. Any adapter is
    /// reported while it carries the default route and is up (e.g. a VPN client).
    /// An active adapter must have an IPv4 address; unplugged or disabled
    /// NICs are useful hardware inventory without IP assignment.
    /// </summary>
    public static bool Report(bool isUp, NetworkInterfaceType type, string name, string? description,
        bool isDefaultRoute, int ipv4Count)
    {
        if (isDefaultRoute)
            return isUp;
        var transport = TypeToken(type);
        if (transport != "ethernet" && transport != "wifi")
            return false;
        if (LooksVirtual(name, description))
            return false;
        return !isUp || ipv4Count > 0;
    }

    public static bool LooksVirtual(string name, string? description)
    {
        if (name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase))
            return true;
        if (FilterInstanceSuffix.IsMatch(name))
            return true;
        foreach (var marker in VirtualMarkers)
        {
            if (name.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
            if (description != null && description.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// NetworkInterfaceType → wire token. The raw enum names are Windows
    /// internals (Ethernet3Megabit…); the console speaks plain tokens.
    /// </summary>
    public static string TypeToken(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet => "ethernet",
        NetworkInterfaceType.Wireless80211 => "wifi",
        _ => type.ToString().ToLowerInvariant(),
    };

    /// <summary>Canonical dashed-hex MAC.</summary>
    public static string? FormatMac(byte[]? bytes)
        => bytes == null || bytes.Length == 0 ? null : string.Join("-", bytes.Select(b => b.ToString("X2")));

    /// <summary>Network address and scan prefix (at least /24); null for unusable IPv4.</summary>
    public static (IPAddress Network, int ScanPrefix)? ScanRange(IPAddress address, int prefix)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return null;
        // Link-local carries no station; the primary address decides the LAN.
        if (bytes[0] == 169 && bytes[1] == 254) return null;
        if (prefix < 1 || prefix > 30) return null;
        var scanPrefix = Math.Max(prefix, 24);
        uint mask = scanPrefix == 0 ? 0 : uint.MaxValue << (32 - scanPrefix);
        return (FromUInt32(ToUInt32(bytes) & mask), scanPrefix);
    }

    public static IEnumerable<IPAddress> HostsIn(IPAddress network, int prefix)
    {
        uint count = 1u << (32 - prefix);
        uint first = ToUInt32(network.GetAddressBytes());
        // Skip network + broadcast addresses; they are not hosts.
        for (uint i = 1; i < count - 1; i++)
            yield return FromUInt32(first + i);
    }

    public static string Cidr(IPAddress network, int prefix) => $"{network}/{prefix}";

    /// <summary>
    /// Resolved configured hosts take the observed ARP entry for their answer
    /// IP. Unobserved hosts keep the prior entry; unresolved hostnames do not
    /// appear even if an old value is in the sticky store.
    /// </summary>
    public static Dictionary<string, Neighbor> MergeNeighbors(
        IReadOnlyDictionary<string, Neighbor> sticky,
        IReadOnlyDictionary<string, string> resolved,
        IReadOnlyDictionary<string, string> observed)
    {
        var updated = new Dictionary<string, Neighbor>(StringComparer.OrdinalIgnoreCase);
        foreach (var (configured, address) in resolved)
        {
            sticky.TryGetValue(configured, out var previous);
            if (observed.TryGetValue(address, out var mac))
                updated[configured] = new Neighbor(address, mac);
            else if (previous != null)
                updated[configured] = previous;
        }
        return updated;
    }

    /// <summary>Stable fingerprint of the report-time values that decide the cadence.</summary>
    public static string ChangeHash(
        IReadOnlyList<ReportedAdapter> adapters,
        IReadOnlyDictionary<string, Neighbor> neighbors)
    {
        var material = new StringBuilder();
        foreach (var a in adapters.OrderBy(a => a.Name, StringComparer.Ordinal))
            material.Append(a.Name).Append('|').Append(a.Description).Append('|').Append(a.Type).Append('|')
                .Append(a.Up).Append('|').Append(a.Mac).Append('|').Append(a.DhcpEnabled).Append('|')
                .Append(a.DefaultRoute).Append('|')
                .Append(string.Join(",", a.Ipv4.Select(ip => $"{ip.Address}/{ip.PrefixLength}")))
                .Append('|').Append(string.Join(",", a.Gateways))
                .Append('|').Append(string.Join(",", a.DnsServers)).Append('\n');
        foreach (var (address, mac) in neighbors.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            material.Append(address).Append('=').Append(mac.Address).Append('@').Append(mac.Mac).Append('\n');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()));
        return Convert.ToHexString(bytes)[..16];
    }

    private static uint ToUInt32(byte[] b) => (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    private static IPAddress FromUInt32(uint v) => new(
        [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
}
