namespace WelmeTor.Services.Jallelia;

/// <summary>
/// How a stop turned out.
/// </summary>
public sealed record JalleliaStopResult(string Outcome, string View);
