namespace WelmeTor.Services;

/// <summary>The outcome of <c>/api/computer/activate</c>; on a refusal the server may add the plan's licence counts.</summary>
public sealed record ActivationResult(bool Success, string? Error, int? MaxLicenses = null, int? ActiveCount = null);

/// <summary>The outcome of an account sign-in.</summary>
public sealed record LoginResult(bool Success, string? Error);
