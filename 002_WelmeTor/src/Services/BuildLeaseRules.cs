using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The build lease — the server's proof that this device still owns a build,
/// read from the lease fields of a build response and classified here.
/// </summary>
public static class BuildLeaseRules
{
    /// <summary>True when <paramref name="status"/> names a build that is still in
    /// progress: claimed, running or uploading.</summary>
    public static bool IsActiveStatus(string status) =>
        status == "claimed" || status == "running" || status == "uploading";

    /// <summary>Classify one <see cref="BuildLeaseExtendResult"/> — pure, so the classification
    /// table lives where a test can build a result literal.</summary>
    public static LeaseVerdict Classify(BuildLeaseExtendResult result) =>
        result.HttpStatus switch
        {
            // task_not_found proves the task is gone; a 404 without that body
            // carries no verdict.
            404 => result.Error == "task_not_found" ? LeaseVerdict.NotHeld : LeaseVerdict.Unknown,
            >= 200 and <= 299 => result.HasLeaseExpiresAt
                ? (IsActiveStatus(result.Status) ? LeaseVerdict.Held : LeaseVerdict.Terminal)
                // A 2xx with no lease expiry means the server no longer holds
                // the lease for this device.
                : LeaseVerdict.Lapsed,
            // No status, or any other status (a proxy's 503, a 401), carries no
            // verdict — in particular a 401 must never read as a refusal.
            _ => LeaseVerdict.Unknown,
        };

    /// <summary>True when a request may not proceed: the lease lapsed, the build is not
    /// held, or it is terminal.</summary>
    public static bool MustAbort(LeaseVerdict verdict) =>
        verdict is LeaseVerdict.Lapsed or LeaseVerdict.NotHeld or LeaseVerdict.Terminal;

    /// <summary>True when a build this process owned has been lost: the server no longer
    /// holds it, or it reached a terminal status.</summary>
    public static bool IsLost(LeaseVerdict verdict) =>
        verdict is LeaseVerdict.NotHeld or LeaseVerdict.Terminal;
}
