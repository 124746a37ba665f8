/*
 * Builds every file the WebGL viewer loads for one course and returns them in memory with the
 * config and hole UI data. BuildWebGLData gathers trees, water and buildings from a StreamGeometry
 * when one is given, or otherwise from the stream file. It derives a terrain grid, a vertical
 * exaggeration (zFactor) and a height sampler from the raster cache, and each later packer reuses
 * them so every mesh shares one compressed Y space. The packers flatten geometry into byte blobs:
 * float/int32 pairs for water and ground layers, a quantized int16 format for buildings, and xyz
 * floats for lines. Non-empty blobs are gzipped and listed after config.json and holes.json.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CourseTools.Pipeline.Config;
using CourseTools.Core.Constants;
using CourseTools.Core.Models;
using CourseTools.Pipeline.Generated;
using CourseTools.Pipeline.Geometry;
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;
using CourseTools.Pipeline.Rendering;
using static CourseTools.Core.Constants.ViewerConstants;

namespace CourseTools.Pipeline.Output;

/// <summary>
/// Assembles the WebGL viewer's config + binary payloads as an in-memory CourseData.
/// </summary>
public static class WebGLCourseBuilder
{
    /// <summary>
    /// Per-instance tree height handed to TreeInstanceBuilder when baking tree positions.
    /// </summary>
    public const float TreeHeightM = 20f;

    /// <summary>
    /// Build the in-memory course payload (config + binary blobs + hole UI data) ready to
    /// serve from a StaticFiles-backed WebGL live preview.
    /// </summary>
    public static WebGLCourseData BuildWebGLData(
        CourseDescription course, CourseBounds bounds,
        VectorizedRaster? vectorData = null, string? streamPath = null,
        string? rasterCachePath = null, RasterCache.CacheData? rasterCache = null,
        float buildingDecimate = 1f,
        int seamFillPasses = 5, int chaikinIterations = 2,
        float? oceanHeight = null, string fallbackTitle = "Course",
        string? watermarkText = null,
        CourseSourceVersions? sourceVersions = null,
        StreamGeometry? geometry = null,
        Func<float, TerrainGrid, DetailTileBuilder.Request?>? detailTiles = null)
    {
        var xmin = bounds.Xmin;
        var xmax = bounds.Xmax;
        var zmin = bounds.Zmin;
        var zmax = bounds.Zmax;
        var extX = bounds.Width;
        var extZ = bounds.Height;
        float centerX = (xmin + xmax) / 2f;
        float centerZ = (zmin + zmax) / 2f;
        // A single stopwatch times each stage: every block restarts it and logs its elapsed time
        // under the stage label.
        var sw = PipelineProfiler.Start();

        var treeHeight = TreeHeightM;
        float[] treePos = [], treeRot = [];
        // Source precedence: pre-extracted geometry wins over the stream file, and with neither
        // the course simply has no trees.
        var trees = geometry != null
            ? OutputCommon.FilterTreesByBounds(geometry.Trees, bounds)
            : streamPath != null
                ? OutputCommon.FilterTreesByBounds(streamPath, bounds)
                : new List<TreeInstance>();
        PipelineProfiler.Log("  trees extracted", sw);

        sw.Restart();
        // Water surfaces follow the same precedence as trees; they later pick per-polygon water
        // heights in PackWaterGeometry.
        var waterSurfaces = geometry?.Water ?? (streamPath != null
            ? ColliderStreamReader.ExtractWaterSurfaces(streamPath)
            : new List<WaterSurface>());
        PipelineProfiler.Log("  water extracted", sw);

        sw.Restart();
        int gridRows = 0, gridCols = 0;
        var gridExtent = new[] { xmin, xmax, zmin, zmax };
        float gridHeightMin = 0f, gridHeightMax = 0f, zFactor = 1f;
        TerrainGrid? terrainGrid = null;
        TerrainTextureBuilder.TerrainTextures? terrain = null;
        HeightmapSampler? sampler = null;
        // An already loaded cache wins over the path, and a path is only loaded when the file
        // exists; with no cache the grid stays 0×0 and zFactor stays 1.
        var cache = rasterCache ?? (rasterCachePath != null && File.Exists(rasterCachePath)
            ? RasterCache.Load(rasterCachePath) : null);

        if (cache != null)
        {
            // Grid size is capped from the cache resolution and the longer side of the cache
            // extent.
            var terrainMaxDim = RenderScale.TerrainGridMaxDim(cache.Resolution,
                MathF.Max(cache.Extent.Xmax - cache.Extent.Xmin, cache.Extent.Zmax - cache.Extent.Zmin));
            terrainGrid = TerrainGrid.FromCache(cache, terrainMaxDim);
            if (terrainGrid != null)
            {
                gridRows = terrainGrid.GridRows;
                gridCols = terrainGrid.GridCols;
                gridExtent = terrainGrid.Extent;
                // Non-finite cells (e.g. NaN holes) are skipped, and DefaultIfEmpty keeps Min/Max
                // from throwing when no finite height exists, giving 0.
                gridHeightMin = terrainGrid.Height.Where(float.IsFinite).DefaultIfEmpty(0f).Min();
                gridHeightMax = terrainGrid.Height.Where(float.IsFinite).DefaultIfEmpty(0f).Max();
                // Exaggeration scales with how flat the course is, with a floor of 1.5 and a 1 m
                // minimum range that avoids dividing by zero. Example: a 5000 m extent over a 20 m
                // range gives 5000/20*0.02 = 5, while 2000 m over 50 m gives 0.8, which is raised
                // to 1.5.
                zFactor = MathF.Max(MathF.Max(extX, extZ) / MathF.Max(gridHeightMax - gridHeightMin, 1f) * 0.02f, 1.5f);
                // The sampler stays null without a terrain grid, so trees, water and lines fall
                // back to fixed heights.
                sampler = new HeightmapSampler(terrainGrid, zFactor, 0.25f);
            }
        }
        PipelineProfiler.Log("  terrain grid loaded", sw);

        sw.Restart();
        if (trees.Count > 0)
            (treePos, treeRot) = TreeInstanceBuilder.BuildInstanceData(trees, treeHeight, sampler);
        PipelineProfiler.Log("  tree Y baked", sw);

        sw.Restart();
        if (terrainGrid != null && cache != null)
        {
            float[]? treeData = null;
            if (treePos.Length > 0 || treeRot.Length > 0)
            {
                // Positions then rotations in one array; BlockCopy counts bytes, so lengths and
                // the destination offset are multiplied by 4.
                treeData = new float[treePos.Length + treeRot.Length];
                Buffer.BlockCopy(treePos, 0, treeData, 0, treePos.Length * 4);
                Buffer.BlockCopy(treeRot, 0, treeData, treePos.Length * 4, treeRot.Length * 4);
            }
            // A cache without a separate ground layer reuses its surface raster.
            byte[] groundRaw = cache.Ground ?? cache.Surface;
            terrain = TerrainTextureBuilder.Build(terrainGrid, vectorData,
                8192, RenderScale.ShadowMaxDim(cache.Resolution), zFactor, treeData,
                seamFillPasses, chaikinIterations, groundRaw, cache.Rows, cache.Cols,
                watermarkText);
        }
        PipelineProfiler.Log("  terrain textures built", sw);

        sw.Restart();
        var (waterGeometry, waterIndexCount) = PackWaterGeometry(vectorData, waterSurfaces, zFactor, sampler, oceanHeight);
        // The water blob is [float vertices][int32 indices], so removing 4 bytes per index leaves
        // the byte length of the vertex section. Example: 30 floats (120 bytes) plus 12 indices
        // (48 bytes) make 168 bytes, and 168 - 48 = 120.
        int isoIdxCount = waterIndexCount > 0 ? waterGeometry.Length - waterIndexCount * 4 : 0;
        PipelineProfiler.Log("  water packed", sw);

        sw.Restart();
        // Without pre-extracted geometry the stream-path overload is used; it returns an empty
        // blob when the path is null or missing.
        var (buildingGeometry, buildingIndexCount) = geometry == null
            ? PackBuildingGeometry(streamPath!, bounds, zFactor, buildingDecimate)
            : PackBuildingGeometry(geometry.Buildings, bounds, zFactor, buildingDecimate);
        PipelineProfiler.Log("  buildings packed", sw);

        sw.Restart();
        var geoBinData = Array.Empty<byte>();
        var geoLayers = new List<GeoLayer>();
        int geoIdxCount = 0, geoByteOffset = 0;
        // Flat vector ground layers are only packed when no terrain grid was built, because the
        // terrain textures already show the ground.
        if (gridRows == 0 && vectorData != null)
            (geoBinData, geoLayers) = PackLayers(vectorData);
        foreach (var layer in geoLayers)
            geoIdxCount = Math.Max(geoIdxCount, layer.IdxOffset + layer.IdxCount);
        // Like the water blob, geo.bin is floats then int32 indices; geoFloats is the byte length
        // of the float section and geoByteOffset the byte length of the index section.
        int geoFloats = geoBinData.Length - geoIdxCount * 4;
        geoByteOffset = geoIdxCount * 4;

        // Both counts are byte sizes (4 bytes per float); the blob keeps the same
        // positions-then-rotations order used for the terrain textures.
        int treePosCount = treePos.Length * 4, treeRotCount = treeRot.Length * 4;
        var treeInstanceBytes = new byte[treePosCount + treeRotCount];
        if (treePosCount > 0)
            Buffer.BlockCopy(treePos, 0, treeInstanceBytes, 0, treePosCount);
        if (treeRotCount > 0)
            Buffer.BlockCopy(treeRot, 0, treeInstanceBytes, treePosCount, treeRotCount);

        // Each hazard outline becomes one polyline whose Y comes from the sampler, or 0.25 without
        // one.
        var (hazardCoords, hazardLineOffsets) = PackLines(
            CourseDetailProjection.ExtractHazardCoords(course)
                .Select(c => c.ToList()).ToList(), sampler);

        var groundOob = CourseDetailProjection.ExtractOobCoords(course);
        // The ground OOB outline is packed as a single polyline, or as no lines when the course
        // has none.
        var (oobCoords, oobLineOffsets) = PackLines(
            groundOob.Count > 0 ? [groundOob.ToList()] : [], sampler);
        var holeUi = CourseDetailProjection.PrepareHoleUiData(
            course, extX, extZ, fallbackTitle, sampler);
        var markerScale = holeUi.MarkerScale;

        var hasWater = waterIndexCount > 0;
        var hasBuildings = buildingIndexCount > 0;
        var hasGeoBin = geoBinData.Length > 0;

        // ── Assemble in-memory outputs ──────────────────────────────────
        var geoMeta = new GeoMeta(geoByteOffset, geoLayers, geoFloats);
        var gzFiles = new List<ViewerFile>();
        // Empty blobs are never written, so a missing file means no data; the
        // hasWater/hasBuildings/hasGeoBin flags tell the viewer the same thing.
        void add(string baseName, byte[] blob)
        {
            if (blob.Length == 0) return;
            // Each file is gzip-compressed and keeps its .bin name with a .gz suffix added.
            gzFiles.Add(new ViewerFile { Name = baseName + ".gz", Data = GzipHelper.Compress(blob) });
        }
        add("water.bin", waterGeometry);
        add("buildings.bin", buildingGeometry);
        add("tree-instances.bin", treeInstanceBytes);
        add("hazards.bin", hazardCoords);
        add("oob.bin", oobCoords);
        add("geo.bin", geoBinData);

        var textureFiles = new List<ViewerFile>();
        if (terrainGrid != null && terrain != null)
        {
            // The height raster goes through add, so it is gzipped and listed with the other
            // binaries, while the three images are stored as WebP without further compression.
            add("terrain_height.bin", terrain.HeightRaw);
            textureFiles.Add(new ViewerFile { Name = "terrain_surface.webp", Data = terrain.SurfaceImage });
            textureFiles.Add(new ViewerFile { Name = "terrain_sid.webp", Data = terrain.SidImage });
            textureFiles.Add(new ViewerFile { Name = "terrain_shadow.webp", Data = terrain.ShadowImage });
        }

        // ── Detail tiles ──────
        List<DetailTile>? detailTileFinal = null;
        // Detail tiles need both the request callback and a terrain grid; the callback receives
        // the final zFactor and grid so tiles match the base terrain.
        if (detailTiles != null && terrainGrid != null)
        {
            var built = DetailTileBuilder.Build(course, detailTiles(zFactor, terrainGrid),
                msg => PipelineProfiler.Log("  " + msg, sw));
            // Tile files are only kept when at least one tile was produced; otherwise detailTiles
            // stays null and is dropped from the JSON below.
            if (built.Tiles.Count > 0)
            {
                detailTileFinal = built.Tiles;
                textureFiles.AddRange(built.Files);
            }
            PipelineProfiler.Log($"  detail tiles built ({built.Tiles.Count})", sw);
            sw.Restart();
        }

        var sunDir = ViewerConstants.SunDirection3D();
        // Arguments are positional, so their order must match the CourseConfig constructor, which
        // also fixes the JSON key order.
        var config = new Generated.CourseConfig(
            treeRot.Length / 6, treePos.Length / 6, holeUi.Designer,
            detailTileFinal, geoMeta,
            hasBuildings, hasGeoBin, hasWater,
            hazardLineOffsets, Math.Round(markerScale * 1.2, 4), oobLineOffsets,
            sourceVersions is null
                ? null
                : new SourceVersion(sourceVersions.GkdVersion, sourceVersions.GkVersion, sourceVersions.LocalVersion),
            new List<double> { sunDir.X, sunDir.Y, sunDir.Z },
            TeeColors as IReadOnlyDictionary<string, string>,
            gridCols, gridExtent.Select(v => (double)v).ToList(),
            Math.Round((double)gridHeightMax, 4), Math.Round((double)gridHeightMin, 4),
            0.25, gridRows, Math.Round((double)zFactor, 4), holeUi.Title,
            waterIndexCount, isoIdxCount, 1, 4,
            centerX, centerZ, extZ, extX,
            xmax, xmin, zmax, zmin);

        // Serialize config via ordered DOM so JSON keys match declaration order, then strip null arrays.
        var configNode = JsonSerializer.SerializeToNode(config, new JsonSerializerOptions { WriteIndented = false })!.AsObject();
        // Without tiles the key is removed entirely rather than serialized as null.
        if (detailTileFinal == null)
            configNode.Remove("detailTiles");
        var configBytes = Encoding.UTF8.GetBytes(configNode.ToJsonString());

        // Output order is config.json, holes.json, then the gzipped binaries, then the texture
        // images.
        var output = new List<ViewerFile>
        {
            new() { Name = "config.json", Data = configBytes },
            new() { Name = "holes.json", Data = Encoding.UTF8.GetBytes(holeUi.HoleJson) },
        };
        output.AddRange(gzFiles);
        output.AddRange(textureFiles);

        return new WebGLCourseData { Config = config, HoleUi = holeUi, Files = output };
    }

    // ── Water / building packers ──

    internal static (byte[] Data, int IndexCount) PackWaterGeometry(
        VectorizedRaster? vdata, List<WaterSurface> waterSurfaces, float zFactor,
        HeightmapSampler? heightSampler = null, float? oceanHeight = null)
    {
        // Vertices accumulate as flat x,y,z floats, and vertOffset counts vertices already added
        // so each mesh's local indices can be rebased into the shared buffer.
        var allVerts = new List<float>();
        var allInds = new List<int>();
        int vertOffset = 0;

        // Each water mesh takes its Y from the nearest detected water surface.
        // Fall back to ocean_height when no stream-geometry water surfaces are available.
        // zFactor is applied to the fallback ocean height because Y values must match
        // the terrain mesh's zFactor-compressed coordinate space.
        const float oceanFarSq = 100f * 100f; // 10 000 m² — no stream water within 100 m

        // Water Y for a point: the Y of the stream water surface whose vertex-average centroid is
        // nearest, replaced by the ocean height once that surface is more than 100 m away.
        // Centroids are recomputed on every call. Example: nearest centroid 200 m away gives dSq =
        // 40000 > 10000, so with an ocean height of 2 and zFactor 1.5 the result is 3.
        float WaterYAt(float x, float z)
        {
            if (waterSurfaces.Count > 0)
            {
                // Nearest surface centroid; ocean height still wins when no water lies within 100 m.
                var nearest = float.MaxValue;
                var nearestY = 0f;
                foreach (var w in waterSurfaces)
                {
                    float sumX = 0, sumZ = 0;
                    for (int p = 0; p < w.PointCount; p++)
                    {
                        sumX += w.Xz[p * 2];
                        sumZ += w.Xz[p * 2 + 1];
                    }
                    sumX /= w.PointCount;
                    sumZ /= w.PointCount;
                    var dSq = (sumX - x) * (sumX - x) + (sumZ - z) * (sumZ - z);
                    if (dSq < nearest)
                    {
                        nearest = dSq;
                        nearestY = w.Y;
                    }
                }
                // Without an ocean height the nearest surface is used however far away it is.
                if (oceanHeight.HasValue && nearest > oceanFarSq)
                    return oceanHeight.Value * zFactor;
                return nearestY * zFactor;
            }
            if (oceanHeight.HasValue) return oceanHeight.Value * zFactor;
            // With no water surfaces and no ocean height, water sits on the sampled terrain, or at
            // 0 with no sampler.
            return heightSampler?.SampleY(x, z) ?? 0f;
        }

        // Use lowestLake surface (id=15) directly — it covers exactly the lake polygons with flat Y.
        // Other polygon surfaces (puttingGreen, teeBox, carpark) sit at varying terrace heights and
        // are already acquired from the terrain mesh; including them would just cover the greens.
        if (vdata != null)
        {
            // Only the first surface with the water ID is used.
            var lowest = vdata.Surfaces.FirstOrDefault(s => s.Id == SurfaceConstants.Water);
            if (lowest != null)
            {
                foreach (var polygon in lowest.Polygons)
                {
                    // Rings with fewer than three points cannot enclose area and are skipped, as
                    // are polygons the triangulator returns no indices for.
                    if (polygon.Outer.Count < 3) continue;
                    var (verts2d, indices) = PolygonTriangulator.Triangulate(polygon.Outer, polygon.Holes);
                    if (indices.Length == 0) continue;
                    // Per-polygon constant elevation from centroid
                    float cx = 0, cz = 0;
                    // The centroid is the plain average of outer-ring vertices; the whole polygon
                    // then takes that single water height.
                    for (int i = 0; i < polygon.Outer.Count; i++) { cx += polygon.Outer[i][0]; cz += polygon.Outer[i][1]; }
                    cx /= polygon.Outer.Count; cz /= polygon.Outer.Count;
                    var y = WaterYAt(cx, cz);
                    // Triangulated vertices come as interleaved x,z pairs; the constant Y is
                    // inserted between them to make x,y,z.
                    for (int i = 0; i < verts2d.Length; i += 2)
                    {
                        allVerts.Add(verts2d[i]);
                        allVerts.Add(y);
                        allVerts.Add(verts2d[i + 1]);
                    }
                    foreach (var idx in indices)
                        allInds.Add(vertOffset + idx);
                    vertOffset += verts2d.Length / 2;
                }
            }
        }

        // Stream water outlines are only meshed when the vector data produced no water at all, so
        // the two sources never overlap.
        if (allVerts.Count == 0 && waterSurfaces.Count > 0)
        {
            foreach (var w in waterSurfaces)
            {
                if (w.PointCount < 3) continue;
                var y = w.Y * zFactor;

                for (int p = 0; p < w.PointCount; p++)
                {
                    allVerts.Add(w.Xz[p * 2]); // X
                    allVerts.Add(y); // Y
                    allVerts.Add(w.Xz[p * 2 + 1]); // Z
                }

                // Fan triangulation from first vertex
                for (int i = 1; i < w.PointCount - 1; i++)
                {
                    allInds.Add(vertOffset);
                    allInds.Add(vertOffset + i);
                    allInds.Add(vertOffset + i + 1);
                }
                vertOffset += w.PointCount;
            }
        }

        if (allVerts.Count == 0)
            return ([], 0);

        // The returned count is the number of indices (three per triangle), which the caller uses
        // to locate the index section.
        return (PackFloatsAndInts(allVerts, allInds), allInds.Count);
    }

    // ── Building binary pack ──

    internal static (byte[] Data, int IndexCount) PackBuildingGeometry(
        string streamPath, WorldBounds bounds, float zFactor, float decimate = 0f)
    {
        // A null or missing stream file yields an empty blob instead of an exception.
        if (streamPath == null || !File.Exists(streamPath))
            return ([], 0);

        return PackBuildingGeometry(
            ColliderStreamReader.ExtractBuildingMeshes(streamPath), bounds, zFactor, decimate);
    }

    /// <summary>Pack pre-extracted building meshes within the course bounds.
    /// Positions are written in original stream units (not local-offset applied).</summary>
    internal static (byte[] Data, int IndexCount) PackBuildingGeometry(
        List<BuildingMesh> meshes, WorldBounds bounds, float zFactor,
        float decimate = 0f)
    {
        if (meshes.Count == 0)
            return ([], 0);

        // Merge all approved meshes into one vertex + index buffer.
        // Filter: distance-to-course proxy = mesh centroid inside the bounds.
        var allVerts = new List<System.Numerics.Vector3>();
        var allTris = new List<int>();

        foreach (var mesh in meshes)
        {
            // Simple center-inside-bounds filter
            float sumX = 0, sumZ = 0;
            // The centroid is a plain vertex average over X and Z only; height plays no part in
            // the filter.
            int vc = mesh.VertexCount;
            for (int i = 0; i < vc; i++)
            {
                sumX += mesh.Vertices[i * 3];     // stream X (east)
                sumZ += mesh.Vertices[i * 3 + 2]; // stream Z (north)
            }
            float cx = sumX / vc;
            float cz = sumZ / vc;
            // Bounds are inclusive, so a centroid exactly on an edge is kept.
            if (cx < bounds.Xmin || cx > bounds.Xmax || cz < bounds.Zmin || cz > bounds.Zmax)
                continue;

            // Apply zFactor (Y only — X and Z are preserved)
            float[] scaled = (float[])mesh.Vertices.Clone();
            for (int i = 0; i < mesh.VertexCount; i++)
                scaled[i * 3 + 1] *= zFactor;

            var tris = mesh.Triangles;
            // Decimation only runs for positive factors; the default of 0 skips it, and a mesh
            // decimated to zero triangles is dropped.
            if (decimate > 0f)
            {
                (scaled, tris) = MeshDecimator.Decimate(scaled, tris, decimate);
                if (tris.Length == 0) continue;
            }

            // Indices of this mesh are rebased by the number of vertices already merged.
            int baseVert = allVerts.Count;
            int vertCount = scaled.Length / 3;

            for (int i = 0; i < vertCount; i++)
                allVerts.Add(new System.Numerics.Vector3(
                    scaled[i * 3], scaled[i * 3 + 1], scaled[i * 3 + 2]));

            // Reverse winding: Unity→Three.js left-handed-to-right-handed conversion
            // swaps the cross-product sign of every triangle. Swapping two indices in
            // each triangle restores front faces to front faces, fixing inside-out render.
            int triCount = tris.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                // Writing indices 0, 2, 1 swaps the last two of each triangle, which flips its
                // winding.
                allTris.Add(baseVert + tris[t * 3]);
                allTris.Add(baseVert + tris[t * 3 + 2]);
                allTris.Add(baseVert + tris[t * 3 + 1]);
            }
        }

        if (allTris.Count == 0 || allVerts.Count == 0)
            return ([], 0);

        // Quantize into a shared AABB-normalized int16 space: the viewer scales back
        // via header min/max. More than 65535 vertices forces a u32 index stream.
        var min = new System.Numerics.Vector3(float.PositiveInfinity);
        var max = new System.Numerics.Vector3(float.NegativeInfinity);
        foreach (var v in allVerts) { min = System.Numerics.Vector3.Min(min, v); max = System.Numerics.Vector3.Max(max, v); }
        var size = max - min;
        if (size.X < 1e-6f) size.X = 1e-6f; // keep the decode-side division defined
        if (size.Y < 1e-6f) size.Y = 1e-6f;
        if (size.Z < 1e-6f) size.Z = 1e-6f;
        // Indices above 65535 do not fit in u16, so larger vertex counts switch the whole index
        // stream to u32.
        bool forceU32 = allVerts.Count > 65535;

        // Each vertex takes three int16 values, 6 bytes.
        int posBytes = allVerts.Count * 3 * 2;
        // Pads the 40-byte header plus positions up to a multiple of 4. Example: 3 vertices give
        // 40 + 18 = 58, and (4 - (58 & 3)) & 3 = 2 bytes of padding; a length already a multiple
        // of 4 gives (4 - 0) & 3 = 0.
        int posPad = (4 - ((40 + posBytes) & 3)) & 3; // keep the index stream u32-aligned
        int idxBytes = allTris.Count * (forceU32 ? 4 : 2);
        var merged = new byte[40 + posBytes + posPad + idxBytes];
        var span = merged.AsSpan();
        // Header layout: magic (4 bytes), version (2), index-width flag of 1 for u32 or 0 for u16
        // (2), min xyz and max xyz floats (24), vertex count (4), index count (4), 40 bytes in
        // all.
        BinaryPrimitives.WriteUInt32LittleEndian(span[0..], 0x47535042u); // 'BPSG'
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 2); // version: quantized positions
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], forceU32 ? (ushort)1 : (ushort)0);
        BinaryPrimitives.WriteSingleLittleEndian(span[8..], min.X);
        BinaryPrimitives.WriteSingleLittleEndian(span[12..], min.Y);
        BinaryPrimitives.WriteSingleLittleEndian(span[16..], min.Z);
        BinaryPrimitives.WriteSingleLittleEndian(span[20..], max.X);
        BinaryPrimitives.WriteSingleLittleEndian(span[24..], max.Y);
        BinaryPrimitives.WriteSingleLittleEndian(span[28..], max.Z);
        BinaryPrimitives.WriteUInt32LittleEndian(span[32..], (uint)allVerts.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(span[36..], (uint)allTris.Count);
        int qPos = 40;
        foreach (var v in allVerts)
        {
            // Clamp, don't wrap.
            short QEnc(float val, float lo, float extent) =>
                (short)Math.Clamp((int)MathF.Round((val - lo) / extent * 65535f - 32768f), -32768, 32767);
            BinaryPrimitives.WriteInt16LittleEndian(span[qPos..], QEnc(v.X, min.X, size.X)); qPos += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[qPos..], QEnc(v.Y, min.Y, size.Y)); qPos += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[qPos..], QEnc(v.Z, min.Z, size.Z)); qPos += 2;
        }
        // The index stream starts after the alignment padding, matching the size reserved above.
        int iPos = qPos + posPad;
        if (forceU32)
        {
            foreach (var idx in allTris) { BinaryPrimitives.WriteUInt32LittleEndian(span[iPos..], (uint)idx); iPos += 4; }
        }
        else
        {
            // The u16 cast fits because this branch only runs with at most 65535 vertices.
            foreach (var idx in allTris) { BinaryPrimitives.WriteUInt16LittleEndian(span[iPos..], (ushort)idx); iPos += 2; }
        }
        return (merged, allTris.Count);
    }

    // ── Layer / line packers ──────────────────────────────────────

    /// <summary>Canopy surfaces (IDs 17, 21) never become GeoLayers.</summary>
    private static readonly HashSet<int> CanopyIds = [17, 21];

    /// <summary>
    /// Triangulates vector surfaces into a single float32 typed array + GeoLayer metadata array,
    /// in SurfaceConstants.Priority order.
    /// Result layout: [all float32 verts][all uint32 indices].
    /// </summary>
    internal static (byte[] Data, List<GeoLayer> Layers) PackLayers(VectorizedRaster vdata)
    {
        var allFloatVerts = new List<float>();
        var allUintIndices = new List<int>();
        var layers = new List<GeoLayer>();
        int floatOffset = 0, idxOffset = 0;

        // Keyed by surface ID; ToDictionary throws if two surfaces share an ID.
        var surfaceMap = vdata.Surfaces.ToDictionary(s => s.Id);

        // Iterating the priority list, not the surfaces, fixes layer order; surfaces missing from
        // the list are never packed.
        foreach (var surfaceId in SurfaceConstants.Priority)
        {
            if (!surfaceMap.TryGetValue(surfaceId, out var surface)) continue;
            // Colors is indexed by surface ID, so IDs beyond the table are skipped before
            // TriangulateSurface indexes it.
            if (surfaceId >= SurfaceConstants.Colors.Length) continue;
            if (CanopyIds.Contains(surfaceId)) continue;

            var (verts2d, indices, rgb) = TriangulateSurface(surface);
            if (indices.Length == 0) continue;

            // Offset indices into the shared geometry buffer
            for (int i = 0; i < indices.Length; i++)
                indices[i] += floatOffset;

            allFloatVerts.AddRange(verts2d);
            allUintIndices.AddRange(indices);

            // IdxOffset and IdxCount are measured in indices, not bytes.
            layers.Add(new GeoLayer(
                Color: [.. rgb.Select(c => (double)c)],
                IdxCount: indices.Length,
                IdxOffset: idxOffset,
                Name: surface.Name,
                Kind: "ground"));

            floatOffset += verts2d.Length / 2;
            idxOffset += indices.Length;
        }

        // The layer list is returned even when nothing was packed, and it is empty in that case.
        if (allFloatVerts.Count == 0)
            return ([], layers);

        return (PackFloatsAndInts(allFloatVerts, allUintIndices), layers);
    }

    /// <summary>
    /// Merges all polygons of one surface into a single 2D mesh, rebasing each polygon's indices by
    /// the vertices already added. The color is the table entry scaled to 0–1, e.g. (255, 128, 0)
    /// becomes (1, 0.502, 0).
    /// </summary>
    private static (float[] Verts2d, int[] Indices, float[] Rgb) TriangulateSurface(VectorizedSurface surface)
    {
        var allVerts = new List<float>();
        var allIdx = new List<int>();
        int currentOffset = 0;

        foreach (var polygon in surface.Polygons)
        {
            if (polygon.Outer.Count < 3) continue;
            var (verts2d, indices) = PolygonTriangulator.Triangulate(polygon.Outer, polygon.Holes);
            for (int i = 0; i < indices.Length; i++)
                indices[i] += currentOffset;
            allVerts.AddRange(verts2d);
            allIdx.AddRange(indices);
            currentOffset += verts2d.Length / 2;
        }

        var c = SurfaceConstants.Colors[surface.Id];
        var rgb = new[] { c.R / 255f, c.G / 255f, c.B / 255f };
        return ([.. allVerts], [.. allIdx], rgb);
    }

    // ── Course lines (hazards / OOB) ─────────────────────────────

    /// <summary>
    /// Packs polylines as a flat [x,y,z, …] float32 coordinate array plus LineDesc metadata.
    /// Just the vertices — shader extrusion handles visual width.
    /// </summary>
    internal static (byte[] Data, List<LineDesc> Headers) PackLines(List<List<(float X, float Z)>> coordsList,
        HeightmapSampler? heightSampler = null)
    {
        var allVerts = new List<float>();
        var headers = new List<LineDesc>();
        int vertOffset = 0;

        foreach (var coords in coordsList)
        {
            // A single point cannot form a segment, so such lines get no header and no vertices.
            if (coords.Count < 2) continue;
            foreach (var (x, z) in coords)
            {
                allVerts.Add(x);
                // Without a sampler lines float at a fixed 0.25.
                allVerts.Add(heightSampler?.SampleY(x, z) ?? 0.25f);
                allVerts.Add(z);
            }
            // Count and offset are in vertices. Example: lines of 3 and 4 points give headers (3,
            // 0) and (4, 3).
            headers.Add(new LineDesc(count: coords.Count, offset: vertOffset));
            vertOffset += coords.Count;
        }

        // 12 bytes per point; empty input yields an empty array, which add() then skips.
        var bytes = new byte[allVerts.Count * 4];
        Buffer.BlockCopy(allVerts.ToArray(), 0, bytes, 0, bytes.Length);
        return (bytes, headers);
    }

    // ── Helpers ────────────────────────────────────────────────────

    /// <summary>Concatenate float array + uint array into a single byte[] (floats first).</summary>
    private static byte[] PackFloatsAndInts(List<float> floats, List<int> ints)
    {
        var f = floats.ToArray();
        var i = ints.ToArray();
        int fBytes = f.Length * 4;
        int iBytes = i.Length * 4;
        var result = new byte[fBytes + iBytes];
        Buffer.BlockCopy(f, 0, result, 0, fBytes);
        Buffer.BlockCopy(i, 0, result, fBytes, iBytes);
        return result;
    }

}
