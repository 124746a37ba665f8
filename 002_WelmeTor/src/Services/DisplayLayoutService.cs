/*
 * Builds one DisplayLayout for each output in the current display topology, in topology order.
 * Each entry gets the monitors' stable ids, a composed friendly name, the DXGI adapter matched
 * against the known GPUs, a scale from the live DPI and a primary flag. The primary flag comes
 * from the WinForms screen whose device name matches, ignoring case, and stays null when none
 * matches.
 */
using System.Buffers;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WelmeTor.Services;

public static class DisplayLayoutService
{
    public static List<DisplayLayout> GetDisplayLayout()
    {
        var topology = Display.DisplayIdentityService.GetCurrentTopology();
        var outputs = Display.DxgiOutputMap.TryBuildDetailed();
        var gpus = HardwareInventory.Current.Gpus;
        System.Windows.Forms.Screen[] screens;
        // If enumerating screens throws, the list is left empty and every Primary is null, so the
        // layout is still returned.
        try
        {
            screens = System.Windows.Forms.Screen.AllScreens;
        }
        catch
        {
            screens = Array.Empty<System.Windows.Forms.Screen>();
        }
        return topology.Select(t => new DisplayLayout(
                t.DeviceName,
                t.Bounds.X,
                t.Bounds.Y,
                t.Bounds.Width,
                t.Bounds.Height,
                t.Monitors.Select(m => m.StableId).ToList(),
                Display.DisplayIdentityService.ComposeFriendlyName(t),
                t.Monitors,
                Display.DxgiOutputMap.ToDisplayAdapter(outputs, t.DeviceName, gpus),
                DisplayLayout.ScalePercent(Display.DisplayPlacementResolver.LiveDpi(t)),
                screens.FirstOrDefault(s => string.Equals(s.DeviceName, t.DeviceName, StringComparison.OrdinalIgnoreCase))?.Primary))
            .ToList();
    }
}
