namespace WelmeTor.UpdateService;

/// <summary>
/// Turns runtime checks into a verdict: a replaced runtime must be seen on
/// consecutive checks before a restart is asked for.
/// </summary>
public sealed class RuntimeLossTracker
{
	public const int ConfirmAfter = 2;

	private int _consecutiveLosses;

	public RuntimeVerdict Observe(IReadOnlyList<RuntimeAssessment> checks)
	{
		var replaced = false;
		var stranded = false;
		var known = false;
		foreach (var check in checks)
		{
			if (check.State == RuntimeIntegrityState.RemovedNoReplacement) stranded = true;
			else if (check.State == RuntimeIntegrityState.Removed) replaced = true;
			if (check.State != RuntimeIntegrityState.Unknown) known = true;
		}

		if (stranded) return RuntimeVerdict.Stranded;
		if (replaced)
		{
			_consecutiveLosses++;
			return _consecutiveLosses < ConfirmAfter ? RuntimeVerdict.Suspected : RuntimeVerdict.Restart;
		}

		_consecutiveLosses = 0;
		return known ? RuntimeVerdict.Intact : RuntimeVerdict.Unknown;
	}
}
