/*
 * Takes one reading of the machine's CPU, installed RAM and graphics adapters and turns it into a
 * report block plus a fingerprint string. Read gathers the data from WMI queries and from the
 * CpuTopology, SystemMemoryInfo and DxgiAdapters helpers, building the fingerprint parts as it
 * goes. Current caches that snapshot under a lock. BuildBlock shapes the cached snapshot into
 * nested dictionaries keyed by wire names.
 */
using System.Management;

namespace WelmeTor.Services;

public static class HardwareInventory
{
    /// <summary>
    /// Guards the lazy first read so concurrent first callers of Current do not each run Read; if
    /// Read throws, nothing is cached and the next access tries again.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Null until Current is first read; after that the same snapshot is returned for the life of
    /// the process, so later hardware changes are not picked up.
    /// </summary>
    private static Snapshot? _cached;

    public static Snapshot Current
    {
        get { lock (_lock) return _cached ??= Read(); }
    }

    /// <summary>
    /// reported_at is stamped fresh on every call, but the fingerprint comes only from the cached
    /// snapshot, so it stays identical across calls.
    /// </summary>
    public static (Dictionary<string, object?> block, string fingerprint) BuildBlock()
    {
        var snap = Current;
        // When CPU topology is unavailable, every cpu sub-field except name is null, apart from
        // logical_processors, which falls back to Environment.ProcessorCount.
        return (new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["cpu"] = new Dictionary<string, object?>
            {
                ["name"] = snap.CpuName,
                ["physical_cores"] = snap.Cpu?.PhysicalCores,
                ["logical_processors"] = snap.Cpu?.LogicalProcessors ?? Environment.ProcessorCount,
                ["smt"] = snap.Cpu?.Smt,
                ["hybrid"] = snap.Cpu?.IsHybrid,
                ["performance_cores"] = snap.Cpu?.PerformanceCores,
                ["efficiency_cores"] = snap.Cpu?.EfficiencyCores
            },
            ["ram_mb"] = snap.RamMb,
            ["gpus"] = snap.Gpus.Select(g => new Dictionary<string, object?>
            {
                ["name"] = g.Description,
                ["vendor"] = g.Vendor,
                ["kind"] = g.Kind,
                ["vram_mb"] = g.DedicatedVideoMemoryMb,
                ["shared_mb"] = g.SharedSystemMemoryMb,
                ["count"] = g.Count
            }).ToList()
        }, snap.Fingerprint);
    }

    private static Snapshot Read()
    {
        // Stays null if the WMI query fails or yields no row, and the fingerprint then records
        // unknown-cpu.
        string? cpuName = null;
        var fingerprintParts = new List<string>();

        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            foreach (ManagementBaseObject o in s.Get())
            {
                cpuName = (o["Name"] as string)?.Trim();
                // Only the first processor row is read, so on multi-socket machines the other
                // names are ignored.
                break;
            }
        }
        catch { }

        var cpu = CpuTopology.Read();
        var ram = SystemMemoryInfo.InstalledMb();
        var gpus = DxgiAdapters.Enumerate();

        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController");
            foreach (ManagementBaseObject o in s.Get())
            {
                var gname = (o["Name"] as string)?.Trim();
                if (string.IsNullOrEmpty(gname)) continue;
                fingerprintParts.Add(gname + "@" + (o["DriverVersion"] as string));
            }
        }
        catch { }

        // Runs only when DXGI enumeration returned nothing; WMI controller names are then added
        // with zero memory figures and a count of 1, so the report still lists adapters.
        if (gpus.Count == 0)
        {
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                foreach (ManagementBaseObject o in s.Get())
                {
                    var gname = (o["Name"] as string)?.Trim();
                    if (!string.IsNullOrEmpty(gname))
                        gpus.Add(new GraphicsAdapter(gname, 0, 0, 0, 0, false, 0, null, 1));
                }
            }
            catch { }
        }

        // Part order is fixed: driver entries, then adapters, then CPU name, cores and RAM. A
        // machine with 8 cores, 16 threads and 32768 MB would end with |8c/16t|32768MB.
        foreach (var g in gpus)
            fingerprintParts.Add($"{g.Description}/{g.Kind}/{g.DedicatedVideoMemoryMb}");

        fingerprintParts.Add(cpuName ?? "unknown-cpu");
        if (cpu is not null) fingerprintParts.Add($"{cpu.PhysicalCores}c/{cpu.LogicalProcessors}t");
        if (ram is not null) fingerprintParts.Add($"{ram}MB");

        return new Snapshot(cpuName, cpu, ram, gpus, string.Join("|", fingerprintParts));
    }

    public sealed record Snapshot(string? CpuName, CpuLayout? Cpu, long? RamMb,
                                  List<GraphicsAdapter> Gpus, string Fingerprint);
}
