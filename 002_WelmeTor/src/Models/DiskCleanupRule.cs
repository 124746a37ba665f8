/*
 * Plain settings holding an on/off flag, a day count and an optional gigabyte cap, with one
 * nullable rule per target.
 */
namespace WelmeTor.Models;

public class DiskCleanupRule
{
    public bool Enabled { get; set; }
    public int RetainDays { get; set; }
    public int? MaxGb { get; set; }
}

public class DiskCleanupOptions
{
    public DiskCleanupRule? JalleliaShotData { get; set; }
    public DiskCleanupRule? GspConnectLogs { get; set; }
}
