namespace WelmeTor.Models;

/// <summary>
/// Supported email delivery providers.
/// </summary>
public enum EmailProvider
{
    /// <summary>
    /// A generic SMTP server, unlike the two named hosted services.
    /// </summary>
    SMTP,
    SMTP2GO,
    Postmark
}
