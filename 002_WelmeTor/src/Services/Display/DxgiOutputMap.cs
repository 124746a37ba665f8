/*
 * Reads the desktop output order from DXGI through hand-declared COM interfaces. TryBuildDetailed
 * walks each adapter and, within it, each output, keeping only outputs attached to the desktop and
 * numbering them in that order. TryBuild reduces that list to a case-insensitive
 * device-name-to-index lookup. ToDisplayAdapter finds one device name in the list and joins its
 * adapter LUID against a GPU inventory. Every adapter, output and factory object obtained is
 * released in a finally, and an exception anywhere in the walk yields null rather than a partial
 * list.
 */
using System.Runtime.InteropServices;

namespace WelmeTor.Services.Display;

/// <summary>One desktop output as DXGI enumerates it: adapter by adapter, output by
/// output. <paramref name="OutputIndex"/> is the running index over that order.</summary>
public sealed record DxgiOutput(string DeviceName, int OutputIndex, int AdapterIndex,
    string AdapterName, uint VendorId, long AdapterLuid);

/// <summary>
/// The DXGI output order ddagrab captures by, keyed by GDI device name
/// (<c>\\.\DISPLAY1</c>). Null when DXGI cannot be read.
/// </summary>
public static class DxgiOutputMap
{
    /// <summary>
    /// A null detailed list passes through as null.
    /// </summary>
    public static Dictionary<string, int>? TryBuild() =>
        TryBuildDetailed()?.ToDictionary(o => o.DeviceName, o => o.OutputIndex, StringComparer.OrdinalIgnoreCase);

    public static List<DxgiOutput>? TryBuildDetailed()
    {
        // Returns null on other platforms before dxgi.dll is touched.
        if (!OperatingSystem.IsWindows()) return null;
        IDXGIFactory1? factory = null;
        try
        {
            // A failing HRESULT, or an object that does not cast to the declared interface, gives
            // null; the outer finally only releases a factory that was assigned.
            if (CreateDXGIFactory1(typeof(IDXGIFactory1).GUID, out var f) != 0 || f is not IDXGIFactory1 fct)
                return null;
            factory = fct;
            var outputs = new List<DxgiOutput>();
            // There is no upper bound on the index; the walk ends at the first adapter index the
            // factory refuses or returns null for, and likewise for outputs below.
            for (uint a = 0; ; a++)
            {
                if (factory.EnumAdapters1(a, out var adapter) != 0 || adapter is null) break;
                try
                {
                    adapter.GetDesc1(out var desc);
                    for (uint o = 0; ; o++)
                    {
                        if (adapter.EnumOutputs(o, out var output) != 0 || output is null) break;
                        try
                        {
                            // The index is outputs.Count, so it runs over kept outputs only and
                            // detached ones take no number. Example: adapter 0 has A attached and
                            // B detached, adapter 1 has C attached; A gets 0 and C gets 1 with
                            // AdapterIndex 1.
                            if (output.GetDesc(out var od) == 0 && od.AttachedToDesktop != 0)
                                outputs.Add(new DxgiOutput(od.DeviceName, outputs.Count, (int)a,
                                    (desc.Description ?? "").Trim(), desc.VendorId, desc.AdapterLuid));
                        }
                        finally { Marshal.ReleaseComObject(output); }
                    }
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
            return outputs;
        }
        catch { return null; }
        finally { if (factory != null) Marshal.ReleaseComObject(factory); }
    }

    /// <summary>The adapter driving a display, classified against the GPU inventory; null when unknown.</summary>
    public static DisplayAdapter? ToDisplayAdapter(IReadOnlyList<DxgiOutput>? outputs, string deviceName,
        IEnumerable<GraphicsAdapter> gpus)
    {
        // Takes the first output whose device name matches, ignoring case; null outputs or no
        // match give null.
        var output = outputs?.FirstOrDefault(o => string.Equals(o.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
        if (output is null) return null;
        // With no inventory entry for the LUID, Kind falls back to "unknown". The vendor id is
        // written as at least four upper-case hex digits, so 0x1A becomes "001A".
        var gpu = gpus.FirstOrDefault(g => g.Luid == output.AdapterLuid);
        return new DisplayAdapter(output.AdapterName, output.VendorId.ToString("X4"), gpu?.Kind ?? "unknown", output.AdapterIndex);
    }

    /// <summary>
    /// The fields follow the native descriptor's order. The Unicode charset makes the 128-length
    /// ByValTStr read 128 UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        /// <summary>
        /// The native LUID is two 32-bit halves; reading it as one long gives the value compared
        /// with GraphicsAdapter.Luid.
        /// </summary>
        public long AdapterLuid;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// A native BOOL, so any nonzero value means attached.
        /// </summary>
        public int AttachedToDesktop;
        public int Rotation;
        public IntPtr Monitor;
    }

    /// <summary>
    /// COM maps these declarations onto vtable slots in order, so the methods that are never called
    /// are declared only to put EnumAdapters1 at its slot. PreserveSig returns the HRESULT instead
    /// of throwing.
    /// </summary>
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation();
        void CreateSwapChain(); void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int EnumOutputs(uint index, out IDXGIOutput output);
        void GetDesc(); void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int GetDesc(out DXGI_OUTPUT_DESC desc);
    }

    /// <summary>
    /// Returns the HRESULT; the factory comes back as a plain object and is cast to IDXGIFactory1
    /// by the caller.
    /// </summary>
    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object factory);
}
