using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace WelmeTor.Services;

/// <summary>
/// Persists the bay's <see cref="LastShot"/> beacon to a flat file. Atomic replace via tmp + Move
/// so a crash mid-write can never leave a truncated file; every fault is swallowed and logged
/// because persistence is best-effort — the in-memory beacon still serves the shot that caused it.
/// </summary>
public static class LastShotStore
{
    /// <summary>File name under the settings folder.</summary>
    public const string FileName = "last-shot.json";

    // A persistently failing disk would make every accepted shot throw here; log once per run so
    // the supportability gap is visible without turning monitor logs into a repeat-per-shot line.
    private static int _writeFailureLogged;

    private static string Path => System.IO.Path.Combine(AppConfigurationService.SettingsDir, FileName);

    /// <summary>
    /// Record written after every beacon mutation.
    /// </summary>
    private sealed class Record
    {
        [JsonPropertyName("at_utc")]
        public DateTime AtUtc { get; set; }

        [JsonPropertyName("product_id")]
        public string ProductId { get; set; } = "";
    }

    /// <summary>Writes the beacon atomically. tmp + rename, faults logged and never thrown.</summary>
    public static void Save(LastShot shot)
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                new Record { AtUtc = shot.AtUtc, ProductId = shot.ProductId }));
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _writeFailureLogged, 1) == 0)
                App.Log("BayActivity", $"Could not persist the last shot ({ex.Message}); a restart will read the bay as idle");
        }
    }

    /// <summary>
    /// Reads the persisted beacon at launch. Missing, unreadable, malformed, or empty product all
    /// return null so the caller leaves the bay unknown.
    /// </summary>
    public static LastShot? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(Path));
            if (record is null || string.IsNullOrEmpty(record.ProductId)) return null;
            // Force UTC so the value round-trips through Save losslessly even if the file was
            // hand-edited with a local or unspecified Kind.
            var utc = record.AtUtc.Kind switch
            {
                DateTimeKind.Utc => record.AtUtc,
                DateTimeKind.Local => record.AtUtc.ToUniversalTime(),
                _ => DateTime.SpecifyKind(record.AtUtc, DateTimeKind.Utc),
            };
            return new LastShot(utc, record.ProductId);
        }
        catch (Exception ex)
        {
            App.Log("BayActivity", $"Could not read the persisted last shot: {ex.Message}");
            return null;
        }
    }
}
