/*
 * Static lookup that describes, for each email provider, the settings fields to show: key, label,
 * input type and whether the field is core. SMTP carries a full server configuration, while
 * SMTP2GO and Postmark need one secret plus sender details. Unknown providers get an empty list
 * and fall back to their enum name for display.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

/// <summary>
/// Like the cloud provider field but without an optional flag.
/// </summary>
public record EmailProviderField(string Key, string Label, FieldInputType InputType, bool IsCore);

public static class EmailProviderRegistry
{
    /// <summary>
    /// Only Username and Password for SMTP, ApiKey for SMTP2GO and ServerToken for Postmark are
    /// flagged core. Port is a plain text input, so nothing here checks that it is numeric.
    /// </summary>
    public static IReadOnlyList<EmailProviderField> GetFields(EmailProvider provider) => provider switch
    {
        EmailProvider.SMTP =>
        [
            new("Server", "Server:", FieldInputType.Text, IsCore: false),
            new("Port", "Port:", FieldInputType.Text, IsCore: false),
            new("UseSsl", "Use SSL/TLS", FieldInputType.Checkbox, IsCore: false),
            new("FromAddress", "From Email:", FieldInputType.Text, IsCore: false),
            new("DisplayName", "Display Name:", FieldInputType.Text, IsCore: false),
            new("Username", "Username:", FieldInputType.Username, IsCore: true),
            new("Password", "Password:", FieldInputType.Password, IsCore: true),
        ],
        EmailProvider.SMTP2GO =>
        [
            new("ApiKey", "API Key:", FieldInputType.Password, IsCore: true),
            new("FromAddress", "From Email:", FieldInputType.Text, IsCore: false),
            new("DisplayName", "Display Name:", FieldInputType.Text, IsCore: false),
        ],
        EmailProvider.Postmark =>
        [
            new("ServerToken", "Server Token:", FieldInputType.Password, IsCore: true),
            new("FromAddress", "From Email:", FieldInputType.Text, IsCore: false),
            new("DisplayName", "Display Name:", FieldInputType.Text, IsCore: false),
        ],
        _ => []
    };

    /// <summary>
    /// Any provider without a case shows its enum name.
    /// </summary>
    public static string GetDisplayName(EmailProvider provider) => provider switch
    {
        EmailProvider.SMTP => "SMTP",
        EmailProvider.SMTP2GO => "SMTP2GO",
        EmailProvider.Postmark => "Postmark",
        _ => provider.ToString()
    };
}
