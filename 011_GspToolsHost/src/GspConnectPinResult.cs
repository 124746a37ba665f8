using GspTools.Core.Models.Round;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// Result of switching the pinned Connect configuration's license type and
/// restarting Connect. <paramref name="ConnectRestarted"/> reports the restart
/// as observed, not merely requested.
/// </summary>
public sealed record GspConnectPinResult(
    string? ConfigPath,
    string? PreviousLicenseType,
    string? LicenseType,
    bool ConnectWasRunning,
    bool ConnectRestarted,
    GspConnectNetworkState NetworkState,
    string? Warning);
