/*
 * Cloud storage options whose per-provider values live in a nested dictionary. The outer key is
 * the provider's enum name and the inner key is the field key, so values for each provider are
 * kept separately when the selection changes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelmeTor.Models;

public class CloudStorageSettings
{
    public bool Enabled { get; set; } = false;
    public CloudStorageProvider Provider { get; set; }
    public bool UseForEmail { get; set; } = false;
    /// <summary>
    /// Marked LocalOnly, so AppSettings.StripLocalOnly resets it to false in the copy it returns.
    /// </summary>
    [LocalOnly] public bool AutoSyncFromCloud { get; set; }
    /// <summary>
    /// Never serialized, so it only holds a value within a running process.
    /// </summary>
    [JsonIgnore] public string? LegacyContainerName { get; set; }
    public Dictionary<string, Dictionary<string, string>> ProviderSettings { get; set; } = new();

    public string? GetField(string key) => GetField(Provider, key);
    /// <summary>
    /// A missing provider or key yields an empty string, not null.
    /// </summary>
    public string? GetField(CloudStorageProvider provider, string key) =>
        ProviderSettings.TryGetValue(provider.ToString(), out var dict) && dict.TryGetValue(key, out var val) ? val : "";
    public void SetField(CloudStorageProvider provider, string key, string? value)
    {
        if (!ProviderSettings.TryGetValue(provider.ToString(), out var dict))
            ProviderSettings[provider.ToString()] = dict = new();
        // The inner dictionary is created on the first write for a provider; a null value is
        // stored as-is despite the non-null type.
        dict[key] = value!;
    }
}
