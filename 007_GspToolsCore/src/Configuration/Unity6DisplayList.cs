/*
 * Reads the active display paths through the Win32 display-configuration API and maps between a
 * stored display index and a GDI device name. ReadLive sizes two unmanaged buffers with
 * GetDisplayConfigBufferSizes, fills them with QueryDisplayConfig, and Parse follows each path to
 * its source mode entry for the desktop position and asks DisplayConfigGetDeviceInfo for the
 * device name. Order drops repeated source modes and puts the origin display first; IndexOf and
 * DeviceAt both index into that same ordering, so an index and a name translate back and forth
 * consistently. Failed calls or unexpected data give null rather than a partial list.
 */
using System.Runtime.InteropServices;

namespace GspTools.Core.Configuration;

// The active displays as the Win32 display configuration reports them (QueryDisplayConfig),
// each under its GDI device name, with its source mode index and desktop position.
public sealed record Unity6DisplayPath(uint SourceModeIndex, string DeviceName, int X, int Y);

public static class Unity6DisplayList
{
    /// <summary>
    /// The same flag goes to both the sizing call and the query, so the counts describe the same
    /// set of paths and modes.
    /// </summary>
    private const uint QdcDatabaseCurrent = 0x00000004;
    /// <summary>
    /// The status that means the counts no longer fit; ReadLive retries on it.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// These sizes are the strides through the unmanaged arrays; if they differ from the native
    /// structs, every offset Parse reads lands in the wrong entry.
    /// </summary>
    private const int PathInfoSize = 72;            // DISPLAYCONFIG_PATH_INFO
    private const int ModeInfoSize = 64;            // DISPLAYCONFIG_MODE_INFO
    private const int ModeInfoTypeSource = 1;       // DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE
    private const uint DeviceInfoGetSourceName = 1; // DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME
    // DISPLAYCONFIG_SOURCE_DEVICE_NAME: 20 header bytes + the device name (32 WCHARs).
    internal const int SourceDeviceNameSize = 20 + 64;

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public uint type;
        public uint size;
        public uint adapterLow;   // LUID.LowPart
        public int adapterHigh;   // LUID.HighPart
        public uint id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(
        uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags, ref uint pathCount, IntPtr paths, ref uint modeCount, IntPtr modes, out uint currentTopologyId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME request);

    /// <summary>
    /// The size the runtime actually marshals, which can be checked against SourceDeviceNameSize
    /// (20 + 64 = 84 bytes).
    /// </summary>
    internal static int MarshalledSourceDeviceNameSize => Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>();

    // Paths in enumeration order with the display at (0,0) moved to the front. Paths that
    // reuse a source mode are dropped; only the first is kept.
    public static IReadOnlyList<Unity6DisplayPath> Order(IReadOnlyList<Unity6DisplayPath> paths)
    {
        HashSet<uint> seen = [];
        List<Unity6DisplayPath> ordered = [];
        foreach (Unity6DisplayPath path in paths)
        {
            // HashSet.Add returns false for a source mode already seen, so later paths sharing it
            // are skipped.
            if (!seen.Add(path.SourceModeIndex))
            {
                continue;
            }

            if (path.X == 0 && path.Y == 0)
            {
                // Example: paths at (1920,0), (0,0) and (-1920,0) come out as (0,0), (1920,0),
                // (-1920,0).
                ordered.Insert(0, path);
            }
            else
            {
                ordered.Add(path);
            }
        }

        return ordered;
    }

