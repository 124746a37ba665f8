using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using GspTools.Core.Models;

namespace GspTools.Core.Services;

/// <summary>
/// Reads and rewrites GSPconnect.exe's user.config. It covers which simulator GSPconnect targets
/// (<c>licenseType</c>) and the Foresight acknowledgement.
/// </summary>
/// <remarks>
/// The directory is <c>%LOCALAPPDATA%\VGPconnect\GSPconnect.exe_…</c> with a hash in its name, so
/// <see cref="ResolveUserConfigPath"/> globs it. A missing directory is reported and never created.
/// Writes are refused while GSPconnect is running unless <c>force</c> is passed.
/// </remarks>
public class GspConnectSettingsService(
	IGsProProcessDetector? detector = null,
	IBackupService? backup = null,
	string? localAppDataOverride = null) : IGspConnectSettingsService
{
	/// <summary>The folder under <c>%LOCALAPPDATA%</c> that holds the settings directory.</summary>
	public const string SettingsCompanyFolder = "VGPconnect";

	/// <summary>The directory glob: the embedded hash differs per install, so it is not a constant.</summary>
	public const string SettingsDirectoryPattern = "GSPconnect.exe_*";

	/// <summary>The <c>&lt;section&gt;</c> the values live under.</summary>
	public const string SettingsSectionName = "VGPconnect.Properties.Settings";

	/// <summary>The setting naming the targeted simulator.</summary>
	public const string LicenseTypeSetting = "licenseType";

	/// <summary>The Foresight acknowledgement flag.</summary>
	public const string ForesightAckSetting = "OpenAPIHasAckForesight";

	/// <summary>The time the Foresight acknowledgement was given.</summary>
	public const string ForesightAckDateSetting = "OpenAPIHasAckDate";

	private readonly IGsProProcessDetector _detector = detector ?? new GsProProcessDetector();
	private readonly IBackupService _backup = backup ?? new BackupService(3);
	private readonly string? _localAppDataOverride = localAppDataOverride;

	/// <inheritdoc/>
	public string? ResolveUserConfigPath() =>
		DotNetUserConfig.ResolvePath(
			Path.Combine(_localAppDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsCompanyFolder),
			SettingsDirectoryPattern);

	/// <inheritdoc/>
	public GspConnectSettings Read(string? path = null)
	{
		string configPath = path ?? ResolveUserConfigPath() ?? throw NotFound();

		if (!File.Exists(configPath))
		{
			return new(configPath, false, "", null, new Dictionary<string, string>());
		}

		Dictionary<string, string> values = DotNetUserConfig.ReadValues(configPath, SettingsSectionName);
		string licenseType = values.TryGetValue(LicenseTypeSetting, out string? value) ? value : "";
		return new(configPath, true, licenseType, GspConnectConnectors.Find(licenseType), values);
	}

	/// <inheritdoc/>
	public string PinConnector(GspConnectConnector connector, string? path = null, bool backup = true, bool force = false)
	{
		ArgumentNullException.ThrowIfNull(connector, nameof(connector));
		return SetValue(LicenseTypeSetting, connector.LicenseType, path, backup, force);
	}

	/// <inheritdoc/>
	public string ClearConnector(string? path = null, bool backup = true, bool force = false) =>
		SetValue(LicenseTypeSetting, "", path, backup, force);

	/// <inheritdoc/>
	public void AcknowledgeForesightPrompt(DateTime? asOf = null, string? path = null, bool backup = true, bool force = false)
	{
		string configPath = path ?? ResolveUserConfigPath() ?? throw NotFound();
		DateTime when = asOf ?? DateTime.Now;

		Write(configPath, backup, force, new Dictionary<string, string>(StringComparer.Ordinal)
		{
			[ForesightAckSetting] = "True",
			[ForesightAckDateSetting] = when.ToString("s", CultureInfo.InvariantCulture),
		});
	}

	/// <inheritdoc/>
	public string SetValue(string name, string value, string? path = null, bool backup = true, bool force = false)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(name));
		string configPath = path ?? ResolveUserConfigPath() ?? throw NotFound();
		string previous = File.Exists(configPath) ? Read(configPath).Values.GetValueOrDefault(name, "") : "";
		Write(configPath, backup, force, new Dictionary<string, string>(StringComparer.Ordinal) { [name] = value });
		return previous;
	}

	private void Write(string configPath, bool backup, bool force, IReadOnlyDictionary<string, string> updates)
	{
		if (!force)
		{
			Process[] running = _detector.GetConnectProcesses();
			try
			{
				if (running.Length > 0)
				{
					throw new GsProRunningException(
						"GSPconnect is running. It holds these settings in memory and rewrites the whole file on its next save, " +
						"so this write would be discarded. Close GSPconnect first (GspTools.Host.IGspConnectConfigurator does), " +
						"or pass force: true.");
				}
			}
			finally
			{
				foreach (Process process in running)
				{
					process.Dispose();
				}
			}
		}

		DotNetUserConfig.WriteValues(configPath, SettingsSectionName, updates, backup ? _backup : null);
	}

	private static InvalidOperationException NotFound() => new(
		"No GSPconnect settings directory under %LOCALAPPDATA%\\VGPconnect. The directory name embeds a ClickOnce " +
		"evidence hash that cannot be derived, so there is nothing to write to yet — start GSPconnect once and choose " +
		"any connector, then retry.");
}
