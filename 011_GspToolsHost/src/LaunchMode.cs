namespace GspTools.Host;

/// <summary>
/// How GSPro gets brought up once connected — the user's choice between the two
/// launch paths. Persisted as a name.
/// </summary>
public enum LaunchMode
{
    /// <summary>GSPConnect brings GSPro up.</summary>
    Launcher,
    /// <summary>Direct GSPro.exe launch (GSPConnect bypassed).</summary>
    Direct,
}
