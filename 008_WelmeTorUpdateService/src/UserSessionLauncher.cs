using System.Runtime.InteropServices;

namespace WelmeTor.UpdateService;

/// <summary>
/// Starts a program inside the active console user's desktop session.  Started
/// from this service it would live in session 0, where winsta0\default does not
/// exist and nobody would see its window.  The program runs under the logged-on
/// user's token, with that user's environment.
/// </summary>
internal static class UserSessionLauncher
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct STARTUPINFO
	{
		public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
		public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
		public int dwFlags; public short wShowWindow; public short cbReserved2;
		public nint lpReserved2, hStdInput, hStdOutput, hStdError;
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

	[DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
	[DllImport("wtsapi32.dll", SetLastError = true)]
	private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
	[DllImport("userenv.dll", SetLastError = true)]
	private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
	[DllImport("userenv.dll", SetLastError = true)]
	private static extern bool DestroyEnvironmentBlock(nint environment);
	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CreateProcessAsUser(nint token, string applicationName, string? commandLine,
		nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
		nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
	[DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);

	/// <summary>False when there is no active console session to launch into.</summary>
	public static bool LaunchInActiveSession(string exePath)
	{
		var session = WTSGetActiveConsoleSessionId();
		if (session == 0xFFFFFFFF) return false;                 // nobody logged on
		if (!WTSQueryUserToken(session, out var userToken)) return false;
		try
		{
			if (!CreateEnvironmentBlock(out var environment, userToken, false)) environment = IntPtr.Zero;
			try
			{
				var startup = new STARTUPINFO
				{
					cb = Marshal.SizeOf<STARTUPINFO>(),
					lpDesktop = "winsta0\\default"                // the interactive desktop
				};
				if (!CreateProcessAsUser(userToken, exePath, null, nint.Zero, nint.Zero, false,
					    0x400 /*CREATE_UNICODE_ENVIRONMENT*/, environment,
					    Path.GetDirectoryName(exePath), ref startup, out var process))
					return false;
				CloseHandle(process.hProcess);
				CloseHandle(process.hThread);
				return true;
			}
			finally { if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment); }
		}
		finally { CloseHandle(userToken); }
	}
}
