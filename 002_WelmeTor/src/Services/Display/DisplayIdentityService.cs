using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelmeTor.Services.Display
{
    /// <summary>
    /// Windows-side identity truth, gathered with stock .NET APIs. The topology is
    /// built from the Windows display devices attached to the desktop and matched
    /// against <c>Screen.AllScreens</c>, not from a tool's published list.
    /// </summary>
    public static class DisplayIdentityService
    {
        private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x00000001;
        private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public uint cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(
            string? lpDevice,
            uint iDevNum,
            ref DISPLAY_DEVICE lpDisplayDevice,
            uint dwFlags);

        /// <summary>
        /// One logical display per Windows output attached to the desktop and known
        /// to <c>Screen.AllScreens</c>, with its bound monitors and bounds.
        /// Output indexes come from the DXGI enumeration order ddagrab uses; the
        /// AllScreens position is the fallback when DXGI cannot be read. A
        /// divergence between the two is logged when it first appears.
        /// </summary>
        public static IReadOnlyList<LogicalDisplayInfo> GetCurrentTopology()
        {
            var screens = Screen.AllScreens;
            var dxgiMap = DxgiOutputMap.TryBuild();
            var result = new List<LogicalDisplayInfo>();
            uint devNum = 0;
            while (true)
            {
                var adapter = new DISPLAY_DEVICE { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICE>() };
                if (!EnumDisplayDevices(null, devNum, ref adapter, 0))
                    break;
                devNum++;
                if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0)
                    continue;
                var monitors = new List<PhysicalMonitor>();
                uint monNum = 0;
                while (true)
                {
                    var monitor = new DISPLAY_DEVICE { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICE>() };
                    if (!EnumDisplayDevices(adapter.DeviceName, monNum, ref monitor, EDD_GET_DEVICE_INTERFACE_NAME))
                        break;
                    monNum++;
                    var instanceId = monitor.DeviceID ?? "";
                    var driverName = monitor.DeviceString ?? "";
                    if (instanceId.Length > 0)
                        monitors.Add(new PhysicalMonitor(instanceId, driverName));
                }
                var index = -1;
                var bounds = Rectangle.Empty;
                for (var i = 0; i < screens.Length; i++)
                {
                    if (!string.Equals(screens[i].DeviceName, adapter.DeviceName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    index = i;
                    bounds = screens[i].Bounds;
                    break;
                }
                if (index < 0) continue;
                var outputIndex = index;
                if (dxgiMap != null && dxgiMap.TryGetValue(adapter.DeviceName, out var dxgiIndex))
                {
                    // ddagrab indexes DXGI output order while the AllScreens position
                    // is the fallback; a divergence is logged the first time it is seen.
                    if (DivergenceIsNews(adapter.DeviceName, dxgiIndex, index))
                        App.Log("Display", $"{adapter.DeviceName}: ddagrab output_idx={dxgiIndex} (DXGI) " +
                            $"differs from Screen.AllScreens position {index} — " +
                            "capturing by DXGI index; pre-1.3.83 builds captured the wrong screen here");
                    outputIndex = dxgiIndex;
                }
                result.Add(new LogicalDisplayInfo(adapter.DeviceName, outputIndex, bounds, monitors));
            }
            return result;
        }

        // Divergence logging state: (ddagrab index, AllScreens position) per
        // device, or absent == agree. Log only on a change — a steady-state
        // divergence must not reprint on every pass.
        private static readonly object DivergenceGate = new();
        private static readonly Dictionary<string, (int DxgiIndex, int ScreenIndex)>
            LoggedDivergence = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the device's measured pair differs from the last one
        /// logged; divergence that resolves forgets the logged pair (so a return to
        /// divergence is news again).</summary>
        internal static bool DivergenceIsNews(string deviceName, int dxgiIndex, int screenIndex)
        {
            lock (DivergenceGate)
            {
                if (dxgiIndex == screenIndex)
                {
                    LoggedDivergence.Remove(deviceName);
                    return false;
                }
                if (LoggedDivergence.TryGetValue(deviceName, out var prior)
                    && prior.DxgiIndex == dxgiIndex && prior.ScreenIndex == screenIndex)
                    return false;
                LoggedDivergence[deviceName] = (dxgiIndex, screenIndex);
                return true;
            }
        }

        /// <summary>Joined monitor model names.
        ///
        /// A whitespace-only segment is dropped from the join, and a logical
        /// display with no monitor text at all falls back to its Windows device
        /// name rather than an empty string.</summary>
        public static string ComposeFriendlyName(LogicalDisplayInfo logical)
        {
            var parts = logical.Monitors.Select(m => m.FriendlyName)
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            return parts.Count > 0 ? string.Join(" + ", parts) : logical.DeviceName;
        }

    }
}
