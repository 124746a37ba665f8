using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GspTools.Core.Configuration;

namespace GspTools.Core.Services;

/// <summary>Reads and rewrites GSPLauncher.exe's user.config: its two launch decisions.</summary>
/// <remarks>
/// Same directory shape as <see cref="GspConnectSettingsService"/>. The directory is never created
/// here, so a missing one is reported rather than guessed.
/// </remarks>
public class GspLauncherSettingsService(
	Func<bool>? launcherRunning = null,
	IBackupService? backup = null,
	string? localAppDataOverride = null)
{
	/// <summary>The folder under <c>%LOCALAPPDATA%</c> that holds the settings directory.</summary>
	public const string SettingsCompanyFolder = "GSPLauncher";

	/// <summary>The directory glob: the embedded hash differs per install.</summary>
	public const string SettingsDirectoryPattern = "GSPLauncher.exe_*";

	/// <summary>The <c>&lt;section&gt;</c> the values live under.</summary>
	public const string SettingsSectionName = "GSPLauncher.Properties.Settings";

	/// <summary>Whether the launcher skips its screen-selection dialog.</summary>
	public const string SkipScreenDialogSetting = "SkipScreenDialog";

	/// <summary>The folder the launcher is pointed at.</summary>
	public const string ActiveFolderSetting = "ActiveFolder";

	/// <summary>Unity 1.8 build folder.</summary>
	public const string Unity18Folder = "GSP";

	/// <summary>Unity 6 build folder.</summary>
	public const string Unity6Folder = "GSP35";

	/// <summary>What <see cref="ForceUpdate"/> writes into the version files.</summary>
	public const string ForceUpdateToken = "FORCE";

	private readonly Func<bool> _launcherRunning = launcherRunning ?? new Func<bool>(IsLauncherRunning);
	private readonly IBackupService? _backup = backup;
	private readonly string? _localAppDataOverride = localAppDataOverride;

	/// <summary>
	/// The path of <c>user.config</c>, or <see langword="null"/> if the launcher has never run
	/// under the queried account.
	/// </summary>
	public string? ResolveUserConfigPath() =>
		DotNetUserConfig.ResolvePath(
			Path.Combine(_localAppDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsCompanyFolder),
			SettingsDirectoryPattern);

	/// <summary>Returns <see langword="null"/> when the launcher has never been run under this account.</summary>
	public GspLauncherSettings? Read(string? path = null)
	{
		string? configPath = path ?? ResolveUserConfigPath();
		if (configPath == null)
		{
			return null;
		}

		Dictionary<string, string> values = DotNetUserConfig.ReadValues(configPath, SettingsSectionName);
		return new(
			configPath,
			SkipScreenDialog: values.TryGetValue(SkipScreenDialogSetting, out string? skip) && bool.TryParse(skip, out bool parsed) && parsed,
			ActiveFolder: values.TryGetValue(ActiveFolderSetting, out string? folder) ? folder : "",
			values);
	}

	/// <summary>
	/// Sets whether the launcher's screen-selection dialog is skipped. <c>false</c> means it already held
	/// that value, so nothing was written.
	/// </summary>
	public bool SetSkipScreenDialog(bool skip, string? path = null, bool force = false)
	{
		string configPath = path ?? ResolveUserConfigPath()
			?? throw new InvalidOperationException("No GSPLauncher settings directory under %LOCALAPPDATA%\\GSPLauncher. Run the GSPro launcher once as this user and accept its terms, then retry.");
		if (Read(configPath)!.SkipScreenDialog == skip)
		{
			return false;
		}

		if (!force && _launcherRunning())
		{
			throw new GsProRunningException(
				"GSPLauncher is running. It rewrites its settings file on its next save, so this write would be discarded. " +
				"Wait for it to hand over to GSPro, or pass force: true.");
		}

		DotNetUserConfig.WriteValues(configPath, SettingsSectionName, new Dictionary<string, string>(StringComparer.Ordinal) { [SkipScreenDialogSetting] = skip ? "True" : "False" }, _backup);
		return true;
	}

	/// <summary>
	/// Points the launcher at a folder under its <c>Core\</c> directory by name, e.g. <c>GSP35</c>. <c>false</c>
	/// means it already held that value, so nothing was written.
	/// </summary>
	public bool SetActiveFolder(string folder, string? path = null, bool force = false)
	{
		if (string.IsNullOrWhiteSpace(folder) || folder is "." or ".." || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
		{
			throw new ArgumentException($"'{folder}' is not a single folder name under Core\\.", nameof(folder));
		}

		string configPath = path ?? ResolveUserConfigPath()
			?? throw new InvalidOperationException("No GSPLauncher settings directory under %LOCALAPPDATA%\\GSPLauncher. Run the GSPro launcher once as this user and accept its terms, then retry.");
		if (Read(configPath)!.ActiveFolder == folder)
		{
			return false;
		}

		if (!force && _launcherRunning())
		{
			throw new GsProRunningException(
				"GSPLauncher is running. It rewrites its settings file on its next save, so this write would be discarded. " +
				"Wait for it to hand over to GSPro, or pass force: true.");
		}

		DotNetUserConfig.WriteValues(configPath, SettingsSectionName, new Dictionary<string, string>(StringComparer.Ordinal) { [ActiveFolderSetting] = folder }, _backup);
		return true;
	}

	/// <summary>
	/// The folder the launcher starts: the requested one when it is present on disk, else
	/// <see cref="Unity6Folder"/> when its executable exists, else <see cref="Unity18Folder"/>.
	/// </summary>
	public static string ResolveStartFolder(string coreDirectory, string activeFolder)
	{
		if (!string.IsNullOrEmpty(activeFolder) && Directory.Exists(Path.Combine(coreDirectory, activeFolder)))
		{
			return activeFolder;
		}

		return File.Exists(Path.Combine(coreDirectory, Unity6Folder, "GSpro.exe"))
			? Unity6Folder
			: Unity18Folder;
	}

	/// <summary>
	/// The Unity major version a GSPro folder was built against, read off its <c>UnityPlayer.dll</c>.
	/// </summary>
	public static int? GetUnityMajor(string gsproFolder)
	{
		try
		{
			string engine = Path.Combine(gsproFolder, "UnityPlayer.dll");
			return File.Exists(engine) ? GsProPaths.ParseUnityMajor(FileVersionInfo.GetVersionInfo(engine).FileVersion) : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Overwrites the launcher's app and connect version files with <see cref="ForceUpdateToken"/>.
	/// Both files must already exist.
	/// </summary>
	public static void ForceUpdate(string? launcherDirectory = null)
	{
		string directory = launcherDirectory ?? "C:\\GSProV1";
		string appVersionFile = Path.Combine(directory, Path.GetFileName(GsProPaths.GetAppVersionFilePath()));
		string connectVersionFile = Path.Combine(directory, Path.GetFileName(GsProPaths.GetConnectVersionFilePath()));

		foreach (string file in new[] { appVersionFile, connectVersionFile })
		{
			if (!File.Exists(file))
			{
				throw new FileNotFoundException(
					"GSPro's version file is missing, so the launcher has never completed a start here.",
					file);
			}
		}

		File.WriteAllText(appVersionFile, ForceUpdateToken);
		File.WriteAllText(connectVersionFile, ForceUpdateToken);
	}

	private static bool IsLauncherRunning()
	{
		Process[] running = Process.GetProcessesByName(SettingsCompanyFolder);
		try
		{
			return running.Length > 0;
		}
		finally
		{
			foreach (Process process in running)
			{
				process.Dispose();
			}
		}
	}
}
