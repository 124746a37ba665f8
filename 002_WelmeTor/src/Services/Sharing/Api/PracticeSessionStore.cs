/*
 * Persists a single practice-session Record as JSON in one file, reads it back, and deletes it.
 * Save serializes to a sibling ".tmp" file and moves it over the target. Load returns the record
 * only when it parses and has both a round id and a kind, and it converts LastSeenUtc to UTC
 * first. The directory and the failure flag are static, so every caller shares one file location
 * and one log-once state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace WelmeTor.Services.Sharing.Api;

// Durable record of the practice session in progress, so a restart can reopen the same round
// instead of creating another one. File name constant, tmp + move atomic write, corrupt or
// missing = start fresh. Write failures are logged once and never throw.
public static class PracticeSessionStore {
    public const string FileName = "practice-session.json";

    // Defaults to the settings directory when unset.
    private static string? _directory;
    /// <summary>
    /// Starts at 0. The first failed Save sets it to 1 and nothing resets it, so later save
    /// failures in the same process are not logged.
    /// </summary>
    private static int _writeFailureLogged;

    /// <summary>
    /// Path is computed again on each access. Changing Directory redirects later Save, Load and
    /// Clear calls, and the file in the old directory stays where it is. Setting null returns to
    /// the settings directory.
    /// </summary>
    public static string Directory {
        get => _directory ?? AppConfigurationService.SettingsDir;
        set => _directory = value;
    }

    private static string Path => System.IO.Path.Combine(Directory, FileName);

    public static void Save(Record record) {
        try {
            System.IO.Directory.CreateDirectory(Directory);
            // If the write fails partway, only the temp file is damaged and the previous session
            // file is left intact. A leftover temp file is overwritten by the next Save.
            string temp = Path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(record));
            File.Move(temp, Path, overwrite: true);
        } catch (Exception ex) {
            // Best-effort: a failed save must not take the capture path down with it.
            if (Interlocked.Exchange(ref _writeFailureLogged, 1) == 0)
                App.Log("RoundUpload", "Could not persist the practice session (" + ex.Message + "); a restart will start a new one");
        }
    }

    // Null when missing, unreadable, or lacking a round id or kind.
    public static Record? Load() {
        try {
            // A missing file returns null without logging, unlike a file that cannot be read or
            // parsed.
            if (!File.Exists(Path)) return null;
            var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(Path));
            // A JSON "null" body deserializes to null. Absent keys keep the "" defaults, so both
            // cases fail this check.
            if (record is null || string.IsNullOrEmpty(record.SourceRoundId) || string.IsNullOrEmpty(record.Kind))
                return null;
            // An unspecified kind is taken as UTC.
            record.LastSeenUtc = record.LastSeenUtc.Kind switch {
                DateTimeKind.Utc => record.LastSeenUtc,
                DateTimeKind.Local => record.LastSeenUtc.ToUniversalTime(),
                _ => DateTime.SpecifyKind(record.LastSeenUtc, DateTimeKind.Utc),
            };
            // Example: a value read as Local 10:00 at UTC+2 becomes 08:00 Utc. A missing key
            // leaves DateTime.MinValue, which is then marked Utc.
            return record;
        } catch (Exception ex) {
            App.Log("RoundUpload", "Could not read the persisted practice session: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deleting a file that does not exist is skipped, so clearing twice is harmless.
    /// </summary>
    public static void Clear() {
        try {
            if (File.Exists(Path)) File.Delete(Path);
        } catch (Exception ex) {
            App.Log("RoundUpload", "Could not clear the persisted practice session: " + ex.Message);
        }
    }

    // Snake-case JSON keys throughout.
    public sealed class Record {
        [JsonPropertyName("source_round_id")] public string SourceRoundId { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("game_type_index")] public int GameTypeIndex { get; set; }
        /// <summary>
        /// The nullable ids stay null when their keys are absent, unlike the int fields, which read
        /// as 0.
        /// </summary>
        [JsonPropertyName("opening_game_type_index")] public int? OpeningGameTypeIndex { get; set; }
        [JsonPropertyName("sim_round_id")] public int? SimRoundId { get; set; }
        [JsonPropertyName("server_round_id")] public int? ServerRoundId { get; set; }
        [JsonPropertyName("range_load_epoch")] public int RangeLoadEpoch { get; set; }
        [JsonPropertyName("round_exit_epoch")] public int RoundExitEpoch { get; set; }
        [JsonPropertyName("course_slug")] public string CourseSlug { get; set; } = "";
        [JsonPropertyName("course_name")] public string CourseName { get; set; } = "";

        [JsonPropertyName("slots")] public List<SlotRecord> Slots { get; set; } = new();
        [JsonPropertyName("total_shots")] public int TotalShots { get; set; }
        [JsonPropertyName("extra_slot_count")] public int ExtraSlotCount { get; set; }
        [JsonPropertyName("last_seen_utc")] public DateTime LastSeenUtc { get; set; }
        [JsonPropertyName("cursor")] public CursorRecord Cursor { get; set; } = new();
    }

    public sealed class SlotRecord {
        [JsonPropertyName("slot")] public int Slot { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
    }

    /// <summary>
    /// Holds the same six values as PracticeShotCursor.CursorState. Seq maps a shot id to its
    /// per-round sequence number.
    /// </summary>
    public sealed class CursorRecord {
        [JsonPropertyName("preexisting")] public List<string> Preexisting { get; set; } = new();
        [JsonPropertyName("acked")] public List<string> Acked { get; set; } = new();
        [JsonPropertyName("seq")] public Dictionary<string, int> Seq { get; set; } = new();
        [JsonPropertyName("last_raw")] public int LastRaw { get; set; }
        [JsonPropertyName("banked")] public int Banked { get; set; }
        [JsonPropertyName("stale_baseline")] public int StaleBaseline { get; set; }
    }
}
