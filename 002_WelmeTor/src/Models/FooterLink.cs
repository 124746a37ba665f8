/*
 * Named link, with both name and URL starting as empty strings.
 */
namespace WelmeTor.Models;

public class FooterLink
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
