using WelmeTor.Models;
using System.IO;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// The single gate every diagnostics write passes through. A Log call only
/// writes when its category is active; a category is active when staff turned
/// it on locally (time-limited) or the website said so. A source with no
/// category is always active.
/// </summary>
public static class LogFilter
{
    const string StateFileName = "verbose-logging.json";

    private static readonly object _lock = new();
    private static readonly Dictionary<string, DateTime> _localExpiry = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTime> _remoteExpiry = new(StringComparer.Ordinal);

    /// <summary>Raised after any local or remote override change.</summary>
    public static event Action? Changed;

    /// <summary>The <c>Log(source, msg)</c> sources → categories. A source
    /// not listed here is unmapped (always active).</summary>
    public static string? SourceToCategory(string source) => source switch
    {
        "Clip" => "clip_pipeline",
        "ffmpeg" => "ffmpeg",
        "AutoTrigger" => "auto_trigger",
        // Round upload / sharing chatter
        "RoundUpload" or "ApiSharing" or "Share" => "upload",
        // The round-lifecycle / guest sync narration
        "RoundStart" or "Guest" or "GspPlayerSync" or "GuestResolve" => "round_lifecycle",
        "Heartbeat" or "SubscriptionSettings" => "heartbeat",
        // Booking-lock policy + booking chatter
        "BookingLock" or "Booking" or "Bookings" => "bookings",
        "CourseMeta" or "CourseRender" or "GspCourseService" => "course_render",
        "Update" => "update",
        "BookingSync" => "booking_sync",
        "ZaltaRiaCapture" or "Jallelia" => "jallelia",
        _ => null,
    };

    /// <summary>Is a Log(source, ...) call's output currently being written?</summary>
    public static bool IsEnabled(string source)
    {
        var category = SourceToCategory(source);
        return category is null || IsCategoryActive(category);
    }

    public static bool IsCategoryActive(string key)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
            return (_localExpiry.TryGetValue(key, out var local) && local > now)
                || (_remoteExpiry.TryGetValue(key, out var remote) && remote > now);
    }

    /// <summary>The current local override's expiry, or null when this
    /// category is not locally enabled, independent of whether the website
    /// has also enabled it.</summary>
    public static DateTime? LocalExpiryUtc(string key)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
            return _localExpiry.TryGetValue(key, out var expiry) && expiry > now ? expiry : null;
    }

    /// <summary>The current website override's expiry, or null when this
    /// category is not remotely enabled. Independent of <see cref="LocalExpiryUtc"/>.</summary>
    public static DateTime? RemoteExpiryUtc(string key)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
            return _remoteExpiry.TryGetValue(key, out var expiry) && expiry > now ? expiry : null;
    }

    /// <summary>Enable locally until an absolute time. The choice is persisted
    /// so it survives a restart of the app.</summary>
    public static void EnableLocal(string key, DateTime expiresUtc)
    {
        lock (_lock) _localExpiry[key] = expiresUtc;
        Persist();
        Changed?.Invoke();
    }

    /// <summary>Cancel a local override and persist the remainder (a category
    /// that is not locally enabled is a no-op).</summary>
    public static void DisableLocal(string key)
    {
        bool had;
        lock (_lock) had = _localExpiry.Remove(key);
        if (had) { Persist(); Changed?.Invoke(); }
    }

    /// <summary>Apply the website's full set of remotely-enabled categories.
    /// Only categories this build recognises are honoured; a null or past
    /// expiry switches every remotely-held category off. LOCAL overrides are
    /// deliberately untouched either way.</summary>
    public static void ApplyRemote(IReadOnlyCollection<string> categories, DateTime? expiresAtUtc)
    {
        DateTime? expiry = expiresAtUtc is { } t && t > DateTime.UtcNow ? t : null;
        bool changed;
        lock (_lock)
        {
            var next = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            if (expiry is { } until)
                foreach (var key in categories)
                    if (VerboseLoggingCatalogue.IsKnownCategory(key)) next[key] = until;
            changed = next.Count != _remoteExpiry.Count || next.Any(kv =>
                !_remoteExpiry.TryGetValue(kv.Key, out var current) || current != kv.Value);
            if (changed)
            {
                _remoteExpiry.Clear();
                foreach (var kv in next) _remoteExpiry[kv.Key] = kv.Value;
            }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Restore local overrides a previous process persisted,
    /// dropping unknown categories and ones whose expiry has passed.</summary>
    public static void LoadPersisted()
    {
        try
        {
            var path = StateFilePath();
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("categories", out var cats) ||
                cats.ValueKind != JsonValueKind.Object) return;

            var now = DateTime.UtcNow;
            var next = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var prop in cats.EnumerateObject())
            {
                if (!VerboseLoggingCatalogue.IsKnownCategory(prop.Name)) continue;
                if (prop.Value.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(prop.Value.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var expiry)
                    && expiry.UtcDateTime > now)
                    next[prop.Name] = expiry.UtcDateTime;
            }

            lock (_lock)
            {
                _localExpiry.Clear();
                foreach (var kv in next) _localExpiry[kv.Key] = kv.Value;
            }
            // Rewrite the file when entries were dropped (unknown, unreadable
            // or expired), so nothing stale stays on disk.
            if (next.Count != CountEntries(cats))
                Persist();
            Changed?.Invoke();
        }
        catch (Exception ex) { App.LogError("VerboseLogging", $"failed to load persisted state: {ex.Message}"); }
    }

    /// <summary>Drop expired local overrides and persist the remainder.</summary>
    public static void PruneExpired()
    {
        var now = DateTime.UtcNow;
        bool changed;
        lock (_lock)
        {
            var expired = _localExpiry.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList();
            foreach (var key in expired) _localExpiry.Remove(key);
            changed = expired.Count > 0;
        }
        if (changed) { Persist(); Changed?.Invoke(); }
    }

    private static int CountEntries(JsonElement cats)
    {
        int n = 0;
        foreach (var _ in cats.EnumerateObject()) n++;
        return n;
    }

    private static void Persist()
    {
        try
        {
            var now = DateTime.UtcNow;
            Dictionary<string, DateTime> snapshot;
            lock (_lock) snapshot = _localExpiry.Where(kv => kv.Value > now)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            var payload = new Dictionary<string, object>
            {
                ["categories"] = snapshot.ToDictionary(kv => kv.Key, kv => (object)kv.Value.ToUniversalTime().ToString("o")),
            };
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(StateFilePath(), JsonSerializer.Serialize(payload));
        }
        catch (Exception ex) { App.LogError("VerboseLogging", $"failed to persist state: {ex.Message}"); }
    }

    private static string StateFilePath() => Path.Combine(AppConfigurationService.SettingsDir, StateFileName);
}
