/*
 * Runs one course folder through a fixed sequence: load its description, locate the terrain
 * bundle, extract it to a cached stream file, rasterize surfaces and heights, vectorize the
 * surface raster, then build a hillshade preview and optional SVG and WebGL outputs. Later stages
 * read the same stream path, raster bounds and effective resolution that earlier stages produced,
 * so the order inside RunAsync matters. Large Mats are disposed as soon as their last reader is
 * done, and PipelineProfiler logs memory after each stage when enabled. RunAsync returns null when
 * the course description or its bundle cannot be found.
 */
using System.Diagnostics;
using System.Runtime;
using CourseTools.Core;
using CourseTools.Core.Constants;
using CourseTools.Core.Models;
using CourseTools.Pipeline.Config;
using CourseTools.Pipeline.Geometry;
using CourseTools.Pipeline.Hillshade;
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Output;
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline;

/// <summary>
/// Orchestrates the full course pipeline: extract → rasterize → vectorize → generate output.
/// </summary>
public sealed class CoursePipeline
{
    /// <summary>
    /// RunAsync takes its paths, flags, limits and callbacks from these options.
    /// </summary>
    private readonly PipelineOptions _options;

    /// <summary>
    /// Version of the render pipeline.
    /// </summary>
    public const int RendererVersion = 1;

