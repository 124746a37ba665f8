namespace WelmeTor.Models;

/// <summary>
/// A frame's busy signals, reduced to what the scheduler's decision actually reads.
/// </summary>
public sealed record BayActivityInput(string? Id, string? Kind, bool Running, string? Feeds);
