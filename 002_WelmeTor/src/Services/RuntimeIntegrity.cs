namespace WelmeTor.Services;

/// <summary>
/// Support state of the .NET runtime the app runs on.
/// </summary>
public enum RuntimeIntegrityState
{
    Supported,

    Migrated,

    NoRecord,

    EndOfSupport,

    Removed,

    RemovedNoReplacement
}

/// <summary>
/// A runtime support assessment: state, framework name, running version and
/// the replacement version, if any.
/// </summary>
public sealed record RuntimeAssessment(RuntimeIntegrityState State, string Framework, string RunningVersion, string Replacement)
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
