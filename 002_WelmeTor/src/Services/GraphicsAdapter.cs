using System.Runtime.InteropServices;

namespace WelmeTor.Services;

// A graphics adapter as reported by the OS.
public sealed record GraphicsAdapter(
    string Description,
    uint VendorId,
    uint DeviceId,
    ulong DedicatedVideoMemoryBytes,
    ulong SharedSystemMemoryBytes,
    bool IsSoftware,
    long Luid,
    // Null when unknown; DedicatedVideoMemoryBytes then stands in — discrete
    // cards carry 4 GiB or more of it.
    bool? IsUma,
    int Count = 1)
{
    public string Vendor => VendorName(VendorId);

    public static string VendorName(uint vendorId) => vendorId switch
    {
        0x10DE => "NVIDIA",
        0x1002 or 0x1022 => "AMD",
        0x8086 => "Intel",
        _ => "Unknown"
    };

    public long DedicatedVideoMemoryMb => (long)(DedicatedVideoMemoryBytes / (1024 * 1024));
    public long SharedSystemMemoryMb => (long)(SharedSystemMemoryBytes / (1024 * 1024));

    public string Kind => IsSoftware
        ? "software"
        : IsUma switch
        {
            true => "integrated",
            false => "discrete",
            _ => DedicatedVideoMemoryBytes >= 4L * 1024 * 1024 * 1024 ? "discrete" : "unknown"
        };
}
