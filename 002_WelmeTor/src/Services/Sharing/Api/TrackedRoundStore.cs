using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Close-on-exclusion needs the tracked round to outlive the process: a
/// relaunch with a different game must still close the round opened by the
/// previous process, so the tracked round gets its own single-record store.
///
/// Records are per source so two launchers configured at once on the same
/// course cannot overwrite each other. A write failure logs once per process.
/// </summary>
public static class TrackedRoundStore
{
    static int _writeFailureLogged;

    static string PathFor(string source) => System.IO.Path.Combine(
        AppConfigurationService.SettingsDir, "round-in-progress-" + source + ".json");

    /// <summary>Persists the tracked round (creating the settings directory).</summary>
    public static void Save(string source, string sourceRoundId, int serverRoundId, bool resolved = false,
        int? openingGameTypeIndex = null)
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            var path = PathFor(source);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Record
            {
                Source = source,
                SourceRoundId = sourceRoundId,
                ServerRoundId = serverRoundId,
                Resolved = resolved,
                OpeningGameTypeIndex = openingGameTypeIndex,
                UpdatedAtUtc = DateTime.UtcNow,
            }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e)
        {
            if (Interlocked.Exchange(ref _writeFailureLogged, 1) == 0)
                App.Log("RoundUpload", $"Could not persist the tracked round ({e.Message}); a restart will not close it");
        }
    }

    /// <summary>Reads the persisted tracked round for this source, or null.</summary>
    public static Record Load(string source)
    {
        try
        {
            var path = PathFor(source);
            if (!File.Exists(path)) return null;
            var r = JsonSerializer.Deserialize<Record>(File.ReadAllText(path));
            return r is { SourceRoundId.Length: > 0, ServerRoundId: > 0 } ? r : null;
        }
        catch (Exception e)
        {
            App.Log("RoundUpload", "Could not read the persisted tracked round for " + source + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Removes the persisted tracked round for this source.</summary>
    public static void Clear(string source)
    {
        try
        {
            var path = PathFor(source);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e)
        {
            App.Log("RoundUpload", "Could not clear the persisted tracked round for " + source + ": " + e.Message);
        }
    }

    public sealed class Record
    {
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("source_round_id")] public string SourceRoundId { get; set; } = "";
        [JsonPropertyName("server_round_id")] public int ServerRoundId { get; set; }
        // True once the round has been resolved against the server.
        [JsonPropertyName("resolved")] public bool Resolved { get; set; }
        // The game-type index of the opening shot this process sent for the
        // round. Null for persisted records from before the field existed.
        [JsonPropertyName("opening_game_type_index")] public int? OpeningGameTypeIndex { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAtUtc { get; set; }
    }
}
