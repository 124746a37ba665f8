using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// Confirms a runtime loss before anything acts on it: holds a removed runtime
/// until it has come back on two consecutive probes, and resets the count as
/// soon as no probe reports it removed. A process that never observes a
/// removed runtime is not counted, so it cannot trigger a restart.
/// </summary>
public sealed class RuntimeLossTracker
{
    /// <summary>
    /// Probes in a row reporting a removed runtime before it is confirmed.
    /// </summary>
    public const int ConfirmAfter = 2;

    private int _consecutiveLosses;

    /// <summary>
    /// Folds in the newest per-type assessments and returns the verdict.
    /// </summary>
    public RuntimeVerdict Observe(IReadOnlyList<RuntimeAssessment> checks)
    {
        var lost = false;
        var stranded = false;
        var anyKnown = false;

        foreach (var check in checks)
        {
            if (check.State == RuntimeIntegrityState.RemovedNoReplacement) stranded = true;
            else if (check.State == RuntimeIntegrityState.Removed) lost = true;
            if (check.State != RuntimeIntegrityState.Unknown) anyKnown = true;
        }

        // A stranded runtime is a fact, not an observation: nothing newer exists
        // to pause for, so it is named the instant it is seen. The confirmation
        // count does not apply to it.
        if (stranded)
            return RuntimeVerdict.Stranded;

        if (lost)
        {
            _consecutiveLosses++;
            // One sighting can be a shadow copy still settling after an in-place
            // update, so nothing is decided until it repeats.
            return _consecutiveLosses >= ConfirmAfter
                ? RuntimeVerdict.Restart
                : RuntimeVerdict.Suspected;
        }

        _consecutiveLosses = 0;
        return anyKnown ? RuntimeVerdict.Intact : RuntimeVerdict.Unknown;
    }
}
