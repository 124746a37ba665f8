using System.Net;
using System.Runtime.InteropServices;

namespace WelmeTor.Services.Network;

/// <summary>
/// P/Invoke for the two IP Helper facts .NET doesn't expose:
/// which interface owns the default route, and the IPv4→MAC ARP cache.
/// </summary>
internal static class IpHelper
{
    /// <summary>Index of the interface the OS would use to reach 0.0.0.0.</summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetIpNetTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

    // Row layout of MIB_IPNETROW (IPHLPAPI.h), packed: dwIndex, dwPhysAddrLen,
    // bPhysAddr[8], dwAddr, dwType — 24 bytes per row; the 4-byte entry count
    // precedes the rows in the unmanaged buffer.
    private const int RowSize = 24;
    private const int ErrorInsufficientBuffer = 122;
    private const int TypeOther = 1;
    private const int TypeDynamic = 3;
    private const int TypeStatic = 4;

    /// <summary>Default-route interface index, or <c>null</c> when undeterminable.</summary>
    public static int? DefaultRouteInterfaceIndex()
    {
        try
        {
            // Destination 0.0.0.0 asks for the interface a default gateway
            // implies; a non-zero result is a failure.
            return GetBestInterface(0, out var index) == 0 ? (int)index : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The OS ARP/neighbour cache as IPv4 dotted-string → canonical MAC. Unlike
    /// <c>arp -a</c> (locale text, no column metadata), the caller never parses
    /// text. Other, dynamic and static entries with a six-byte hardware address
    /// are reported; multicast/broadcast/zero hardware addresses are not
    /// stations.
    /// </summary>
    public static Dictionary<string, string> ReadArpTable()
    {
        var result = new Dictionary<string, string>();
        nint buffer = 0;
        try
        {
            int size = 0;
            if (GetIpNetTable(0, ref size, false) != ErrorInsufficientBuffer || size <= 0)
                return result;
            buffer = Marshal.AllocHGlobal(size);
            if (GetIpNetTable(buffer, ref size, false) != 0)
                return result;
            int count = Marshal.ReadInt32(buffer);
            nint row = buffer + 4;
            for (int i = 0; i < count; i++, row += RowSize)
            {
                if (Marshal.ReadInt32(row, 4) != 6) continue; // six-byte hardware addresses only
                int type = Marshal.ReadInt32(row, 20);
                if (type != TypeOther && type != TypeDynamic && type != TypeStatic) continue; // 2 = Invalid
                var mac = new byte[6];
                Marshal.Copy(row + 8, mac, 0, 6);
                // Multicast (first byte odd) and all-zero hardware addresses
                // are never stations. Report neither.
                if (!IsUnicastHardwareAddress(mac)) continue;
                var ip = new byte[4];
                Marshal.Copy(row + 16, ip, 0, 4);
                result[new IPAddress(ip).ToString()] = NetworkInventoryRules.FormatMac(mac)!;
            }
        }
        catch { }
        finally { if (buffer != 0) Marshal.FreeHGlobal(buffer); }
        return result;
    }

    private static bool IsUnicastHardwareAddress(byte[] mac)
        => (mac[0] & 1) == 0 && mac.Any(b => b != 0);
}
