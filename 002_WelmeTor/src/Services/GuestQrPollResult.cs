using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>One poll of a QR check-in code: the slots guests have completed so far, or the error.</summary>
public sealed record GuestQrPollResult(bool Success, string? Error, List<GuestQrCompletion>? Completions = null);
