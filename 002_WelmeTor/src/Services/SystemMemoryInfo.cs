using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>The memory installed in the machine, as Windows reports it from the firmware tables.</summary>
public static class SystemMemoryInfo
{
    /// <summary>Installed RAM in MB; null where Windows does not answer.</summary>
    public static long? InstalledMb()
    {
        try
        {
            return GetPhysicallyInstalledSystemMemory(out var kb) ? (long)(kb / 1024) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);
}
