using System.Text.Json;
using GspTools.Core.Models;

namespace GspTools.Core.Services;

/// <summary>Values from GSPro Connect's own configuration file.</summary>
public sealed record GspConnectSettings(
    string ConfigPath,
    bool Exists,
    string? LicenseType,
    GspConnectConnector Connector,
    IReadOnlyDictionary<string, string> Values);
