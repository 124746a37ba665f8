/*
 * Reads and changes a single named firewall-style rule for GSPConnect; each change returns the
 * resulting state.
 */
namespace GspTools.Host;

public interface IGspConnectNetworkGate
{
    string RuleName { get; }
    bool IsElevated { get; }

    GspConnectNetworkState GetState();

    GspConnectNetworkState Block(string? programPath = null);

    GspConnectNetworkState Allow();

    GspConnectNetworkState Remove();
}
