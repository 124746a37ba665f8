/*
 * Email options with per-provider values stored under the provider's enum name, then the field
 * key. This lets each provider keep its own values; the current Provider selects which set
 * GetField(key) reads.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

public class EmailSettings
{
    public EmailProvider Provider { get; set; }
    public bool PreviewInsteadOfSend { get; set; } = false;
    public Dictionary<string, Dictionary<string, string>> ProviderSettings { get; set; } = new();

    public string? GetField(string key) => GetField(Provider, key);
    /// <summary>
    /// A missing provider or key returns an empty string, never null.
    /// </summary>
    public string? GetField(EmailProvider provider, string key) =>
        ProviderSettings.TryGetValue(provider.ToString(), out var dict) && dict.TryGetValue(key, out var val) ? val : "";
    public void SetField(EmailProvider provider, string key, string? value)
    {
        if (!ProviderSettings.TryGetValue(provider.ToString(), out var dict))
            ProviderSettings[provider.ToString()] = dict = new();
        // Creates the provider's inner dictionary on first use; a null value is stored despite the
        // non-null type.
        dict[key] = value!;
    }
}
