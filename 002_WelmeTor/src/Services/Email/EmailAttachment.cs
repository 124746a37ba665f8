namespace WelmeTor.Services.Email;

/// <summary>
/// Represents a file attachment (inline image or regular file) for an email.
/// </summary>
/// <param name="FileName">The display name of the attached file.</param>
/// <param name="Data">Raw binary data of the attachment.</param>
/// <param name="ContentType">MIME type of the attachment (e.g., "image/png").</param>
/// <param name="ContentId">Content-ID for inline images (e.g., "logo" to reference as src="cid:logo").</param>
public record EmailAttachment(string FileName, byte[] Data, string ContentType, string ContentId);
