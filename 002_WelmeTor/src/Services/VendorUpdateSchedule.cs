using System.Text.Json;

namespace WelmeTor.Services;

/// One product's armed work order. The running app is its only writer
/// (vendor-update-schedule.json); the authority is its only reader. Ownership,
/// keys and lifecycle are role scheduleContract's (Who may write: the app);
/// what an entry says is scheduleWireContract's (What an entry says).
///
/// `Blocked` is per ENTRY (one product's answer never disarms a sibling): the
/// newest staged listing offers hardware the installed build cannot drive.
public sealed record VendorUpdateSchedule(string Product, string Target, VendorUpdateTrigger Source,
    string RequestId, DateTime DeadlineUtc, DateTime ArmedUtc, bool Acked = false,
    DateTime? ApplySentUtc = null, DateTime? LastReportedFailureUtc = null,
    bool Blocked = false, string? FromVersion = null)
{
    /// Source precedence is the TRIGGER RANK, never the command-beats-policy token comparison
    /// scheduleContract forbids.
    public bool Beats(VendorUpdateSchedule incoming) =>
        (int)incoming.Source > (int)Source;
}

/// The file side of the work order. File absent, empty, or corrupt = no schedule: status
/// reporting keeps working and the updater sits idle — a listing the user dismissed must never
/// be re-pitched by a parse error.
public static class VendorUpdateScheduleStore
{
    private static string DefaultPath =>
        Path.Combine(AppConfigurationService.SettingsDir, "vendor-update-schedule.json");

    public static Dictionary<string, VendorUpdateSchedule> Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (!File.Exists(path))
                return new Dictionary<string, VendorUpdateSchedule>(StringComparer.Ordinal);
            var parsed = JsonSerializer.Deserialize<Dictionary<string, VendorUpdateSchedule>>(
                File.ReadAllText(path));
            return parsed == null
                ? new Dictionary<string, VendorUpdateSchedule>(StringComparer.Ordinal)
                : new Dictionary<string, VendorUpdateSchedule>(parsed, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            App.LogError("VendorUpdate", $"could not read vendor-update-schedule.json: {ex.Message}");
            return new Dictionary<string, VendorUpdateSchedule>(StringComparer.Ordinal);
        }
    }

    /// Atomic (tmp + move) so the authority never reads a torn file. An empty
    /// set deletes the file — an absent file is also "no schedule".
    public static void Save(IReadOnlyDictionary<string, VendorUpdateSchedule> schedules, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (schedules.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(schedules));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            App.LogError("VendorUpdate", $"could not write vendor-update-schedule.json: {ex.Message}");
        }
    }
}
