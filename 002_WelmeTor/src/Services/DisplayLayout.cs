/*
 * Describes one display output: its bounds, monitors, adapter, scale and primary flag, with
 * HashKey joining all of these into one comparable string.
 */
namespace WelmeTor.Services;

public record DisplayLayout(
    string DeviceName,
    int X,
    int Y,
    int Width,
    int Height,
    IReadOnlyList<string> StableIds,
    string FriendlyName,
    IReadOnlyList<Display.PhysicalMonitor> Monitors,
    Display.DisplayAdapter? Adapter = null,
    int? Scale = null,
    bool? Primary = null)
{
    public string HashKey => $"{DeviceName},{X},{Y},{Width},{Height},{string.Join("+", StableIds)},{Adapter?.HashKey},{Scale},{Primary}";

    /// <summary>
    /// Scale is the DPI as a percentage of 96: 144 gives 150 and 120 gives 125, while null or zero
    /// gives null.
    /// </summary>
    public static int? ScalePercent(uint? dpi) =>
        dpi is > 0 ? (int)Math.Round(dpi.Value * 100u / 96d, MidpointRounding.AwayFromZero) : null;
}
