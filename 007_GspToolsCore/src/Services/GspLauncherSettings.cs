using System.Collections.Generic;

namespace GspTools.Core.Services;

/// <summary>The launcher's user.config as read: its path, the two launch decisions, and every raw value.</summary>
public sealed record GspLauncherSettings(
	string ConfigPath,
	bool SkipScreenDialog,
	string ActiveFolder,
	IReadOnlyDictionary<string, string> Values);