    // The one unambiguous mapping: exactly one ordered path carries this device.
    public static int? IndexOf(IReadOnlyList<Unity6DisplayPath> paths, string deviceName)
    {
        IReadOnlyList<Unity6DisplayPath> ordered = Order(paths);
        int? match = null;
        for (int i = 0; i < ordered.Count; i++)
        {
            // Device names are compared ignoring case.
            if (string.Equals(ordered[i].DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                if (match is not null)
                {
                    // A second match makes the mapping ambiguous, so there is no answer.
                    return null;
                }

                match = i;
            }
        }

        return match;
    }

    // The device a stored index points at, or null when it is negative or past the end.
    public static string DeviceAt(IReadOnlyList<Unity6DisplayPath> paths, int? stored)
    {
        if (stored is null or < 0)
        {
            return null;
        }

        IReadOnlyList<Unity6DisplayPath> ordered = Order(paths);
        // Example: a stored 2 with two ordered paths is past the end and gives null.
        return stored.Value < ordered.Count ? ordered[stored.Value].DeviceName : null;
    }

    public static IReadOnlyList<Unity6DisplayPath> ReadLive()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // At most three tries; if the topology keeps changing, the loop ends and null is
            // returned.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (GetDisplayConfigBufferSizes(QdcDatabaseCurrent, out uint pathCount, out uint modeCount) != 0)
                {
                    return null;
                }

                if (pathCount == 0)
                {
                    return null;
                }

                IntPtr paths = Marshal.AllocHGlobal((int)pathCount * PathInfoSize);
                // The mode buffer gets at least one entry, so AllocHGlobal is never asked for zero
                // bytes.
                IntPtr modes = Marshal.AllocHGlobal(Math.Max(1, (int)modeCount) * ModeInfoSize);
                try
                {
                    // The call can lower pathCount and modeCount to the entries actually written,
                    // and Parse uses those updated counts.
                    int status = QueryDisplayConfig(
                        QdcDatabaseCurrent, ref pathCount, paths, ref modeCount, modes, out _);

                    // Topology changed between the two calls; ask again for the new counts.
                    if (status == ErrorInsufficientBuffer)
                    {
                        continue;
                    }

                    return status != 0 ? null : Parse(paths, pathCount, modes, modeCount);
                }
                finally
                {
                    // The finally block frees both buffers on every attempt, including the one
                    // that continues to a retry.
                    Marshal.FreeHGlobal(paths);
                    Marshal.FreeHGlobal(modes);
                }
            }

            return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or OutOfMemoryException)
        {
            return null;
        }
    }

    private static IReadOnlyList<Unity6DisplayPath> Parse(
        IntPtr paths, uint pathCount, IntPtr modes, uint modeCount)
    {
        List<Unity6DisplayPath> result = [];
        for (int i = 0; i < pathCount; i++)
        {
            IntPtr pathInfo = paths + i * PathInfoSize;

            // DISPLAYCONFIG_PATH_SOURCE_INFO: adapterLow(0) adapterHigh(4) id(8) modeInfoIdx(12).
            uint sourceModeIndex = (uint)Marshal.ReadInt32(pathInfo, 12);
            // The bounds check keeps the pointer arithmetic below inside the mode buffer.
            if (sourceModeIndex >= modeCount)
            {
                return null;
            }

            IntPtr modeInfo = modes + (int)(sourceModeIndex * ModeInfoSize);
            // The first field of a mode entry is its type; only a source mode has the position and
            // adapter fields read below.
            if (Marshal.ReadInt32(modeInfo, 0) != ModeInfoTypeSource)
            {
                return null;
            }

            // DISPLAYCONFIG_SOURCE_MODE: width(16) height(20) pixelFormat(24) position.x(28) position.y(32).
            int x = Marshal.ReadInt32(modeInfo, 28);
            int y = Marshal.ReadInt32(modeInfo, 32);

            // The request names the source by the adapter LUID and source id taken from the mode
            // entry, and size tells the API how large the buffer is.
            var name = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
            {
                type = DeviceInfoGetSourceName,
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                adapterLow = (uint)Marshal.ReadInt32(modeInfo, 8),   // source adapterId
                adapterHigh = Marshal.ReadInt32(modeInfo, 12),
                id = (uint)Marshal.ReadInt32(modeInfo, 4),          // source id
            };
            if (DisplayConfigGetDeviceInfo(ref name) != 0 || string.IsNullOrEmpty(name.viewGdiDeviceName))
            {
                // One unnamed or failed display discards the whole list.
                return null;
            }

            result.Add(new Unity6DisplayPath(sourceModeIndex, name.viewGdiDeviceName, x, y));
        }

        // An empty result is reported as null, the same as a failure.
        return result.Count == 0 ? null : result;
    }
}
