namespace WelmeTor.Models;

/// <summary>The screenshot section of settings.json; screenshot sources are authored in welmetor.json.</summary>
public class ScreenshotSettings
{
}
