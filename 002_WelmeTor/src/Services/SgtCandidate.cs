using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// An SGT account a roster player could be: its username and id.
/// </summary>
public sealed record SgtCandidate(string SgtUsername, string SgtId);
