namespace WelmeTor.Services;

/// <summary>
/// A runtime support assessment: state, framework name, running version and
/// the replacement version, if any.
/// </summary>
public sealed record RuntimeAssessment(RuntimeIntegrityState State, string Framework, string RunningVersion, string? Replacement)
{
    public override string ToString() => State switch
    {
        RuntimeIntegrityState.Removed
            => $"{Framework} {RunningVersion} removed, {Replacement} installed",
        RuntimeIntegrityState.RemovedNoReplacement
            => $"{Framework} {RunningVersion} removed, no {Framework} of the same major left",
        _ => $"{Framework} {RunningVersion} {State.ToString().ToLowerInvariant()}"
    };
}
