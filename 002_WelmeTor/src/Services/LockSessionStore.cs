using System.IO;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// The bay's ONE persisted unlock trail (lock-session.json): the staff unlock,
/// the booking memo it rides in, and the re-lock grace clock. What this process
/// learns it writes; what startup recovery finds it reads. The restore RULES
/// live in <see cref="LockSessionRestoreRules"/>; this file is only the disk
/// round trip.
/// </summary>
public static class LockSessionStore
{
    public static string Path => System.IO.Path.Combine(AppConfigurationService.SettingsDir, "lock-session.json");

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Read the trail as written, or null when there is none. A corrupt
    /// file is logged and ignored, never thrown: startup recovery must not crash
    /// on its own leftovers.</summary>
    public static LockSessionRecord? Load()
    {
        try
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<LockSessionRecord>(File.ReadAllText(Path)) : null;
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"Saved unlock state could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>Write the trail. A record with no content (locked, nothing
    /// armed) REMOVES the file — absence means "saved as locked" for the next
    /// start. lastWritten is the caller's identity memo: an identical record
    /// never rewrites.</summary>
    public static void Write(LockSessionRecord? record, ref string? lastWritten)
    {
        var keep = record is not null && record.HasContent ? record : null;
        // SavedAt is when THIS file holds the content: it changes on every
        // rewrite, so the memo ignores it — identical content does not
        // rewrite.
        var identity = keep is not null
            ? JsonSerializer.Serialize(keep with { SavedAt = "" })
            : null;
        if (identity == lastWritten) return;
        try
        {
            if (keep is not null)
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(Path, JsonSerializer.Serialize(keep, Options));
            }
            else if (File.Exists(Path))
            {
                File.Delete(Path);
            }
            lastWritten = identity;
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", $"Unlock state could not be saved: {ex.Message}");
        }
    }
}
