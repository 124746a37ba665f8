using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GspTools.Core.Services;

/// <summary>One process with its parent — what a parent-chain decision has to be made on.</summary>
/// <remarks>
/// Identity is <i>(<see cref="Pid"/>, <see cref="StartUtc"/>)</i>, never a pid alone, since pids recycle.
/// </remarks>
public readonly record struct GsProProcessInfo(int Pid, int ParentPid, DateTime? StartUtc);

/// <summary>
/// A snapshot of the running GSPro and GSPconnect processes with their parents and start times.
/// </summary>
public static class GsProProcessTree
{
	private const string GsproName = "GSPro";
	private const string ConnectName = "GSPconnect";

	private const int ProcessBasicInformationClass = 0;

	#region Interop
#pragma warning disable SYSLIB1054

	[DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
	private static extern int NtQueryInformationProcess(
		nint processHandle,
		int processInformationClass,
		ref ProcessBasicInformation processInformation,
		int processInformationLength,
		out int returnLength);

	[StructLayout(LayoutKind.Sequential)]
	private struct ProcessBasicInformation
	{
		public nint ExitStatus;
		public nint PebBaseAddress;
		public nint AffinityMask;
		public nint BasePriority;
		public nint UniqueProcessId;
		public nint InheritedFromUniqueProcessId;
	}
#pragma warning restore SYSLIB1054
	#endregion

	/// <summary>One snapshot read, both sides.</summary>
	public static (IReadOnlyList<GsProProcessInfo> Gspro, IReadOnlyList<GsProProcessInfo> Connect) Snapshot() =>
		(Read(GsproName), Read(ConnectName));

	private static List<GsProProcessInfo> Read(string name)
	{
		List<GsProProcessInfo> found = [];
		Process[] candidates;

		try
		{
			candidates = Process.GetProcessesByName(name);
		}
		catch
		{
			return found;
		}

		foreach (Process candidate in candidates)
		{
			try
			{
				DateTime? started = null;
				try
				{
					started = candidate.StartTime.ToUniversalTime();
				}
				catch
				{
					// Another session's process: the pid still anchors, its age does not.
				}

				found.Add(new GsProProcessInfo(candidate.Id, ParentOf(candidate), started));
			}
			catch
			{
				// Exited between the snapshot and the query, or access-denied — one record lost, not the list.
				continue;
			}
			finally
			{
				candidate.Dispose();
			}
		}

		return found;
	}

	/// <summary>
	/// Ends exactly one pid, provided it is still a GSPro or GSPconnect process.
	/// </summary>
	/// <remarks>
	/// A pid that no longer exists counts as success. Returns whether the process is gone afterwards.
	/// </remarks>
	public static bool End(int pid, int waitMs = 3000)
	{
		try
		{
			using Process process = Process.GetProcessById(pid);
			if (!process.ProcessName.Equals(GsproName, StringComparison.OrdinalIgnoreCase)
				&& !process.ProcessName.Equals(ConnectName, StringComparison.OrdinalIgnoreCase))
			{
				// The pid was recycled into something else: refuse.
				return false;
			}

			process.Kill();
			return process.WaitForExit(waitMs);
		}
		catch (ArgumentException)
		{
			return true; // The process is not running — already gone counts as success.
		}
		catch
		{
			return false;
		}
	}

	private static int ParentOf(Process process)
	{
		// Parents are only read on Windows.
		if (!OperatingSystem.IsWindows())
		{
			return 0;
		}

		try
		{
			ProcessBasicInformation information = new();
			return NtQueryInformationProcess(
				process.Handle,
				ProcessBasicInformationClass,
				ref information,
				Marshal.SizeOf<ProcessBasicInformation>(),
				out _) == 0
					? unchecked((int)(long)information.InheritedFromUniqueProcessId)
					: 0;
		}
		catch
		{
			return 0;
		}
	}
}
