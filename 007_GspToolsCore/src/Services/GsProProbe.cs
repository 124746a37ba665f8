using System;

namespace GspTools.Core.Services;

/// <summary>One read of whether GSPro is running.</summary>
/// <remarks>
/// Everything is what <see cref="System.Diagnostics.Process.GetProcessesByName(string)"/> returns.
/// <see cref="Unknown"/> is what the detector returns when the process list cannot be read.
/// </remarks>
public readonly record struct GsProProbe(
	GsProRunState State,
	int? ProcessId = null,
	DateTime? StartTimeUtc = null)
{
	/// <summary>Not running — an empty process list.</summary>
	public static GsProProbe NotRunning => new(GsProRunState.NotRunning);

	/// <summary>
	/// The process could not be enumerated.
	/// </summary>
	public static GsProProbe Unknown => new(GsProRunState.Unknown);

	/// <summary>
	/// Whether both probes saw the same process: equal pids, and equal start times when both are known.
	/// </summary>
	public bool IsSameProcessAs(GsProProbe other) =>
		ProcessId == other.ProcessId && (StartTimeUtc is null || other.StartTimeUtc is null || StartTimeUtc == other.StartTimeUtc);
}
