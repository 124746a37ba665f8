namespace WelmeTor.Services.Display;

/// <summary>How a saved display identity matched the live topology, and the logical
/// displays it matched, best first. No match: <see cref="DisplayMatchRule.None"/> and none.</summary>
public sealed record DisplayResolution(DisplayMatchRule Rule, IReadOnlyList<LogicalDisplayInfo> Candidates);
