namespace WelmeTor.Services.Video;

/// <summary>Log source names shared by the capture paths.</summary>
public static class LogTag
{
    public const string AutoTrigger = "AutoTrigger";
}
