/*
 * Builds finer terrain for the stream tiles holding any enabled hole's enabled tees or pins. Build
 * buckets those points by tile, reads each tile's collider records from the stream and hands them
 * to BuildTile, which rasterizes them at the HD step, fills uncovered cells from the coarse grid,
 * renders textures and packs the tile's buildings. Each tile's four byte parts are appended to one
 * memory blob, and a DetailTile records their offset, total and part lengths, the grid size,
 * extent, height range and hole numbers. With no request, or no tile built, Files stays empty.
 */
using CourseTools.Core.Models;
using CourseTools.Pipeline.Config;
using CourseTools.Pipeline.Generated;
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;
using CourseTools.Pipeline.Rendering;

namespace CourseTools.Pipeline.Output;

/// <summary>
/// Finer terrain for the stream tiles that the holes play over, for courses whose main raster is
/// coarser than <see cref="RenderScale.HdResolutionMPerPx"/>. Each tile is re-rasterized from its
/// own records at that step and packed into <c>detail-tiles.bin</c> as four parts: the raw float
/// heights, the surface and shadow WebP textures and the tile's buildings (<c>BPSG</c>).
/// </summary>
public sealed class DetailTileBuilder
{
    public const string FileName = "detail-tiles.bin";

    /// <summary>What a detail build reads.</summary>
    public sealed record Request(
        StreamTileIndex Index,
        StreamGeometry Geometry,
        float ZFactor,
        float? OceanHeight,
        float SimplifyPx,
        int SeamFillPasses,
        int ChaikinIterations,
        TerrainGrid Coarse);

    /// <summary>
    /// Tiles are in blob order, the same order their parts were written.
    /// </summary>
    public List<DetailTile> Tiles { get; } = [];

    public IEnumerable<ViewerFile> Files { get; private set; } = [];

    public static DetailTileBuilder Build(CourseDescription course, Request? request, Action<string> log)
    {
        var result = new DetailTileBuilder();
        if (request is null) return result;

        var size = request.Index.TileSizeM;
        // Sorted keys and sets make tile order and hole lists stable from run to run: row by row
        // (Tz, then Tx), holes ascending.
        var holesByTile = new SortedDictionary<(int Tz, int Tx), SortedSet<int>>();
        foreach (var hole in course.Holes.Where(h => h.Enabled))
        {
            // Disabled tees and null positions are dropped; every pin of an enabled hole counts.
            var points = hole.Tees.Where(t => t.Enabled).Select(t => t.Position)
                .Concat(hole.Pins.Select(p => p.Position)).Where(p => p is not null);
            foreach (var p in points)
            {
                // Floor rather than truncation puts negative coordinates in the right tile: with
                // 100 m tiles, X = -5 falls in tile -1, not 0.
                var key = ((int)MathF.Floor((float)p.Z / size), (int)MathF.Floor((float)p.X / size));
                if (!holesByTile.TryGetValue(key, out var set)) holesByTile[key] = set = [];
                set.Add(hole.HoleNumber);
            }
        }

        var blob = new MemoryStream();
        // One read stream serves every tile; ReadRecordAt reads each record at its stored offset.
        using var stream = File.OpenRead(request.Index.StreamPath);
        foreach (var ((tz, tx), holes) in holesByTile)
        {
            // The index is keyed (tx, tz), the reverse of holesByTile's key; tiles it lacks or
            // with no ground triangles are skipped.
            if (!request.Index.Tiles.TryGetValue((tx, tz), out var tile) || tile.GroundTriangles == 0) continue;

            // Tile tx = 2 with 100 m tiles covers X 200 to 300.
            var bounds = new WorldBounds(tx * size, (tx + 1) * size, tz * size, (tz + 1) * size);
            var records = tile.RecordIndices
                .Select(i => ColliderStreamReader.ReadRecordAt(stream, request.Index.Records[i].Offset))
                .ToList();
            var parts = BuildTile(records, bounds, request);
            if (parts is null) continue;

            var (grid, textures, buildings) = parts.Value;
            // Height range over finite samples only; an all-NaN grid gives 0 for both, and
            // DefaultIfEmpty keeps Max and Min from throwing on an empty list.
            var finite = grid.Height.Where(float.IsFinite).DefaultIfEmpty(0f).ToList();
            var offset = (int)blob.Length;
            // Parts go in this fixed order, and the part lengths list follows it, so a reader can
            // split the tile's bytes.
            byte[][] payload = [textures.HeightRaw, textures.SurfaceImage, textures.ShadowImage, buildings];
            foreach (var part in payload) blob.Write(part);

            result.Tiles.Add(new DetailTile(
                grid.GridCols, grid.Extent.Select(v => (double)v).ToList(),
                Math.Round((double)finite.Max(), 4), Math.Round((double)finite.Min(), 4),
                holes.ToList(), (int)blob.Length - offset, offset,
                payload.Select(p => p.Length).ToList(), grid.GridRows, tx, tz));
            log($"detail tile {tx},{tz}: {grid.GridCols}x{grid.GridRows}, {records.Count} records");
        }

        if (result.Tiles.Count > 0)
            result.Files = [new ViewerFile { Name = FileName, Data = blob.ToArray() }];
        return result;
    }

