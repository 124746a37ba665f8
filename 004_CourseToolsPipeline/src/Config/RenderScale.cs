namespace CourseTools.Pipeline.Config;

/// <summary>
/// Resolution-gated scales shared by the terrain grid, shadow/AO baking, and polygon simplify/cull:
/// the classic fixed scale up to the 0.5 m/px threshold (0.5 m courses always use the classic
/// scale — gate is a hard <c>&gt;</c> compare), and an expanded scale above it.
/// </summary>
public static class RenderScale
{
    /// <summary>Resolutions strictly above this opt into the expanded HD scales.</summary>
    public const float HdResolutionMPerPx = 0.5f;

    /// <summary>HD terrain grid posting in meters; terrain grid dims are gridded at this.</summary>
    public const float HdTerrainCellM = 4.0f;

    /// <summary>Classic terrain-grid max dimension.</summary>
    public const int ClassicTerrainGridMaxDim = 512;

    /// <summary>HD terrain-grid max dimension cap.</summary>
    public const int HdTerrainGridMaxDim = 1024;

    /// <summary>Classic shadow/AO bake resolution cap.</summary>
    public const int ClassicShadowMaxDim = 2048;

    /// <summary>HD shadow/AO bake resolution cap.</summary>
    public const int HdShadowMaxDim = 4096;

    /// <summary>HD floor for the simplify tolerance in pixels.</summary>
    public const float HdSimplifyPx = 1.5f;

    /// <summary>Minimum area (m²) for usage polygons at the HD scales; smaller ones are culled.</summary>
    public const float HdMinPolygonAreaM2 = 25f;

    /// <summary>True for the expanded (HD) resolution scales.</summary>
    public static bool IsHd(float resolutionMPerPx) => resolutionMPerPx > HdResolutionMPerPx;

    /// <summary>Terrain grid max dimension for a source of the given long side (meters), gridded at 4 m posting when HD and clamped between the classic and HD caps.</summary>
    public static int TerrainGridMaxDim(float resolutionMPerPx, float longSideM)
        => IsHd(resolutionMPerPx)
            ? Math.Clamp((int)MathF.Ceiling(longSideM / HdTerrainCellM), ClassicTerrainGridMaxDim, HdTerrainGridMaxDim)
            : ClassicTerrainGridMaxDim;

    /// <summary>Shadow/AO bake max dimension (classic 2048 up to the threshold, 4096 above).</summary>
    public static int ShadowMaxDim(float resolutionMPerPx) => IsHd(resolutionMPerPx) ? HdShadowMaxDim : ClassicShadowMaxDim;

    /// <summary>Polygon simplify tolerance in pixels: the requested value up to the threshold, floored at the HD value above.</summary>
    public static float SimplifyPx(float resolutionMPerPx, float requestedPx)
        => IsHd(resolutionMPerPx) ? MathF.Max(requestedPx, HdSimplifyPx) : requestedPx;

    /// <summary>Minimum usage-polygon area in m²: none up to the threshold, the HD floor above.</summary>
    public static float MinPolygonAreaM2(float resolutionMPerPx)
        => IsHd(resolutionMPerPx) ? HdMinPolygonAreaM2 : 0f;
}
