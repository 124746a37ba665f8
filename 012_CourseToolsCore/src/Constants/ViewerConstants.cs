using System.Numerics;

namespace CourseTools.Core.Constants;

/// <summary>
/// Constants shared by the SVG and WebGL viewer renderers: versions,
/// paint colours, sun parameters and the tee-marker colour map.
/// </summary>
public static class ViewerConstants
{
    /// <summary>
    /// Cache-busting version for the SVG viewer.
    /// </summary>
    public const int GspSvgViewerVersion = 3;

    /// <summary>
    /// SVG render format version.
    /// </summary>
    public const int GspSvgRenderFormatVersion = 2;

    /// <summary>
    /// Cache-busting version for the WebGL viewer.
    /// </summary>
    public const int GspWebglViewerVersion = 4;

    /// <summary>
    /// WebGL render format version.
    /// </summary>
    public const int GspWebglRenderFormatVersion = 1;

    /* ============================================================ */
    /* SVG paint colors (kept in hex so the SVG string writer can   */
    /* just embed them directly).                                   */
    /* ============================================================ */

    /// <summary>Thin dark border around tee boxes.</summary>
    public const string TeeEdge = "#222222";

    /// <summary>Red pin marker fill.</summary>
    public const string PinColor = "#d81b1b";

    /// <summary>Out-of-bounds line color.</summary>
    public const string OobEdge = "#888888";

    /// <summary>Hazard fill (none).</summary>
    public const string HazardFill = "none";

    /// <summary>Hazard outline.</summary>
    public const string HazardEdge = "#1f4e85";

    /// <summary>Hole-name text fill.</summary>
    public const string HoleLabel = "#000000";

    /// <summary>
    /// Lift in metres applied to terrain/prop triangles.
    /// </summary>
    public const float TerrainLiftM = 0.25f;

    /// <summary>
    /// Sun azimuth in degrees.
    /// </summary>
    public const float SunAzimuthDeg = 315.0f;

    /// <summary>Sun altitude in degrees above horizon.</summary>
    public const float SunAltitudeDeg = 70.0f;

    /// <summary>
    /// Unit vector pointing at the sun in 3D world space (Y-up).
    /// </summary>
    public static Vector3 SunDirection3D()
    {
        var azRad = float.DegreesToRadians(SunAzimuthDeg);
        var altRad = float.DegreesToRadians(SunAltitudeDeg);
        return new Vector3(
            MathF.Sin(azRad) * MathF.Cos(altRad),
            MathF.Sin(altRad),
            MathF.Cos(azRad) * MathF.Cos(altRad));
    }

    /// <summary>Shadow offset in SVG coordinates, following the sun azimuth.</summary>
    public static (float X, float Y) SunShadowOffsetSvg(float length = 1.8f)
    {
        var azRad = float.DegreesToRadians(SunAzimuthDeg);
        var sx = -MathF.Sin(azRad) * length;
        var syRaw = -(-MathF.Cos(azRad) * length);
        return (MathF.Round(sx, 2), MathF.Round(syRaw, 2));
    }

    /// <summary>
    /// Tee marker color palette keyed by tee type name.
    /// </summary>
    public static readonly Dictionary<string, string> TeeColors = new()
    {
        ["Black"]  = "#111111",
        ["Gold"]   = "#d4a017",
        ["Blue"]   = "#1f5fbf",
        ["White"]  = "#f2f2f2",
        ["Green"]  = "#2e8b57",
        ["Yellow"] = "#f2d024",
        ["Red"]    = "#c83232",
        ["Junior"] = "#ff80c0",
        ["PAR3"]   = "#888888",
    };

    /// <summary>
    /// Drawing order for tee markers.
    /// </summary>
    public static readonly string[] TeeOrder = new[]
    {
        "Black", "Gold", "Blue", "White", "Green", "Yellow", "Red", "Junior", "PAR3"
    };

    /// <summary>
    /// Day order for pin layouts.
    /// </summary>
    public static readonly string[] DayOrder = new[]
    {
        "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"
    };
}