    private static (TerrainGrid Grid, TerrainTextureBuilder.TerrainTextures Textures, byte[] Buildings)? BuildTile(
        List<ColliderRecord> records, WorldBounds bounds, Request request)
    {
        const float resolution = RenderScale.HdResolutionMPerPx;
        var combined = SurfaceRasterizer.RasterizeAll(records, bounds, resolution, 0.25f, request.SeamFillPasses);
        var surface = combined.Surface;
        try
        {
            // The ocean override runs only when an ocean height is given.
            if (request.OceanHeight is { } ocean)
                OceanOverride.Apply(surface.Raster, surface.GroundRaster, surface.HadData, combined.Heightmap, ocean);

            var cache = RasterCache.BuildFromMats(surface.Raster, bounds, resolution, combined.Heightmap, surface.GroundRaster);
            // Cells that no record covers take the course-wide terrain's height.
            var cellPx = (int)(RenderScale.HdTerrainCellM / resolution / 2);
            var grid = TerrainGrid.FromCacheLattice(cache, cellPx, request.Coarse.SampleHeight);
            // No grid means the tile is dropped, though the finally block still frees the rasters.
            if (grid is null) return null;

            var textures = TerrainTextureBuilder.Build(grid, null,
                RenderScale.ClassicShadowMaxDim, RenderScale.ClassicShadowMaxDim / 2, request.ZFactor, null,
                request.SeamFillPasses, request.ChaikinIterations, cache.Ground, cache.Rows, cache.Cols);

            // A building belongs to the tile holding its vertex centroid, so each one lands in at
            // most one tile.
            var inTile = request.Geometry.Buildings.Where(b => CentroidIn(b, bounds)).ToList();
            var (buildings, _) = WebGLCourseBuilder.PackBuildingGeometry(inTile, bounds, request.ZFactor);
            return (grid, textures, buildings);
        }
        finally
        {
            // These native rasters are freed whether the tile is built, dropped or throws.
            surface.Raster.Dispose();
            surface.HadData.Dispose();
            surface.GroundRaster.Dispose();
            combined.Heightmap.Dispose();
        }
    }

    /// <summary>
    /// Averages the x and z of the mesh's vertices, read as three floats each; vertices at x 0 and
    /// 10 give 5.
    /// </summary>
    private static bool CentroidIn(BuildingMesh mesh, WorldBounds bounds)
    {
        float x = 0, z = 0;
        for (var i = 0; i < mesh.VertexCount; i++)
        {
            x += mesh.Vertices[i * 3];
            z += mesh.Vertices[i * 3 + 2];
        }
        x /= mesh.VertexCount;
        z /= mesh.VertexCount;
        // Bounds are half-open, so a centroid on a shared edge counts for one tile only; zero
        // vertices give NaN, which fails every test.
        return x >= bounds.Xmin && x < bounds.Xmax && z >= bounds.Zmin && z < bounds.Zmax;
    }
}
