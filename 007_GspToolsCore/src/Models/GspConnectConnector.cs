namespace GspTools.Core.Models;

/// <summary>A simulator the connector can target, named by the connector's own <c>licenseType</c> value.</summary>
public sealed record GspConnectConnector(string LicenseType);

public static class GspConnectConnectors
{
    /// <summary>The connector a <c>licenseType</c> value names, or null when it is blank.</summary>
    public static GspConnectConnector? Find(string? licenseType) =>
        string.IsNullOrWhiteSpace(licenseType) ? null : new GspConnectConnector(licenseType.Trim());
}
