namespace WelmeTor.Services;

/// <summary>The subscription licence as <c>/api/computer/status</c> reported it, or why it couldn't be read.</summary>
public sealed record LicenseStatusResult(bool Licensed, string? Error = null);
