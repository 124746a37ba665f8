/*
 * Game setup options: the simulator, which defaults to TrackMan, the configured game types, and
 * the league night names, both lists starting empty.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

public class GameSetupSettings
{
    public SimulatorType Simulator { get; set; } = SimulatorType.TrackMan;
    public List<GameTypeConfig> GameTypes { get; set; } = new();
    public List<string> LeagueNights { get; set; } = new();
}

/// <summary>
/// A game type entry; by default it shows the course field and hides league night.
/// </summary>
public class GameTypeConfig
{
    public string Name { get; set; } = string.Empty;
    public bool ShowCourse { get; set; } = true;
    public bool ShowLeagueNight { get; set; } = false;
}
