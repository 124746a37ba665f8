using System.Numerics;
using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>The processor's cores and threads: physical cores, logical processors, whether
/// simultaneous multithreading is on, and on a hybrid part its performance and efficiency cores.</summary>
public sealed record CpuLayout(int PhysicalCores, int LogicalProcessors, bool Smt, bool IsHybrid,
    int? PerformanceCores, int? EfficiencyCores);

/// <summary>Reads the core layout from Windows (GetLogicalProcessorInformationEx, one record per core).</summary>
public static class CpuTopology
{
    private const int RelationProcessorCore = 0;
    private const byte LtpPcSmt = 1;

    /// <summary>Null where Windows does not answer.</summary>
    public static CpuLayout? Read()
    {
        try
        {
            uint length = 0;
            GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
            if (length == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length)) return null;
                var bytes = new byte[length];
                Marshal.Copy(buffer, bytes, 0, (int)length);
                return Parse(bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Folds the RelationProcessorCore records: each is one core, its flags say whether it
    /// runs two threads, its efficiency class tells P from E cores, its group masks its threads.</summary>
    public static CpuLayout? Parse(byte[] records)
    {
        var cores = 0;
        var logical = 0;
        var smt = false;
        var classes = new List<byte>();
        for (var offset = 0; offset + 32 <= records.Length;)
        {
            var relationship = BitConverter.ToInt32(records, offset);
            var size = BitConverter.ToInt32(records, offset + 4);
            if (size <= 0) break;
            if (relationship == RelationProcessorCore)
            {
                cores++;
                smt |= (records[offset + 8] & LtpPcSmt) != 0;
                classes.Add(records[offset + 9]);
                int groups = BitConverter.ToUInt16(records, offset + 30);
                for (var g = 0; g < groups && offset + 32 + g * 16 + 8 <= records.Length; g++)
                    logical += BitOperations.PopCount(BitConverter.ToUInt64(records, offset + 32 + g * 16));
            }
            offset += size;
        }
        if (cores == 0) return null;
        var hybrid = classes.Distinct().Count() > 1;
        int? performance = hybrid ? classes.Count(c => c == classes.Max()) : null;
        int? efficiency = hybrid ? cores - performance : null;
        return new CpuLayout(cores, logical, smt, hybrid, performance, efficiency);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);
}
