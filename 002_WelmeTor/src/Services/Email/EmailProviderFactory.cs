/*
 * Builds the IEmailProvider that matches an EmailProvider value (SMTP, SMTP2GO or Postmark) and
 * throws NotSupportedException for any other value. One overload reads server fields from
 * EmailSettings and secrets from CredentialVaultService. The other takes every value from a
 * dictionary the caller passes in.
 */
using WelmeTor.Models;

namespace WelmeTor.Services.Email;

public static class EmailProviderFactory
{
    public static IEmailProvider Create(EmailSettings settings)
    {
        // Credentials are read before the switch, so an unsupported provider still goes to the
        // vault before the method throws. A credential key that is missing becomes an empty
        // string.
        var creds = CredentialVaultService.LoadEmailCredentials(settings.Provider);

        // Port falls back to 587 when the field is missing or is not an integer. SSL stays on
        // unless the field is exactly "false", case included, so "False" still means on.
        return settings.Provider switch
        {
            Models.EmailProvider.SMTP =>
                new SmtpEmailProvider(
                    settings.GetField("Server"),
                    int.TryParse(settings.GetField("Port"), out var port) ? port : 587,
                    settings.GetField("UseSsl") != "false",
                    creds.GetValueOrDefault("Username", ""),
                    creds.GetValueOrDefault("Password", "")),

            Models.EmailProvider.SMTP2GO =>
                new Smtp2GoEmailProvider(
                    creds.GetValueOrDefault("ApiKey", "")),

            Models.EmailProvider.Postmark =>
                new PostmarkEmailProvider(
                    creds.GetValueOrDefault("ServerToken", "")),

            _ => throw new NotSupportedException($"Email provider {settings.Provider} is not supported.")
        };
    }

    /// <summary>
    /// Creates an email provider from explicit field values instead of persisted settings/credentials.
    /// </summary>
    public static IEmailProvider Create(Models.EmailProvider provider, Dictionary<string, string> fieldValues)
    {
        // Maps the same three providers, but every value comes from fieldValues. Server, Username
        // and Password default to empty, Port to 587 and UseSsl to on, with the same parse
        // fallback and the same exact "false" test as the settings overload.
        return provider switch
        {
            Models.EmailProvider.SMTP =>
                new SmtpEmailProvider(
                    fieldValues.GetValueOrDefault("Server", ""),
                    int.TryParse(fieldValues.GetValueOrDefault("Port", "587"), out var port) ? port : 587,
                    fieldValues.GetValueOrDefault("UseSsl", "true") != "false",
                    fieldValues.GetValueOrDefault("Username", ""),
                    fieldValues.GetValueOrDefault("Password", "")),

            Models.EmailProvider.SMTP2GO =>
                new Smtp2GoEmailProvider(
                    fieldValues.GetValueOrDefault("ApiKey", "")),

            Models.EmailProvider.Postmark =>
                new PostmarkEmailProvider(
                    fieldValues.GetValueOrDefault("ServerToken", "")),

            _ => throw new NotSupportedException($"Email provider {provider} is not supported.")
        };
    }
}
