namespace WelmeTor.Models;

/// <summary>The sharing section of settings.json: where captures are emailed and which actions they offer.</summary>
public class SharingSettings
{
    public List<string> EmailAddresses { get; set; } = new();
    public ActionSettings ScreenshotActions { get; set; } = new();
    public ActionSettings VideoActions { get; set; } = new();
}
