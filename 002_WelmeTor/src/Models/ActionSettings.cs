namespace WelmeTor.Models;

/// <summary>The actions a capture's share panel shows.</summary>
public class ActionSettings
{
    public bool ShowSaveAs { get; set; } = true;
    public bool ShowCopyToClipboard { get; set; } = true;
    public bool ShowEmail { get; set; } = true;
    public bool ShowGenerateQrCode { get; set; } = true;
}
