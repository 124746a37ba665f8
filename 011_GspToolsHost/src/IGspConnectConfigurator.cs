/*
 * Contracts for pinning a connector in GSPConnect and switching its outbound network access. A
 * caller requests a change with GspConnectNetworkAccess and reads back the observed
 * GspConnectNetworkState.
 */
using GspTools.Core.Models;

namespace GspTools.Host;

public interface IGspConnectConfigurator
{
    GspConnectConnector GetPinned();
    Core.Services.GspConnectSettings ReadSettings();
    GspConnectNetworkState GetNetworkState();

    /// <summary>
    /// By default this restarts GSPConnect and leaves network access unchanged.
    /// </summary>
    Task<GspConnectPinResult> PinAsync(
        GspConnectConnector connector,
        bool restartConnect = true,
        GspConnectNetworkAccess network = GspConnectNetworkAccess.Unchanged,
        TimeSpan? settleDelay = null,
        CancellationToken ct = default);

    /// <summary>
    /// Changes only the network access, with the same restart and settle options as PinAsync.
    /// </summary>
    Task<GspConnectPinResult> SetNetworkAsync(
        GspConnectNetworkAccess network,
        bool restartConnect = true,
        TimeSpan? settleDelay = null,
        CancellationToken ct = default);
    Task<GspConnectPinResult> ClearAsync(
        bool restartConnect = true,
        GspConnectNetworkAccess network = GspConnectNetworkAccess.Unchanged,
        TimeSpan? settleDelay = null,
        CancellationToken ct = default);
}

/// <summary>
/// A requested change, where Unchanged means "don't touch the rule".
/// </summary>
public enum GspConnectNetworkAccess
{
    /// <summary>Leave GSPConnect's outbound network state as-is.</summary>
    Unchanged,
    /// <summary>Allow GSPConnect's outbound network access.</summary>
    Allowed,
    /// <summary>Block GSPConnect's outbound network access.</summary>
    Blocked,
}

/// <summary>
/// An observed state. Unlike the request enum, it can report NoRule or Unknown.
/// </summary>
public enum GspConnectNetworkState
{
    NoRule,
    Allowed,
    Blocked,
    Unknown,
}