    public CoursePipeline(PipelineOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Prints nothing unless PipelineProfiler.Enabled was switched on at the start of RunAsync.
    /// </summary>
    private void LogMem(string label, Stopwatch? sw = null) =>
        PipelineProfiler.Log(label, sw);

    /// <summary>
    /// Run the full pipeline for a single course folder.
    /// </summary>
    public async Task<PipelineResult?> RunAsync(string courseFolder,
        CourseTools.Pipeline.Config.CourseOverrides? overrides = null,
        CancellationToken ct = default)
    {
        // Falls back to a do-nothing logger, so the log calls below need no null checks.
        var log = _options.OnProgress ?? ((_, _) => { });
        var coursePath = Path.Combine(_options.CoursesRoot, courseFolder);
        // The stream and sidecar files are written into this directory, so it has to exist first.
        Directory.CreateDirectory(_options.CacheDir);
        var stageSw = new Stopwatch();

        // Enabled is static, so this setting applies to every pipeline in the process, and the
        // most recently started run decides it.
        PipelineProfiler.Enabled = _options.LogMemory;
        LogMem("pipeline start");

        // 1. Load the course description (logical view: holes/tees/greens/fairways)
        log("Course", "Loading course description...");
        var c = await _options.DescriptionSource.DescribeAsync(courseFolder, ct);
        // A missing description ends the run with null rather than an exception.
        if (c is null) return null;
        log("Course", $"{c.CourseName} ({c.Holes.Count} holes)");
        // Cancellation is only checked between stages. DescribeAsync is the only call that
        // receives the token.
        ct.ThrowIfCancellationRequested();

        // 2. Find the bundle that holds the terrain
        var bundlePath = CourseTools.Core.BundleFiles.Find(coursePath);
        if (bundlePath is null) return null;
        log("Bundle", Path.GetFileName(bundlePath));

        // 3. Extract bundle → stream (reuse cache sidecars when bundle version unchanged)
        var versions = new CourseSourceVersions(
            GkVersion: c.DefinitionVersion,
            LocalVersion: _options.DbVersions?.LocalVersion,
            GkdVersion: _options.DbVersions?.GkdVersion);

        var streamPath = Path.Combine(_options.CacheDir, $"{courseFolder}.colliders.stream");
        var sidecarPath = Path.Combine(_options.CacheDir, $"{courseFolder}.bundle-info.json");
        // The cache counts as valid only when the stream file exists and the sidecar matches all
        // three source versions.
        var cacheValid = File.Exists(streamPath) && CacheSidecar.Matches(sidecarPath, versions);

        // With SkipExtract off, extraction always runs. With it on, extraction runs only when the
        // cache is invalid; otherwise the cached stream is reused.
        if (!_options.SkipExtract || !cacheValid)
        {
            if (_options.SkipExtract && !cacheValid)
                log("Extract", "Cache invalid (bundle version changed) — re-extracting...");
            else
                log("Extract", "Extracting bundle → stream...");

            stageSw.Restart();
            var extractor = new CourseTools.Extract.CourseExtractService(_options.ExtractOptions.EncryptedBundleKeyDir, _options.CacheDir);
            extractor.Extract(bundlePath, streamPath, _options.ExtractOptions);
            log("Extract", $"{new FileInfo(streamPath).Length / 1e6:F1} MB");

            // The sidecar is written only after Extract returns, so the new version stamp sits
            // next to a fully written stream.
            CacheSidecar.Write(sidecarPath, versions);
            LogMem("extract done", stageSw);
        }
        else
        {
            log("Extract", $"Using cached stream ({new FileInfo(streamPath).Length / 1e6:F1} MB)");
        }

        // 4. Compute world bounds for rasterization (course extent + tee/green pad)
        stageSw.Restart();
        // View clip (3% shore band) for all vector output.
        var viewBounds = CourseBounds.FromCourseDetail(c, 0.03f);
        // Wider raster clip (5% shore band).
        var rasterBounds = CourseBounds.ForRasterization(c, streamPath, 0.05f);
        log("Bounds", $"View: {viewBounds.Width:F0}x{viewBounds.Height:F0}m, Raster: {rasterBounds.Width:F0}x{rasterBounds.Height:F0}m");

        // For example, 4000×3000 m at 0.5 m/px is 48,000,000 cells. With a 20,000,000 budget the
        // step becomes sqrt(12,000,000 / 20,000,000) ≈ 0.775 m/px.
        var effectiveResolution = EffectiveResolution(
            rasterBounds, _options.Resolution, _options.MaxRasterPixels);
        if (effectiveResolution != _options.Resolution)
            log("Bounds", $"Raster at {effectiveResolution:F2} m/px instead of {_options.Resolution:F2}: {rasterBounds.Width:F0}x{rasterBounds.Height:F0}m exceeds the {_options.MaxRasterPixels / 1e6:F0} Mpx budget");
        // The raster bounds drive rasterization, the raster cache and the vectorizer. The narrower
        // view bounds are used only for the SVG and WebGL outputs.
        var bounds = rasterBounds;
        LogMem("bounds done", stageSw);

        log("Rasterize", "Rasterizing surfaces + heightmap...");
        stageSw.Restart();
        // One pass over the stream yields the surface raster, ground raster, had-data mask and
        // heightmap, plus the observed height range.
        var combined = SurfaceRasterizer.RasterizeAll(streamPath, bounds, effectiveResolution,
            quantM: 0.25f,
            seamFillPasses: _options.SeamFillPasses);
        var rasterResult = combined.Surface;
        var heightmap = combined.Heightmap;
        // These using declarations release the Mats if a later stage throws before the explicit
        // Dispose calls further down.
        using var rasterMat = rasterResult.Raster;
        using var groundMat = rasterResult.GroundRaster;
        log("Rasterize", $"{rasterResult.Raster.Cols}x{rasterResult.Raster.Rows}, y=[{combined.Ymin:F1},{combined.Ymax:F1}]");
        LogMem("rasterize+heightmap done", stageSw);

        // Ocean override: paint low-lying cells as Water when an ocean height
        // is configured for the course.
        var oceanHeight = overrides?.OceanHeight ?? CourseConfig.GetOceanHeight(courseFolder);
        if (oceanHeight != null)
        {
            stageSw.Restart();
            // Runs before the raster cache and vectorizer read these same Mats, and returns the
            // number of cells it painted.
            var painted = OceanOverride.Apply(rasterResult.Raster, rasterResult.GroundRaster,
                rasterResult.HadData, heightmap, oceanHeight.Value);
            log("Water", painted > 0
                ? $"painted {painted} cells as Water (ocean_height={oceanHeight.Value:F1} m)"
                : "ocean override set but no cells matched");
            LogMem("ocean override done", stageSw);
        }

        // Cache heightmap + surfaceType + ground alongside surfaces (same version stamp)
        // so stale heightmap from a previous mode can't persist after re-rasterization
        stageSw.Restart();
        // The cache copies what it needs from the Mats. From here on, heights for hillshade and
        // WebGL come only from rasterCache.
        var rasterCache = RasterCache.BuildFromMats(
            rasterResult.Raster, bounds, effectiveResolution, heightmap, rasterResult.GroundRaster);
        LogMem("cache built", stageSw);

        heightmap.Dispose();
        rasterResult.HadData.Dispose();
        // Dispose now to avoid holding these Mats for the whole output-build phase.
        LogMem("heightmap + hadData disposed");
        ct.ThrowIfCancellationRequested();

        // 5. Extract stream geometry once (trees/water/buildings + canopy) and
        //    share it with the output builders.
        stageSw.Restart();
        // The trees, water, buildings and canopy are read once here and then shared by the
        // vectorizer, the SVG and WebGL builders, and the detail-tile requests.
        var geometry = ColliderStreamReader.ExtractAll(streamPath);
        log("Stream", $"{geometry.Trees.Count} trees, {geometry.Water.Count} water, {geometry.Buildings.Count} buildings");
        LogMem("stream geometry read", stageSw);

        // 6. Vectorize surface polygons (simplification tolerance scales with
        //    resolution for HD courses)
        log("Vectorize", "Vectorizing surfaces...");
        stageSw.Restart();
        // The tolerance and minimum area come from the effective resolution, not the requested
        // one, so a coarsened raster also changes polygon filtering.
        var simplify = RenderScale.SimplifyPx(effectiveResolution, _options.SimplifyPx);
        var minArea = RenderScale.MinPolygonAreaM2(effectiveResolution);
        if (RenderScale.IsHd(effectiveResolution))
            log("Vectorize", $"HD: polygons under {minArea:F0} m² dropped, tolerance {simplify:F2} px");
        var vectorized = Vectorizer.VectorizeRaster(
            rasterResult.Raster, bounds, effectiveResolution, simplify, streamPath,
            rasterResult.GroundRaster, geometry.Canopy, minArea);
        var totalPolygons = vectorized.Surfaces.Sum(s => s.Polygons.Count);
        log("Vectorize", $"{vectorized.Surfaces.Count} surfaces, {totalPolygons} polygons");
        LogMem("vectorize done", stageSw);

        // Vectorization is the last reader of these two Mats.
        rasterResult.Raster.Dispose();
        rasterResult.GroundRaster.Dispose();
        // Forces a blocking, compacting gen-2 collection here, so memory from rasterization and
        // vectorization is reclaimed before the output stages run.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        LogMem("raster mats disposed + gc");
        ct.ThrowIfCancellationRequested();

        // 7. Build hillshade image (2048px preview)
        byte[]? hillshadePng = null;
        (float xmin, float xmax, float zmin, float zmax)? hillshadeBounds = null;
        stageSw.Restart();
        // Reads heights from rasterCache, because the heightmap Mat has already been disposed.
        var hillshadeResult = HillshadeImageBuilder.Build(rasterCache, 2048, 3);
        // When no hillshade is produced, both the PNG and its bounds stay null and are passed on
        // to the SVG builder as null.
        if (hillshadeResult.HasValue)
        {
            hillshadePng = hillshadeResult.Value.Item1;
            var bnd = hillshadeResult.Value.Item2;
            hillshadeBounds = (bnd.Xmin, bnd.Xmax, bnd.Zmin, bnd.Zmax);
            log("Hillshade", $"{hillshadePng.Length / 1024.0:F1} KB");
        }
        LogMem("hillshade done", stageSw);

        // 8. Build SVG
        SvgCourseData? svgData = null;
        if (_options.BuildSvg)
        {
            log("SVG", "Building SVG output...");
            stageSw.Restart();
            // The SVG is clipped to viewBounds and embeds the hillshade PNG together with its own
            // world bounds.
            svgData = SvgCourseBuilder.BuildCourseSvg(c, viewBounds, vectorized, streamPath, hillshadePng, hillshadeBounds, courseFolder, _options.WatermarkText, geometry);
            log("SVG", $"{svgData.SvgContent.Length / 1024:N0} KB");
            LogMem("svg output done", stageSw);
        }
        ct.ThrowIfCancellationRequested();

        // 9. Index the stream into tiles for HD detail tiles
        Func<float, TerrainGrid, DetailTileBuilder.Request>? detailTiles = null;
        // A tile index is built only when WebGL output is requested at HD resolution; otherwise
        // detailTiles stays null.
        if (_options.BuildWebGL && RenderScale.IsHd(effectiveResolution))
        {
            stageSw.Restart();
            var tileIndex = StreamTileIndex.Build(streamPath, 512f);
            log("Tiles", $"stream indexed: {tileIndex.Records.Count} records over {tileIndex.Tiles.Count} tiles of {512f:F0} m");
            LogMem("stream tile index built", stageSw);
            // The closure captures the tile index, the shared geometry and the ocean height. The
            // WebGL builder supplies the z factor and coarse terrain grid for each request.
            detailTiles = (zFactor, coarse) => new DetailTileBuilder.Request(
                tileIndex, geometry, zFactor, oceanHeight, _options.SimplifyPx,
                _options.SeamFillPasses, _options.ChaikinIterations, coarse);
        }

        // 10. Build WebGL data
        WebGLCourseData? webGLData = null;
        if (_options.BuildWebGL)
        {
            log("WebGL", "Building WebGL output...");
            stageSw.Restart();
            // The source versions are passed in as well as returned in the result.
            webGLData = WebGLCourseBuilder.BuildWebGLData(c, viewBounds, vectorized, streamPath, null, rasterCache, 1f, _options.SeamFillPasses, _options.ChaikinIterations, oceanHeight, courseFolder, _options.WatermarkText, versions, geometry, detailTiles);
            if (webGLData.Config.DetailTiles is { Count: > 0 } tiles)
                log("Tiles", $"{tiles.Count} detail tiles written");
            log("WebGL", $"{webGLData.Files.Count} files");
            LogMem("webgl output done", stageSw);
        }

        // SvgData and WebGLData remain null when their build flags are off.
        return new PipelineResult
        {
            CourseFolder = courseFolder,
            CourseDescription = c,
            StreamPath = streamPath,
            SvgData = svgData,
            WebGLData = webGLData,
            SourceVersions = versions,
        };
    }

    /// <summary>Coarsens the raster step so the cell count stays within
    /// <paramref name="maxPixels"/> (0 = unlimited).</summary>
    public static float EffectiveResolution(WorldBounds bounds, float requested, long maxPixels)
    {
        // A zero or negative budget or resolution returns the requested value unchanged.
        if (maxPixels <= 0 || requested <= 0) return requested;
        // Computed in double, because width×height divided by a small step squared can exceed
        // float precision.
        var cells = (double)bounds.Width * bounds.Height / ((double)requested * requested);
        // The coarsened step is chosen so that width×height divided by its square equals maxPixels
        // exactly.
        return cells <= maxPixels ? requested : (float)Math.Sqrt((double)bounds.Width * bounds.Height / maxPixels);
    }
}

/// <summary>Everything a previously built course output was derived from — the
/// bundle version plus the offline db's effective versions.</summary>
public sealed record CourseSourceVersions(float GkVersion, string? LocalVersion, string? GkdVersion);

/// <summary>
/// Prints the managed heap size, working set and private bytes under a label, with an optional
/// stage time.
/// </summary>
internal static class PipelineProfiler
{
    public static bool Enabled { get; set; }
    /// <summary>
    /// Each thread gets its own stopwatch, which Start reuses, so calling Start again on the same
    /// thread restarts the instance it returned earlier.
    /// </summary>
    [ThreadStatic] private static Stopwatch? _sw;

    public static void Log(string label, Stopwatch? sw = null)
    {
        if (!Enabled) return;
        // The Process handle is disposed once its memory counters have been read.
        using var current = Process.GetCurrentProcess();
        // Passing false means logging never triggers a collection, so the figure may still include
        // uncollected garbage.
        var managed = GC.GetTotalMemory(forceFullCollection: false);
        var working = current.WorkingSet64;
        var privateBytes = current.PrivateMemorySize64;
        // When there is no stopwatch, blank padding keeps the memory columns aligned with timed
        // lines.
        var time = sw is null ? "        " : $"  {sw.Elapsed.TotalSeconds,6:F1}s";
        Console.WriteLine(
            $"  [mem] {label,-30}{time}" +
            $"  managed={managed / 1e6,7:F0} MB" +
            $"  working={working / 1e6,7:F0} MB" +
            $"  private={privateBytes / 1e6,7:F0} MB");
    }

    public static Stopwatch Start()
    {
        // The stopwatch is created lazily, the first time Start is called on each thread.
        _sw ??= new Stopwatch();
        _sw.Restart();
        return _sw;
    }
}
