/*
 * Defines the boolean configuration entries, each pairing a key with a getter, a setter and a
 * default from ConfigDefaults.Default. All repeats every entry of Dynamic and GameConfig, so a new
 * entry must be added both to All and to its section list.
 */
using Zaltaria.Events;

namespace RenriVex.Core;
public static class AllConfigEntries
{
    /// <summary>
    /// Expression-bodied, so each read builds a fresh array and callers never share one instance.
    /// </summary>
    public static ConfigEntry[] All => [
        BuildBool(ConfigKeys.LocalCompanionServerLaunchOnStartup, c => c.Dynamic.LocalCompanionServer.LaunchOnStartup, (c, v) => c.Dynamic.LocalCompanionServer.LaunchOnStartup = v, ConfigDefaults.Default.Dynamic.LocalCompanionServer.LaunchOnStartup),
        BuildBool(ConfigKeys.LocalCompanionServerPlayerAccountSystemEnabled, c => c.Game.LocalCompanionServer.PlayerAccountSystemEnabled, (c, v) => c.Game.LocalCompanionServer.PlayerAccountSystemEnabled = v, ConfigDefaults.Default.Game.LocalCompanionServer.PlayerAccountSystemEnabled),
        BuildBool(ConfigKeys.LocalCompanionServerPlayerAccountSystemEmailVerificationEnabled, c => c.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled, (c, v) => c.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled = v, ConfigDefaults.Default.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled),
    ];

    /// <summary>
    /// Only entries whose getter and setter reach into c.Dynamic belong here.
    /// </summary>
    public static ConfigEntry[] Dynamic => [
        BuildBool(ConfigKeys.LocalCompanionServerLaunchOnStartup, c => c.Dynamic.LocalCompanionServer.LaunchOnStartup, (c, v) => c.Dynamic.LocalCompanionServer.LaunchOnStartup = v, ConfigDefaults.Default.Dynamic.LocalCompanionServer.LaunchOnStartup),
    ];

    /// <summary>
    /// Entries backed by c.Game, copied word for word from All.
    /// </summary>
    public static ConfigEntry[] GameConfig => [
        BuildBool(ConfigKeys.LocalCompanionServerPlayerAccountSystemEnabled, c => c.Game.LocalCompanionServer.PlayerAccountSystemEnabled, (c, v) => c.Game.LocalCompanionServer.PlayerAccountSystemEnabled = v, ConfigDefaults.Default.Game.LocalCompanionServer.PlayerAccountSystemEnabled),
        BuildBool(ConfigKeys.LocalCompanionServerPlayerAccountSystemEmailVerificationEnabled, c => c.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled, (c, v) => c.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled = v, ConfigDefaults.Default.Game.LocalCompanionServer.PlayerAccountSystemEmailVerificationEnabled),
    ];
}
