using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelraVik.Core;

namespace WelmeTor.Services.Jallelia;

/// <summary>
/// The app's own measurement of the Jallelia window, saved as "jallelia-window-measured.json" in the
/// settings folder.
///
/// The measurement holds the size the window starts at and the scale applied at that start, stamped with
/// the system scale it was taken under.
/// </summary>
public sealed class JalleliaStartMeasurementStore
{
    private const string LogSource = "JalleliaWindows";

    private readonly string _path;
    private readonly object _gate = new();
    private Saved? _saved;
    private bool _loaded;

    public JalleliaStartMeasurementStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppConfigurationService.SettingsDir, "jallelia-window-measured.json");
    }

    /// <summary>The measurement saved under the same this-screen factor, or null if there is none.</summary>
    public JalleliaWindowMeasurement? For(double systemScale)
    {
        lock (_gate)
        {
            Load();
            if (_saved is null || !Usable(_saved.SystemScale, systemScale)) return null;
            return new JalleliaWindowMeasurement(_saved.Scale, new System.Drawing.Size(_saved.StartWidth, _saved.StartHeight));
        }
    }

    /// <summary>A factor measured back to a resolution it no longer represents is not used.</summary>
    public static bool Usable(double measuredUnder, double now) =>
        Math.Abs(measuredUnder - now) < 0.01;

    /// <summary>Store a measurement taken from a live window, stamped with the current factor.</summary>
    public void Save(JalleliaWindowMeasurement measurement, double systemScale)
    {
        lock (_gate)
        {
            Load();
            var next = new Saved(measurement.Scale, measurement.StartSize.Width, measurement.StartSize.Height,
                systemScale, DateTime.UtcNow);
            var changed = _saved is null || _saved.Scale != next.Scale
                          || _saved.StartWidth != next.StartWidth || _saved.StartHeight != next.StartHeight
                          || !Usable(_saved.SystemScale, next.SystemScale);
            _saved = next;
            if (!changed) return;

            try
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(next));
                App.Log(LogSource,
                    $"launcher start measured: its window is {next.StartWidth} x {next.StartHeight} stored units, used for the next saved position; " +
                    $"this start applied scale {next.Scale:0.##} (system {systemScale:0.##}), which varies by start and is not used");
            }
            catch (Exception ex) { App.LogError(LogSource, "the start measurement could not be saved: " + ex.Message); }
        }
    }

    private void Load()
    {
        if (_loaded) return;
        _loaded = true;

        try
        {
            if (File.Exists(_path)) _saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
        }
        catch (Exception ex) { App.LogError(LogSource, "the start measurement could not be read: " + ex.Message); }
    }

    private sealed record Saved(double Scale, int StartWidth, int StartHeight, double SystemScale, DateTime MeasuredAtUtc);
}
