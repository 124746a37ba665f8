/*
 * Lists the machine's graphics adapters through DXGI COM interop and, for each new hardware
 * adapter, asks a briefly created D3D12 device whether it reports unified memory. Enumerate
 * creates a factory, walks adapter indexes from zero until DXGI stops answering, reads each
 * description, folds identical adapters into one counted row, and calls QueryUma for each new
 * hardware row. Each COM object obtained is released in a finally block, and failures end
 * enumeration early or yield an empty list instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WelmeTor.Services;

// DXGI adapter enumeration + D3D12 UMA query.
public static class DxgiAdapters {

    // DXGI_ADAPTER_FLAG_SOFTWARE — Basic Render Driver on the box.
    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;

    // DXGI_ERROR_NOT_FOUND — the only clean "enumeration complete" answer
    // EnumAdapters1 gives when it runs out of adapters.
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);

    // DXGI_ADAPTER_DESC1 verbatim. SharedSystemMemory = host RAM the GPU can use.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1 {
        /// <summary>
        /// The native description is a fixed inline array of 128 wide characters, so ByValTStr with
        /// this SizeConst keeps the offsets of the later fields correct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        /// <summary>
        /// nuint matches the native pointer-sized memory fields, so these sizes marshal correctly
        /// in both 32- and 64-bit processes.
        /// </summary>
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags;
    }

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1 {
        /// <summary>
        /// These stubs only reserve vtable slots: an IUnknown-based ComImport interface maps
        /// methods to slots in declaration order, so they must stay in place and in order for
        /// EnumAdapters1 to reach the right native entry, and must never be called.
        /// </summary>
        void SetPrivateData(); void SetPrivateDataInterface();
        void GetPrivateData(); void GetParent(); void EnumAdapters();
        void MakeWindowAssociation(); void GetWindowAssociation();
        void CreateSwapChain(); void CreateSoftwareAdapter();
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing, so the loop can tell the
        /// not-found end signal apart from other errors.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
        [PreserveSig] bool IsCurrent();
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1 {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
        void GetParent(); void EnumOutputs(); void GetDesc(); void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
    }

    [ComImport, Guid("189819f1-1db6-4b57-be54-1821339b85f7"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3D12Device {
        /// <summary>
        /// Same slot-reservation pattern; the stubs fix the position of CheckFeatureSupport in the
        /// vtable.
        /// </summary>
        void GetPrivateData(); void SetPrivateData(); void SetPrivateDataInterface();
        void SetName();
        [PreserveSig] uint GetNodeCount();
        void CreateCommandQueue(); void CreateCommandAllocator();
        void CreateGraphicsPipelineState(); void CreateComputePipelineState();
        void CreateCommandList();
        /// <summary>
        /// Feature data travels as a raw pointer plus size, so the caller must own an unmanaged
        /// buffer around the call.
        /// </summary>
        [PreserveSig] int CheckFeatureSupport(uint feature, nint featureSupportData, uint featureSupportDataSize);
    }

    // D3D12_FEATURE_DATA_ARCHITECTURE (feature 1).
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D12_FEATURE_DATA_ARCHITECTURE {
        /// <summary>
        /// NodeIndex is input set by the caller; the three int fields are BOOL outputs written by
        /// the call.
        /// </summary>
        public uint NodeIndex;
        public int TileBasedRenderer, UMA, CacheCoherentUMA;
    }

    private const uint D3D_FEATURE_LEVEL_11_0 = 0xB000;
    private const uint D3D12_FEATURE_ARCHITECTURE = 1;

    [DllImport("d3d12.dll", ExactSpelling = true)]
    private static extern int D3D12CreateDevice([MarshalAs(UnmanagedType.IUnknown)] object adapter,
        uint minimumFeatureLevel, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object device);

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    /// <summary>
    /// Every adapter, in DXGI enumeration order, software adapters flagged.
    /// Identical vendor/device/name/dedicated-memory adapters collapse into
    /// one row with Count N.
    /// </summary>
    public static List<GraphicsAdapter> Enumerate() {
        var adapters = new List<GraphicsAdapter>();
        IDXGIFactory1? factory = null;
        try {
            // A nonzero HRESULT or an object without IDXGIFactory1 returns the empty list; factory
            // is still null then, so the outer finally releases nothing.
            if (CreateDXGIFactory1(typeof(IDXGIFactory1).GUID, out var f) != 0 || f is not IDXGIFactory1 fct)
                return adapters;
            factory = fct;
            // No upper bound: the loop ends only by break on a not-found or failing HRESULT, a
            // null adapter, or any exception.
            for (uint i = 0; ; i++) {
                IDXGIAdapter1? a = null;
                try {
                    int hr = factory.EnumAdapters1(i, out a);
                    if (hr == DXGI_ERROR_NOT_FOUND || a == null) break;
                    if (hr != 0) break;
                    // An adapter whose description can't be read is skipped, but the index still
                    // advances so later adapters are still listed.
                    if (a.GetDesc1(out var d) != 0) continue;
                    bool isSoft = (d.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0;
                    // Identical adapters merge into one row with Count N.
                    int existing = adapters.FindIndex(x =>
                        x.VendorId == d.VendorId && x.DeviceId == d.DeviceId
                        && x.Description == (d.Description ?? string.Empty).Trim()
                        && x.DedicatedVideoMemoryBytes == d.DedicatedVideoMemory);
                    // Rows are records, so merging replaces the row with a copy whose Count is one
                    // higher; the first adapter's LUID, shared memory and UMA answer stand for the
                    // group. Two identical cards at indexes 0 and 1 give one row with Count 2, and
                    // QueryUma runs only for index 0.
                    if (existing >= 0) { adapters[existing] = adapters[existing] with { Count = adapters[existing].Count + 1 }; continue; }
                    // Software adapters get null for UMA without a device being created; QueryUma
                    // runs while a is still held, before the finally releases it.
                    adapters.Add(new GraphicsAdapter(
                        (d.Description ?? string.Empty).Trim(),
                        d.VendorId, d.DeviceId,
                        d.DedicatedVideoMemory, d.SharedSystemMemory, isSoft, d.AdapterLuid,
                        isSoft ? null : QueryUma(a), 1));
                }
                catch { break; }
                finally { if (a != null) Marshal.ReleaseComObject(a); }
            }
        }
        catch { /* DXGI unavailable */ }
        finally { if (factory != null) Marshal.ReleaseComObject(factory); }
        return adapters;
    }

    /// <summary>
    /// D3D12_FEATURE_DATA_ARCHITECTURE::UMA on a D3D12 device created on the
    /// adapter; null when the device or the query fails. The device is
    /// released immediately.
    /// </summary>
    private static bool? QueryUma(IDXGIAdapter1 adapter) {
        object? created = null;
        try {
            // A nonzero HRESULT, or a result not castable to ID3D12Device, means no answer and
            // yields null.
            if (D3D12CreateDevice(adapter, D3D_FEATURE_LEVEL_11_0,
                    typeof(ID3D12Device).GUID, out created) != 0 || created is not ID3D12Device dev) return null;
            var arch = new D3D12_FEATURE_DATA_ARCHITECTURE { NodeIndex = 0 };
            int sz = Marshal.SizeOf<D3D12_FEATURE_DATA_ARCHITECTURE>();
            // The call reads NodeIndex from and writes results into this same buffer, so the
            // struct is copied in first and read back after; FreeHGlobal runs on every path,
            // including the early null return.
            var p = Marshal.AllocHGlobal(sz);
            try {
                Marshal.StructureToPtr(arch, p, false);
                if (dev.CheckFeatureSupport(D3D12_FEATURE_ARCHITECTURE, p, (uint)sz) != 0) return null;
                arch = Marshal.PtrToStructure<D3D12_FEATURE_DATA_ARCHITECTURE>(p);
                // Any nonzero UMA value counts as true.
                return arch.UMA != 0;
            } finally { Marshal.FreeHGlobal(p); }
        } catch { return null; }
        finally { if (created != null) Marshal.ReleaseComObject(created); }
    }
}
