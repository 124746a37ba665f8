/*
 * Contract for an email back end: send one message with HTML and plain-text bodies, or test the
 * connection.
 */
namespace WelmeTor.Services.Email;

public interface IEmailProvider
{
    Task SendEmailAsync(
        string fromAddress,
        string displayName,
        List<string> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        List<EmailAttachment>? inlineImages = null);

    Task TestConnectionAsync();
}
