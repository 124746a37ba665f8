/*
 * Exercises CourseExtractService end to end. Each test builds a synthetic scene with SceneFile and
 * saves it as a bundle in a temp folder. It then extracts it into a collider stream and reads the
 * records and footer back with ColliderStreamReader. The tests cover the default classifier's
 * filtering and world-space transforms, decryption of a .gspcrse container given a key folder, and
 * the ZaltaRia classifier's props and layer rule.
 */
using System.Security.Cryptography;
using CourseTools.Core.Models;
using CourseTools.Extract.ZaltaRia;
using CourseTools.Pipeline.IO;

namespace CourseTools.Extract.Tests;

public sealed class CourseExtractServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test and calls Dispose after it, so every test gets its own
    /// empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Six inputs give four records. The bush is skipped as foliage, the granite rock matches no
    /// surface, and the fairway, green, clubhouse and terrain are written in that order.
    /// </summary>
    private static SceneFile GsproScene()
    {
        var scene = new SceneFile();
        scene.Collider(scene.GameObject("Fairway_01", (100, 2, 50)), scene.Mesh(SceneFile.Square(10), SceneFile.SquareTriangles), "Fairway");
        long hole = scene.GameObject("Hole1", (200, 0, 0));
        scene.Collider(scene.GameObject("Green_Main", (10, 3, 0), hole, yaw: 90), scene.Mesh([1, 0, 0, 0, 0, 1, 0, 0, 0], [0, 1, 2]), "Green");
        scene.Collider(scene.GameObject("Oak_bush", (0, 0, 0)), scene.Mesh(SceneFile.Square(2), SceneFile.SquareTriangles), "Rough");
        scene.Collider(scene.GameObject("Clubhouse", (50, 0, 150)), scene.Mesh(SceneFile.Square(5), SceneFile.SquareTriangles), "Concrete");
        scene.Collider(scene.GameObject("Rock", (0, 0, 0)), scene.Mesh(SceneFile.Square(1), SceneFile.SquareTriangles), "granite");
        // A 3×3 heightmap, whose only nonzero sample is the centre at full scale. With a height
        // scale of 10 and the object at y = -1, the centre vertex sits at 10 - 1 = 9. Four cells
        // of two triangles each give 8 triangles.
        scene.Terrain(scene.GameObject("Terrain", (0, -1, 0)), 3, [0, 0, 0, 0, short.MaxValue, 0, 0, 0, 0], (100, 10, 100));
        return scene;
    }

    /// <summary>
    /// Always writes to the same stream path in the test folder. A null keyDir means the service
    /// gets no key folder at all.
    /// </summary>
    private List<ColliderRecord> Extract(string bundle, ExtractOptions options, string? keyDir = null)
    {
        var stream = Path.Combine(_dir, "course.colliders.stream");
        new CourseExtractService(keyDir, Path.Combine(_dir, "cache")).Extract(bundle, stream, options);
        return ColliderStreamReader.IterStream(stream).ToList();
    }

    [Fact]
    public void Extract_WritesClassifiedCollidersAndTerrainInWorldSpace()
    {
        var bundle = Path.Combine(_dir, "course.unity3d");
        GsproScene().Save(bundle);

        var records = Extract(bundle, new ExtractOptions());

        // Foliage and unmatched materials are left out; a building object name wins over its material.
        Assert.Equal([2, 5, 23, 24], records.Select(r => (int)r.Surface));
        // The fairway's first corner is (-10, 0, -10) in local space; offset by the object at
        // (100, 2, 50), it lands at (90, 2, 40).
        Assert.Equal([90, 2, 40], records[0].Vertices[..3]);
        // The green hangs under Hole1 and is turned a quarter: local +x points to world -z.
        Assert.Equal(210, records[1].Vertices[0], 3);
        Assert.Equal(-1, records[1].Vertices[2], 3);
        var terrain = records[3];
        Assert.Equal(9, terrain.VertexCount);
        Assert.Equal(8, terrain.TriangleCount);
        Assert.Equal(9, terrain.Vertices[4 * 3 + 1], 3);

        // The stream ends with a footer that holds overall bounds and a per-surface histogram.
        var footer = ColliderStreamReader.ReadStreamFooter(Path.Combine(_dir, "course.colliders.stream"))!.Value;
        // Xmax 211 comes from the green's (0, 0, 1) vertex turned to (211, 3, 0), and Zmin -1 from
        // the vertex traced above. Zmax 200 can only come from the terrain, since every other
        // input stays below z = 155.
        Assert.Equal((0f, 211f, -1f, 200f), (footer.Bounds.Xmin, footer.Bounds.Xmax, footer.Bounds.Zmin, footer.Bounds.Zmax));
        // The histogram counts triangles per surface code: fairway 2, green 1, clubhouse 2,
        // terrain 8.
        Assert.Equal(new Dictionary<int, long> { [2] = 2, [5] = 1, [23] = 2, [24] = 8 }, footer.Hist);
    }

    [Fact]
    public void Extract_DecryptsAContainerWithItsKeyAndRefusesWithoutOne()
    {
        var keyDir = Directory.CreateDirectory(Path.Combine(_dir, "keys")).FullName;
        using var aes = Aes.Create();
        File.WriteAllBytes(Path.Combine(keyDir, "gspcrse.key"), aes.Key);
        var bundle = Path.Combine(_dir, "course.gspcrse");
        // The container is the 16-byte IV followed by the AES-CBC ciphertext of the scene bytes;
        // EncryptCbc pads with PKCS7 by default. The key sits in gspcrse.key inside the key
        // folder.
        File.WriteAllBytes(bundle, [.. aes.IV, .. aes.EncryptCbc(GsproScene().ToBytes(), aes.IV)]);

        Assert.Equal(4, Extract(bundle, new ExtractOptions(), keyDir).Count);
        // The same container with no key folder must throw rather than yield an empty stream.
        Assert.Throws<InvalidOperationException>(() => Extract(bundle, new ExtractOptions()));
    }

    [Fact]
    public void Extract_WithTheZaltaRiaClassifierAddsPropsAndSkipsOtherLayers()
    {
        var scene = new SceneFile();
        scene.Collider(scene.GameObject("01H_FRG_R_2", (0, 0, 0)), scene.Mesh(SceneFile.Square(5), SceneFile.SquareTriangles));
        // Layer 9 is outside the layers the default ZaltaRia classifier keeps, so this green gives
        // no record.
        scene.Collider(scene.GameObject("01H_GRN", (0, 0, 0), layer: 9), scene.Mesh(SceneFile.Square(5), SceneFile.SquareTriangles));
        scene.Renderer(scene.GameObject("PalmTree_03", (30, 0, 30)), scene.Mesh(SceneFile.Square(3), SceneFile.SquareTriangles), "bark");
        long block = scene.GameObject("BLD2", (0, 0, 0));
        scene.Renderer(scene.GameObject("Mesh_117", (60, 0, 0), block), scene.Mesh(SceneFile.Square(8), SceneFile.SquareTriangles), "plaster");
        scene.Renderer(scene.GameObject("Sea_Card", (0, 0, 0)), scene.Mesh(SceneFile.Square(600), SceneFile.SquareTriangles), "roof");
        scene.Renderer(scene.GameObject("Bench_1", (0, 0, 0)), scene.Mesh(SceneFile.Square(1), SceneFile.SquareTriangles), "metal");
        var bundle = Path.Combine(_dir, "course.unity3d");
        scene.Save(bundle);

        var records = Extract(bundle, new ExtractOptions { Classifier = new ZaltaRiaSurfaceClassifier() });

        // Fringe, then the palm as canopy and the building-container mesh; the sea card spans too far.
        Assert.Equal([12, 21, 23], records.Select(r => (int)r.Surface));
        // Mesh_117 sits at (60, 0, 0) under BLD2 at the origin, and its first corner is 8 to the
        // left, giving x = 52.
        Assert.Equal(52, records[2].Vertices[0]);
    }
}
