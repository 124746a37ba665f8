namespace GspTools.Core.Models;

/// <summary>
/// The startup auto-open rule GSPro records in <c>user.cfg</c>'s
/// <c>datapane.do_not_open_again</c>. The setting is a set of mutually exclusive options, not a
/// checkbox, which is why the writer takes one of these rather than a bool.
/// </summary>
public enum GspConnectAutoOpen
{
    /// <summary>Never auto-open.</summary>
    None = 0,
    /// <summary>Always open on startup.</summary>
    Always = 1,
    /// <summary>Open only while a licensed device is attached.</summary>
    RequiresLicensedDevice = 2,
    /// <summary>Open only while feature 3 is licensed.</summary>
    RequiresFeature3 = 3,
}
