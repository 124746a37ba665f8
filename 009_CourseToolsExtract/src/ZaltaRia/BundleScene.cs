using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace CourseTools.Extract.ZaltaRia;

/// <summary>
/// A course bundle opened as a scene: its game objects, their components and world transforms,
/// and the meshes the colliders use.
/// </summary>
public sealed class BundleScene : IDisposable
{
    private readonly AssetsManager _manager;
    private readonly BundleFileInstance _bundle;

    private BundleScene(AssetsManager manager, BundleFileInstance bundle)
    {
        _manager = manager;
        _bundle = bundle;
    }

    public static BundleScene Open(string path)
    {
        var manager = new AssetsManager();
        return new BundleScene(manager, manager.LoadBundleFile(path));
    }

    /// <summary>A world transform: a 3×3 linear part (row-major) and a translation.</summary>
    public sealed record Affine(double[] M, (double X, double Y, double Z) Translation)
    {
        public static readonly Affine Identity = new([1, 0, 0, 0, 1, 0, 0, 0, 1], (0, 0, 0));

        public (double X, double Y, double Z) Apply(double x, double y, double z) => (
            M[0] * x + M[1] * y + M[2] * z + Translation.X,
            M[3] * x + M[4] * y + M[5] * z + Translation.Y,
            M[6] * x + M[7] * y + M[8] * z + Translation.Z);

        /// <summary>This transform applied after <paramref name="local"/>.</summary>
        public Affine Compose(Affine local)
        {
            var m = new double[9];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r * 3 + c] = M[r * 3] * local.M[c] + M[r * 3 + 1] * local.M[3 + c] + M[r * 3 + 2] * local.M[6 + c];
            return new Affine(m, Apply(local.Translation.X, local.Translation.Y, local.Translation.Z));
        }

