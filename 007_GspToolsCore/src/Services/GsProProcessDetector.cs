using System;
using System.Diagnostics;
using System.Linq;

namespace GspTools.Core.Services;

/// <summary>
/// Reports whether GSPro is running, by <see cref="Process.GetProcessesByName(string)"/>.
/// </summary>
public class GsProProcessDetector : IGsProProcessDetector
{
	private const string ProcessName = "GSPro";

	/// <summary>The connect supervisor's process name.</summary>
	private const string ConnectProcessName = "GSPconnect";

	/// <inheritdoc/>
	public bool IsRunning() => Probe().State == GsProRunState.Running;

	/// <inheritdoc/>
	public GsProProbe Probe()
	{
		Process[] candidates;

		try
		{
			candidates = Process.GetProcessesByName(ProcessName);
		}
		catch
		{
			// The process list could not be read, so the state is unknown rather than not running.
			return GsProProbe.Unknown;
		}

		try
		{
			if (candidates.Length == 0)
			{
				return GsProProbe.NotRunning;
			}

			// On the chance the machine had more than one, identify a stable one rather than whichever the
			// OS returned first this time.
			Process first = candidates.MinBy(static p => p.Id)!;
			DateTime? started = null;

			try
			{
				started = first.StartTime.ToUniversalTime();
			}
			catch
			{
				// Access denied to another user's process. The pid still identifies it; its age is what we lose.
			}

			return new GsProProbe(GsProRunState.Running, first.Id, started);
		}
		finally
		{
			foreach (Process process in candidates)
			{
				process.Dispose();
			}
		}
	}

	/// <inheritdoc/>
	public Process? GetProcess()
	{
		try
		{
			Process[] candidates = Process.GetProcessesByName(ProcessName);
			if (candidates.Length == 0)
			{
				return null;
			}

			for (int index = 1; index < candidates.Length; index++)
			{
				candidates[index].Dispose();
			}

			return candidates[0];
		}
		catch
		{
			return null;
		}
	}

	/// <inheritdoc/>
	public Process[] GetProcesses()
	{
		try
		{
			return Process.GetProcessesByName(ProcessName);
		}
		catch
		{
			return [];
		}
	}

	/// <inheritdoc/>
	public Process[] GetConnectProcesses()
	{
		try
		{
			return Process.GetProcessesByName(ConnectProcessName);
		}
		catch
		{
			return [];
		}
	}
}
