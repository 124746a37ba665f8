using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WelmeTor.UpdateService;

/// <summary>
/// The per-course manager PIN store.
///
/// The document arrives as base64 over the service pipe. The service re-validates
/// the structure and stores the normalized JSON under the machine key. An empty list
/// is a valid document: the user deliberately protects no course.
///
/// An invalid entry is rejected as a whole and reported back instead of being
/// repaired by the service.
/// </summary>
internal static partial class ManagedPinStore
{
    private const string KeyPath = @"SOFTWARE\WelmeTor";
    private const string ValueName = "ManagedPins";

    internal const int MaxEntries = 200;
    internal const int MaxNameLength = 60;
    internal const int MaxPermissions = 16;
    internal const int MaxEncodedLength = 262_144;

    /// <summary>A lowercase letter followed by up to 31 lowercase letters, digits or underscores.</summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,31}$")]
    private static partial Regex PermissionToken();

    public static string Set(string[] args)
    {
        if (args.Length != 2) return "ERROR SETMANAGEDPINS expects one base64 document";
        var normalized = Validate(args[1], out var error);
        if (normalized == null) return "ERROR " + error;
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.CreateSubKey(KeyPath, true)!;
            key.SetValue(ValueName, normalized, RegistryValueKind.String);
            ServiceLog.Write("managed PIN set written");
            return "OK";
        }
        catch (Exception ex)
        {
            ServiceLog.Write("managed PIN set write failed - " + ex.Message);
            return "ERROR registry write failed";
        }
    }

    public static string Clear()
    {
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(KeyPath, true);
            key?.DeleteValue(ValueName, false);
            ServiceLog.Write("managed PIN set cleared");
            return "OK";
        }
        catch (Exception ex)
        {
            ServiceLog.Write("managed PIN set clear failed - " + ex.Message);
            return "ERROR registry write failed";
        }
    }

    /// <summary>
    /// Reject any document that is not well formed.
    /// Returns the normalized JSON to store, or null with the failure in <paramref name="error"/>.
    /// </summary>
    internal static string? Validate(string base64, out string error)
    {
        error = "";
        if (base64.Length > MaxEncodedLength)
        {
            error = "document too large";
            return null;
        }

        Document? document;
        try
        {
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            document = JsonSerializer.Deserialize<Document>(raw);
        }
        catch (FormatException) { error = "invalid base64"; return null; }
        catch (JsonException) { error = "invalid json"; return null; }

        if (document?.Pins == null || document.SavedAtUtc == null)
        {
            error = "document needs saved_at and pins";
            return null;
        }
        if (document.Pins.Count > MaxEntries)
        {
            error = "too many pins";
            return null;
        }

        // A repaired id would hide which row the owner has to redo.
        var seen = new HashSet<int>();
        foreach (var entry in document.Pins)
        {
            if (entry == null || entry.Id <= 0 || !seen.Add(entry.Id))
            {
                error = "invalid or duplicate id";
                return null;
            }
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.Name.Length > MaxNameLength ||
                entry.Name.Any(char.IsControl))
            {
                error = "invalid name";
                return null;
            }
            if (entry.Permissions == null || entry.Permissions.Count > MaxPermissions ||
                entry.Permissions.Any(p => p == null || !PermissionToken().IsMatch(p)))
            {
                error = "invalid permissions";
                return null;
            }
            if (entry.UpdatedAtUtc == null)
            {
                error = "invalid updated_at";
                return null;
            }
            try
            {
                if (Convert.FromBase64String(entry.Hash ?? "").Length != 32 ||
                    Convert.FromBase64String(entry.Salt ?? "").Length != 16)
                {
                    error = "unexpected hash/salt length";
                    return null;
                }
            }
            catch (FormatException) { error = "invalid base64 in hash/salt"; return null; }
        }

        return JsonSerializer.Serialize(document);
    }

    internal sealed class Document
    {
        [JsonPropertyName("saved_at")] public DateTime? SavedAtUtc { get; set; }
        [JsonPropertyName("pins")] public List<Entry>? Pins { get; set; }
    }

    internal sealed class Entry
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("permissions")] public List<string>? Permissions { get; set; }
        [JsonPropertyName("expires_at")] public DateTime? ExpiresAtUtc { get; set; }
        [JsonPropertyName("updated_at")] public DateTime? UpdatedAtUtc { get; set; }
        [JsonPropertyName("hash")] public string? Hash { get; set; }
        [JsonPropertyName("salt")] public string? Salt { get; set; }
    }
}