        /// <summary>Translation, rotation (quaternion) and scale.</summary>
        public static Affine FromTrs(AssetTypeValueField t, AssetTypeValueField r, AssetTypeValueField s)
        {
            double x = r["x"].AsDouble, y = r["y"].AsDouble, z = r["z"].AsDouble, w = r["w"].IsDummy ? 1 : r["w"].AsDouble;
            double sx = s.IsDummy ? 1 : s["x"].AsDouble, sy = s.IsDummy ? 1 : s["y"].AsDouble, sz = s.IsDummy ? 1 : s["z"].AsDouble;
            double[] m =
            [
                (1 - 2 * (y * y + z * z)) * sx, 2 * (x * y - z * w) * sy, 2 * (x * z + y * w) * sz,
                2 * (x * y + z * w) * sx, (1 - 2 * (x * x + z * z)) * sy, 2 * (y * z - x * w) * sz,
                2 * (x * z - y * w) * sx, 2 * (y * z + x * w) * sy, (1 - 2 * (x * x + y * y)) * sz,
            ];
            return new Affine(m, (t["x"].AsDouble, t["y"].AsDouble, t["z"].AsDouble));
        }
    }

    /// <summary>Every game object's name.</summary>
    public IEnumerable<string> Names =>
        OfType(AssetClassID.GameObject).Select(o => o.Field["m_Name"].AsString);

    /// <summary>Every asset of a class, with the file that holds it.</summary>
    public IEnumerable<(AssetsFileInstance File, AssetTypeValueField Field)> OfType(AssetClassID type)
    {
        foreach (var file in _bundle.Files)
            foreach (var info in file.AssetInfos.Where(i => i.TypeId == (int)type).ToList())
                if (_manager.GetBaseField(file, info.PathId) is { } field)
                    yield return (file, field);
    }

    /// <summary>The game object that owns a component: its file, id and name.</summary>
    public (AssetsFileInstance File, long Id, string Name)? OwnerOf(AssetsFileInstance file, AssetTypeValueField component)
    {
        var pptr = component["m_GameObject"];
        if (_manager.GetExtAsset(file, pptr) is not { } owner) return null;
        return (owner.file, pptr["m_PathID"].AsLong, owner.baseField["m_Name"].AsString);
    }

    /// <summary>The components of a game object, with their files.</summary>
    public IEnumerable<AssetExternal> ComponentsOf(AssetsFileInstance file, long gameObjectId)
    {
        if (_manager.GetBaseField(file, gameObjectId) is not { } go) yield break;
        foreach (var pair in go["m_Component"].Children)
            if (_manager.GetExtAsset(file, pair["component"]) is { } component)
                yield return component;
    }

    /// <summary>A game object's transform to world space, through its parents.</summary>
    public Affine? WorldTransformOf(AssetsFileInstance file, long gameObjectId)
    {
        var transform = ComponentsOf(file, gameObjectId)
            .Cast<AssetExternal?>()
            .FirstOrDefault(c => !c!.Value.baseField["m_LocalPosition"].IsDummy);
        if (transform is not { } t) return null;

        var world = Affine.Identity;
        var chain = new List<AssetTypeValueField>();
        for (AssetExternal? node = t; node is { } n && chain.Count < 256; node = _manager.GetExtAsset(n.file, n.baseField["m_Father"]))
            chain.Add(n.baseField);
        for (int i = chain.Count - 1; i >= 0; i--)
            world = world.Compose(Affine.FromTrs(chain[i]["m_LocalPosition"], chain[i]["m_LocalRotation"], chain[i]["m_LocalScale"]));
        return world;
    }

    /// <summary>The names of a game object's parents, nearest first.</summary>
    public IEnumerable<string> ParentNames(AssetsFileInstance file, long gameObjectId)
    {
        var transform = ComponentsOf(file, gameObjectId)
            .Cast<AssetExternal?>()
            .FirstOrDefault(c => !c!.Value.baseField["m_LocalPosition"].IsDummy);
        for (var node = transform is { } t ? _manager.GetExtAsset(t.file, t.baseField["m_Father"]) : null;
             node is { } n; node = _manager.GetExtAsset(n.file, n.baseField["m_Father"]))
            if (_manager.GetExtAsset(n.file, n.baseField["m_GameObject"]) is { } go)
                yield return go.baseField["m_Name"].AsString;
    }

    /// <summary>The world position of the first game object with that name.</summary>
    public (double X, double Y, double Z)? WorldPositionOf(string name)
    {
        foreach (var file in _bundle.Files)
            foreach (var info in file.AssetInfos.Where(i => i.TypeId == (int)AssetClassID.GameObject))
                if (_manager.GetBaseField(file, info.PathId)?["m_Name"].AsString == name)
                    return WorldTransformOf(file, info.PathId)?.Translation;
        return null;
    }

    /// <summary>A mesh's vertices and triangle indices, through a component's <c>m_Mesh</c>.</summary>
    public (float[] Vertices, int[] Triangles)? MeshOf(AssetsFileInstance file, AssetTypeValueField component)
    {
        if (Deref(file, component["m_Mesh"]) is not { } mesh
            || Array(mesh.baseField, "m_Vertices") is not { } vertices
            || Array(mesh.baseField, "m_Indices") is not { } indices)
            return null;
        return (vertices.Children.Select(v => v.AsFloat).ToArray(), indices.Children.Select(i => i.AsInt).ToArray());
    }

    /// <summary>The world-space centroid of a component's mesh.</summary>
    public (double, double, double)? MeshCentroidOf(AssetsFileInstance file, AssetTypeValueField component, Affine transform)
    {
        if (MeshOf(file, component) is not { } mesh || mesh.Vertices.Length < 3) return null;
        double x = 0, y = 0, z = 0;
        int n = mesh.Vertices.Length / 3;
        for (int i = 0; i < n; i++)
        {
            var p = transform.Apply(mesh.Vertices[i * 3], mesh.Vertices[i * 3 + 1], mesh.Vertices[i * 3 + 2]);
            x += p.X; y += p.Y; z += p.Z;
        }
        return (x / n, y / n, z / n);
    }

    /// <summary>Follows a reference field.</summary>
    public AssetExternal? Deref(AssetsFileInstance file, AssetTypeValueField pptr) => _manager.GetExtAsset(file, pptr);

    /// <summary>An array field, or null when the field is absent.</summary>
    public static AssetTypeValueField? Array(AssetTypeValueField field, string name) =>
        field[name] is { IsDummy: false } array ? array : null;

    public void Dispose() => _manager.UnloadAll();
}
