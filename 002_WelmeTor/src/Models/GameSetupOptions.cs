/*
 * Holds the configuration value naming which simulator the game setup targets.
 */
namespace WelmeTor.Models;

public class GameSetupOptions
{
    public SimulatorType Simulator { get; set; }
}
