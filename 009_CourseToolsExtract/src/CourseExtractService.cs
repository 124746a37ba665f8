/*
 * Turns one course bundle into a binary stream of world-space triangle meshes tagged with surface
 * ids, decrypting it first when it is encrypted. Extract makes three passes over the opened scene:
 * mesh colliders the classifier marks for emission, every terrain heightmap sampled into a grid,
 * and, when the prop profile is enabled, collider-less rendered meshes classed as canopy or
 * building. The collider pass records owner ids so the prop pass skips those objects. The nested
 * writer gathers bounds and per-surface triangle counts for the footer, and the output replaces
 * the target only after the footer is written.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using CourseTools.Core;
using CourseTools.Core.Constants;
using CourseTools.Extract.ZaltaRia;

namespace CourseTools.Extract;

/// <summary>
/// Extracts a course bundle into the collider stream that the pipeline reads: every classified
/// collider and the terrain, as world-space triangle meshes.
/// <para>
/// Stream layout (little-endian): <c>GSPX03\n</c>; records of u8 surface, i32 vertex count,
/// xyz f32 per vertex, i32 triangle count, three i32 per triangle; then the footer
/// <c>GSPX03F\n</c>, the six f32 bounds (x min, x max, y min, y max, z min, z max), a u8 count
/// and per surface a u8 id and an i64 triangle count.
/// </para>
/// </summary>
public sealed class CourseExtractService
{
    /// <summary>
    /// This is the fallback key folder when the options name none. If it is also null, encrypted
    /// bundles fail in Decrypt.
    /// </summary>
    private readonly string? _keyDir;
    /// <summary>
    /// Decrypted copies are written here, and Extract deletes each one when it finishes, even on
    /// failure.
    /// </summary>
    private readonly string _cacheDir;

    public CourseExtractService(string? keyDir, string cacheDir)
    {
        _keyDir = keyDir;
        _cacheDir = cacheDir;
    }

    public void Extract(string bundlePath, string streamPath, ExtractOptions options)
    {
        var classifier = options.Classifier;
        // The options' key folder takes precedence over the one given to the constructor.
        var plainPath = BundleFiles.IsEncrypted(bundlePath) ? Decrypt(bundlePath, options.EncryptedBundleKeyDir ?? _keyDir) : bundlePath;
        try
        {
            using var scene = BundleScene.Open(plainPath);
            // Writing to a side file means a failed extraction leaves any earlier stream at
            // streamPath untouched, though the side file itself stays behind.
            var tmpPath = streamPath + ".tmp";
            using (var writer = new StreamWriter(tmpPath))
            {
                // Holds the ids of game objects whose collider was written, so the prop pass does
                // not write the same object twice.
                var emitted = new HashSet<long>();
                foreach (var (file, collider) in scene.OfType(AssetClassID.MeshCollider))
                {
                    // Colliders with no owning object are skipped.
                    if (scene.OwnerOf(file, collider) is not var (ownerFile, ownerId, name)) continue;
                    var owner = scene.Deref(file, collider["m_GameObject"])!.Value.baseField;
                    var material = scene.Deref(file, collider["m_Material"])?.baseField["m_Name"].AsString ?? "";
                    // The classifier sees the physic material name (empty when there is none), the
                    // object name and the object's layer.
                    var verdict = classifier.Classify(new ColliderSubject(material, name, owner["m_Layer"].AsInt));
                    // Only an Emit verdict with a readable mesh is written. Any other verdict, or
                    // a missing mesh, drops the collider silently.
                    if (verdict.Disposition != ColliderDisposition.Emit || scene.MeshOf(file, collider) is not { } mesh) continue;

                    // An object with no resolvable transform gets the identity transform, so its
                    // local coordinates are taken as world coordinates.
                    writer.Write(verdict.Surface, mesh, scene.WorldTransformOf(ownerFile, ownerId) ?? BundleScene.Affine.Identity);
                    // The id is added after the write call even though Write itself may still skip
                    // an empty mesh.
                    emitted.Add(ownerId);
                }

                foreach (var (file, terrain) in scene.OfType(AssetClassID.Terrain))
                    WriteTerrain(writer, scene, file, terrain, classifier.Terrain);

                if (classifier.Props.Enabled)
                    WriteProps(writer, scene, classifier, emitted);

                // The footer goes last and inside the using block, so it is in the file before the
                // file is closed and moved.
                writer.WriteFooter();
            }
            // Replaces any earlier stream at the target path in one step.
            File.Move(tmpPath, streamPath, overwrite: true);
        }
        finally
        {
            // Only a decrypted copy differs from bundlePath, so the source bundle is never
            // deleted.
            if (plainPath != bundlePath) File.Delete(plainPath);
        }
    }

    /// <summary>
    /// Decrypts an encrypted container into the cache folder. The key is the file
    /// <c>&lt;extension&gt;.key</c> in the key folder (for example <c>gspcrse.key</c>); the container
    /// holds a 16-byte IV and then the AES-CBC ciphertext of the bundle.
    /// </summary>
    private string Decrypt(string bundlePath, string? keyDir)
    {
        // For example, key folder K and bundle course.gspcrse give the key file K/gspcrse.key. A
        // missing folder or key file throws before any decryption starts.
        var keyFile = Path.Combine(keyDir ?? throw new InvalidOperationException($"No key folder for the encrypted bundle {bundlePath}"),
            Path.GetExtension(bundlePath).TrimStart('.') + ".key");
        if (!File.Exists(keyFile)) throw new FileNotFoundException("No key for the encrypted bundle", keyFile);

        using var aes = Aes.Create();
        // The key file's length sets the AES key size, so it must be 16, 24 or 32 bytes or the
        // setter throws.
        aes.Key = File.ReadAllBytes(keyFile);
        var data = File.ReadAllBytes(bundlePath);
        // DecryptCbc removes PKCS7 padding by default and throws when the padding is bad.
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        Directory.CreateDirectory(_cacheDir);
        // The copy keeps the bundle's base name with a .unity3d extension, so course.gspcrse
        // becomes course.unity3d in the cache folder.
        var plainPath = Path.Combine(_cacheDir, Path.GetFileNameWithoutExtension(bundlePath) + ".unity3d");
        File.WriteAllBytes(plainPath, plain);
        return plainPath;
    }

    /// <summary>The terrain heightmap as a triangle grid of <see cref="SurfaceConstants.Terrain"/>.</summary>
    private static void WriteTerrain(StreamWriter writer, BundleScene scene, AssetsFileInstance file, AssetTypeValueField terrain, TerrainProfile profile)
    {
        // A missing owner, terrain data, heightmap or heights array makes the terrain produce
        // nothing.
        if (scene.OwnerOf(file, terrain) is not var (ownerFile, ownerId, _)
            || scene.Deref(file, terrain["m_TerrainData"]) is not { baseField: var data }
            || data["m_Heightmap"] is not { IsDummy: false } heightmap
            || BundleScene.Array(heightmap, "m_Heights") is not { } heights)
            return;
        int res = heightmap["m_Resolution"].AsInt;
        // The grid needs at least two samples per side and res*res heights; for example, res 513
        // needs 263169 values.
        if (res < 2 || heights.Children.Count < res * res) return;

        var scale = heightmap["m_Scale"];
        float sx = scale["x"].AsFloat, sy = scale["y"].AsFloat, sz = scale["z"].AsFloat;
        // Terrains wider than the profile allows are skipped; for example, res 513 with a 2 m cell
        // spans 512*2 = 1024 m.
        if (profile.MaxExtentMeters is { } max && (res - 1) * MathF.Max(sx, sz) > max) return;

        var world = scene.WorldTransformOf(ownerFile, ownerId) ?? BundleScene.Affine.Identity;
        // TranslationOnly keeps just the position, dropping rotation and scale from the owner's
        // transform.
        if (profile.TranslationOnly) world = BundleScene.Affine.Identity with { Translation = world.Translation };

        // For example, res 513 with 129 samples at most gives a stride of ceil(512/128) = 4, or
        // 129 samples per side. Res 514 gives a stride of 5, so 0,5,…,510 plus 513, or 104
        // samples.
        int step = Math.Max(1, (int)Math.Ceiling((res - 1) / (double)(profile.MaxGridSamples - 1)));
        // The last index is always kept so the grid reaches the far edge even when the stride does
        // not divide res-1 evenly.
        var samples = Enumerable.Range(0, res).Where(i => i % step == 0 || i == res - 1).ToArray();
        int n = samples.Length;
        var vertices = new float[n * n * 3];
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                int z = samples[r], x = samples[c];
                // HeightsAreXMajor picks which axis varies fastest in the flat heights array.
                var h = heights.Children[profile.HeightsAreXMajor ? x * res + z : z * res + x].AsInt;
                int v = (r * n + c) * 3;
                vertices[v] = x * sx;
                // Each raw height is divided by short.MaxValue and then scaled by sy; for example,
                // 16384 with sy 600 gives about 300 m.
                vertices[v + 1] = h / (float)short.MaxValue * sy;
                vertices[v + 2] = z * sz;
            }

        var triangles = new List<int>((n - 1) * (n - 1) * 6);
        for (int r = 0; r < n - 1; r++)
            for (int c = 0; c < n - 1; c++)
            {
                // a and b are neighbours in one sample row, and d and e are the same columns in
                // the next row. Each cell becomes the triangles (a,d,b) and (b,d,e).
                int a = r * n + c, b = a + 1, d = a + n, e = d + 1;
                triangles.AddRange([a, d, b, b, d, e]);
            }
        // The vertices are still in the terrain's local space here; Write applies the world
        // transform.
        writer.Write(SurfaceConstants.Terrain, (vertices, triangles.ToArray()), world);
    }

    /// <summary>
    /// Rendered meshes without a collider that the classifier's prop pass names as canopy or
    /// building, within the profile's span limit.
    /// </summary>
    private static void WriteProps(StreamWriter writer, BundleScene scene, ISurfaceClassifier classifier, HashSet<long> emitted)
    {
        var profile = classifier.Props;
        // Scenery container names match case-insensitively, and with no pattern nothing counts as
        // scenery.
        var scenery = profile.SceneryContainerPattern is { } pattern ? new Regex(pattern, RegexOptions.IgnoreCase) : null;
        foreach (var (file, filter) in scene.OfType(AssetClassID.MeshFilter))
        {
            // Objects already written from a collider are skipped, as are filters without a mesh.
            if (scene.OwnerOf(file, filter) is not var (ownerFile, ownerId, name) || emitted.Contains(ownerId)
                || scene.MeshOf(file, filter) is not { } mesh)
                continue;

            var components = scene.ComponentsOf(ownerFile, ownerId).ToList();
            // Gathers the material names from all of the owner's components, joined by spaces for
            // the classifier. Names that fail to resolve join as empty.
            var materials = string.Join(" ", components
                .SelectMany(c => c.baseField["m_Materials"].Children)
                .Select(m => scene.Deref(ownerFile, m)?.baseField["m_Name"].AsString));
            var world = scene.WorldTransformOf(ownerFile, ownerId) ?? BundleScene.Affine.Identity;
            // An object counts as scenery when any of its parent names matches the pattern.
            bool inScenery = scenery is not null && scene.ParentNames(ownerFile, ownerId).Any(scenery.IsMatch);

            var kind = classifier.ClassifyProp(new PropSubject(name, materials, inScenery));
            if (kind is not (PropKind.Canopy or PropKind.Building)) continue;
            // This override runs after the kind filter, so a scenery object must first be classed
            // as canopy or building before it is forced to building.
            if (inScenery && profile.SceneryContainersAreBuildings) kind = PropKind.Building;
            // Props whose larger horizontal side in world space exceeds the limit are dropped.
            if (writer.Span(mesh, world) > profile.MaxSpanMeters) continue;
            writer.Write(kind == PropKind.Canopy ? SurfaceConstants.Tree : SurfaceConstants.Building, mesh, world);
        }
    }

    /// <summary>Writes records and keeps the footer's bounds and triangle counts.</summary>
    private sealed class StreamWriter : IDisposable
    {
        private readonly BinaryWriter _out;
        /// <summary>
        /// Holds min/max pairs for x, y and z, starting at extreme values so the first written
        /// vertex sets each one.
        /// </summary>
        private readonly float[] _bounds = [float.MaxValue, float.MinValue, float.MaxValue, float.MinValue, float.MaxValue, float.MinValue];
        /// <summary>
        /// Kept sorted by surface id, so the footer lists surfaces in ascending order.
        /// </summary>
        private readonly SortedDictionary<byte, long> _triangles = [];

        public StreamWriter(string path)
        {
            _out = new BinaryWriter(File.Create(path));
            // The header is written on creation, before any record.
            _out.Write("GSPX03\n"u8);
        }

        public void Write(byte surface, (float[] Vertices, int[] Triangles) mesh, BundleScene.Affine world)
        {
            // Only whole triples count; for example, 10 floats give 3 vertices and the extra value
            // is ignored.
            int nv = mesh.Vertices.Length / 3, nt = mesh.Triangles.Length / 3;
            // Empty meshes write no record and add nothing to the bounds or triangle totals.
            if (nv == 0 || nt == 0) return;
            _out.Write(surface);
            _out.Write(nv);
            for (int i = 0; i < nv; i++)
            {
                // Each vertex is moved to world space before writing, and the bounds track the
                // moved values.
                var p = world.Apply(mesh.Vertices[i * 3], mesh.Vertices[i * 3 + 1], mesh.Vertices[i * 3 + 2]);
                float[] xyz = [(float)p.X, (float)p.Y, (float)p.Z];
                for (int k = 0; k < 3; k++)
                {
                    _out.Write(xyz[k]);
                    _bounds[k * 2] = MathF.Min(_bounds[k * 2], xyz[k]);
                    _bounds[k * 2 + 1] = MathF.Max(_bounds[k * 2 + 1], xyz[k]);
                }
            }
            _out.Write(nt);
            // Indices are written as given, relative to this record's own vertices.
            foreach (var index in mesh.Triangles.AsSpan(0, nt * 3)) _out.Write(index);
            _triangles[surface] = _triangles.GetValueOrDefault(surface) + nt;
        }

        /// <summary>The larger horizontal side of a mesh in world space.</summary>
        public float Span((float[] Vertices, int[] Triangles) mesh, BundleScene.Affine world)
        {
            double x0 = double.MaxValue, x1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
            // Only x and z are measured. With no vertices the result is negative infinity, so the
            // span check passes and Write then drops the empty mesh.
            for (int i = 0; i < mesh.Vertices.Length / 3; i++)
            {
                var p = world.Apply(mesh.Vertices[i * 3], mesh.Vertices[i * 3 + 1], mesh.Vertices[i * 3 + 2]);
                (x0, x1, z0, z1) = (Math.Min(x0, p.X), Math.Max(x1, p.X), Math.Min(z0, p.Z), Math.Max(z1, p.Z));
            }
            return (float)Math.Max(x1 - x0, z1 - z0);
        }

        public void WriteFooter()
        {
            _out.Write("GSPX03F\n"u8);
            // When no record was written, the six bounds are written as zero instead of their
            // starting values.
            foreach (var b in _bounds) _out.Write(_triangles.Count == 0 ? 0f : b);
            _out.Write((byte)_triangles.Count);
            foreach (var (surface, count) in _triangles)
            {
                _out.Write(surface);
                _out.Write(count);
            }
        }

        /// <summary>
        /// Disposing the BinaryWriter also closes the file, which must happen before Extract moves
        /// it.
        /// </summary>
        public void Dispose() => _out.Dispose();
    }
}
