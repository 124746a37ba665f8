/*
 * Builds an in-memory list of JSON assets shaped like serialized scene objects and writes it out
 * as a bundle. Add gives each asset the next path id and keeps its fields by id, so later calls
 * can mutate them. Component appends to a game object's component list, and GameObject uses
 * TransformOf to link a child's transform to its parent's. Create a parent with GameObject before
 * passing its id as a parent.
 */
using System.Text.Json.Nodes;

namespace CourseTools.Extract.Tests;

/// <summary>Writes a course bundle in the JSON scene layout that the AssetsTools stand-in reads.</summary>
internal sealed class SceneFile
{
    private readonly JsonArray _assets = [];
    private readonly Dictionary<long, JsonObject> _byId = [];
    /// <summary>
    /// Ids start at 1, so no asset ever takes id 0, which Ref(0) uses to mean "no parent".
    /// </summary>
    private long _next = 1;

    private static JsonObject Ref(long id) => new() { ["m_FileID"] = 0, ["m_PathID"] = id };
    private static JsonObject Vec(double x, double y, double z) => new() { ["x"] = x, ["y"] = y, ["z"] = z };

    private long Add(int classId, JsonObject fields)
    {
        long id = _next++;
        _assets.Add(new JsonObject { ["pathId"] = id, ["classId"] = classId, ["fields"] = fields });
        _byId[id] = fields;
        return id;
    }

    /// <summary>A game object with its transform; returns the game object's id.</summary>
    public long GameObject(string name, (double X, double Y, double Z) position, long? parent = null, int layer = 0, double yaw = 0)
    {
        long go = Add(1, new JsonObject { ["m_Name"] = name, ["m_Layer"] = layer, ["m_Component"] = new JsonArray() });
        // A rotation about y by yaw degrees uses half the angle in the quaternion: yaw × π / 180 /
        // 2. For yaw 90 this gives half = π/4, so y = w ≈ 0.7071.
        double half = yaw * Math.PI / 360;
        Component(go, 4, new JsonObject
        {
            ["m_LocalPosition"] = Vec(position.X, position.Y, position.Z),
            ["m_LocalRotation"] = new JsonObject { ["x"] = 0, ["y"] = Math.Sin(half), ["z"] = 0, ["w"] = Math.Cos(half) },
            ["m_LocalScale"] = Vec(1, 1, 1),
            ["m_Father"] = Ref(parent is { } p ? TransformOf(p) : 0),
        });
        return go;
    }

    public long Component(long gameObject, int classId, JsonObject fields)
    {
        // The back-reference is written into the caller's fields object before that object is
        // stored.
        fields["m_GameObject"] = Ref(gameObject);
        long id = Add(classId, fields);
        ((JsonArray)_byId[gameObject]["m_Component"]!).Add(new JsonObject { ["component"] = Ref(id) });
        return id;
    }

    /// <summary>
    /// Vertices are flat x, y, z triples, and indices come in threes per triangle.
    /// </summary>
    public long Mesh(float[] vertices, int[] indices) => Add(43, new JsonObject
    {
        ["m_Vertices"] = new JsonArray(vertices.Select(v => (JsonNode)v).ToArray()),
        ["m_Indices"] = new JsonArray(indices.Select(i => (JsonNode)i).ToArray()),
    });

    /// <summary>A mesh collider with a named physic material.</summary>
    public void Collider(long gameObject, long mesh, string material = "")
    {
        // Each call adds its own material asset, even when the name repeats; the default name is
        // empty.
        long mat = Add(134, new JsonObject { ["m_Name"] = material });
        Component(gameObject, 64, new JsonObject { ["m_Mesh"] = Ref(mesh), ["m_Material"] = Ref(mat) });
    }

    /// <summary>
    /// The mesh and the material list sit on two separate components of the same game object.
    /// </summary>
    public void Renderer(long gameObject, long mesh, string material)
    {
        long mat = Add(21, new JsonObject { ["m_Name"] = material });
        Component(gameObject, 33, new JsonObject { ["m_Mesh"] = Ref(mesh) });
        Component(gameObject, 23, new JsonObject { ["m_Materials"] = new JsonArray(Ref(mat)) });
    }

    public void Terrain(long gameObject, int resolution, short[] heights, (double X, double Y, double Z) scale)
    {
        // The heights array is expected to hold resolution × resolution samples, as the tests pass
        // 9 for resolution 3.
        long data = Add(156, new JsonObject
        {
            ["m_Heightmap"] = new JsonObject
            {
                ["m_Resolution"] = resolution,
                ["m_Heights"] = new JsonArray(heights.Select(h => (JsonNode)h).ToArray()),
                ["m_Scale"] = Vec(scale.X, scale.Y, scale.Z),
            },
        });
        Component(gameObject, 218, new JsonObject { ["m_TerrainData"] = Ref(data) });
    }

    public void Waypoints(long gameObject, params (double X, double Y, double Z)[] points) =>
        Component(gameObject, 114, new JsonObject
        {
            ["linePoints"] = new JsonArray(points.Select(p => (JsonNode)Vec(p.X, p.Y, p.Z)).ToArray()),
        });

    /// <summary>
    /// The corners of a square of side 2 × half centred on the origin at y = 0. The two triangles
    /// 0-1-2 and 0-2-3 cover it; for example, Square(10) spans -10 to 10 on x and z.
    /// </summary>
    public static float[] Square(float half) => [-half, 0, -half, half, 0, -half, half, 0, half, -half, 0, half];
    public static readonly int[] SquareTriangles = [0, 1, 2, 0, 2, 3];

    /// <summary>
    /// The transform is recognised as the first component with a local position; First throws if
    /// there is none.
    /// </summary>
    private long TransformOf(long gameObject) =>
        ((JsonArray)_byId[gameObject]["m_Component"]!)
            .Select(c => c!["component"]!["m_PathID"]!.GetValue<long>())
            .First(id => _byId[id].ContainsKey("m_LocalPosition"));

    /// <summary>
    /// The assets are wrapped as the single file of a "files" array. Returning bytes lets a test
    /// encrypt the scene without writing it first.
    /// </summary>
    public byte[] ToBytes() => System.Text.Encoding.UTF8.GetBytes(
        new JsonObject { ["files"] = new JsonArray(new JsonObject { ["assets"] = _assets }) }.ToJsonString());

    public void Save(string path) => File.WriteAllBytes(path, ToBytes());
}
