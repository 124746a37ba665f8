/*
 * Groups the email and cloud storage settings under a single connections section.
 */
namespace WelmeTor.Models;

public class ConnectionsSettings
{
    public EmailSettings Email { get; set; } = new();
    public CloudStorageSettings CloudStorage { get; set; } = new();
}
