/*
 * Holds one target's cleanup outcome and turns it into the dictionary sent in the heartbeat.
 * Fields are mapped one to one onto snake_case keys.
 */
namespace WelmeTor.Services.DiskUsage;

/// <summary>One cleanup row: what one target's run did, as kept in disk-cleanups.json
/// and reported in the heartbeat's <c>cleanups</c> list.</summary>
public sealed record DiskCleanupResult(
    string Key, string? Path, string? Profile, DateTime AtUtc, string Trigger,
    string Status, string? SkippedReason, string? Error, int RetainDays, int? MaxGb,
    int DeletedItems, int DeletedFiles, int FailedFiles, long FreedBytes)
{
    /// <summary>
    /// Builds a row for a target that was not run: every count and the freed bytes are zero, and
    /// there is no error.
    /// </summary>
    public static DiskCleanupResult Skipped(string key, string? path, string? profile, DateTime atUtc,
        string trigger, string reason, int retainDays, int? maxGb) =>
        new(key, path, profile, atUtc, trigger, DiskUsageRules.StatusSkipped, reason, null,
            retainDays, maxGb, 0, 0, 0, 0L);

    /// <summary>
    /// The time is written in round-trip "O" form, and the error text passes through
    /// DiskUsageRules.Clip before it is sent.
    /// </summary>
    public Dictionary<string, object?> ToBody() => new()
    {
        ["key"] = Key,
        ["path"] = Path,
        ["profile"] = Profile,
        ["at"] = AtUtc.ToString("O"),
        ["trigger"] = Trigger,
        ["status"] = Status,
        ["reason"] = SkippedReason,
        ["error"] = DiskUsageRules.Clip(Error),
        ["retain_days"] = RetainDays,
        ["max_gb"] = MaxGb,
        ["deleted_items"] = DeletedItems,
        ["deleted_files"] = DeletedFiles,
        ["failed_files"] = FailedFiles,
        ["freed_bytes"] = FreedBytes
    };
}
