// Stand-in for AssetsTools.NET's AssetsManager/AssetsFileInstance/AssetClassID (the package is not
// served, and the engine's binary asset-bundle format belongs to the host engine). A bundle here
// is a JSON scene file:
//   {"files":[{"assets":[{"pathId":1,"classId":1,"fields":{...}}]}]}
// where a reference between assets is {"m_FileID":n,"m_PathID":id} (m_FileID 0 = same file,
// n = the n-th file of the bundle, 1-based).
using System.Text.Json;

namespace AssetsTools.NET.Extra;

/// <summary>The engine's class ids of the assets that are read.</summary>
public enum AssetClassID
{
    GameObject = 1,
    MeshFilter = 33,
    MeshCollider = 64,
    MonoBehaviour = 114,
    Terrain = 218,
}

/// <summary>One asset's header: its id and class.</summary>
public sealed record AssetFileInfo(long PathId, int TypeId);

/// <summary>A handle on one assets file of a bundle.</summary>
public sealed class AssetsFileInstance
{
    internal AssetsFileInstance(BundleFileInstance bundle, Dictionary<long, (int TypeId, JsonElement Fields)> assets)
    {
        Bundle = bundle;
        Assets = assets;
    }

    internal BundleFileInstance Bundle { get; }
    internal Dictionary<long, (int TypeId, JsonElement Fields)> Assets { get; }

    public IEnumerable<AssetFileInfo> AssetInfos => Assets.Select(a => new AssetFileInfo(a.Key, a.Value.TypeId));
}

/// <summary>A loaded bundle and its assets files.</summary>
public sealed class BundleFileInstance
{
    internal JsonDocument? Document;
    public List<AssetsFileInstance> Files { get; } = [];
}

/// <summary>A resolved reference: the file that holds the asset and its base field.</summary>
public struct AssetExternal
{
    public AssetsFileInstance file;
    public AssetTypeValueField baseField;
}

/// <summary>Loads bundles and resolves assets and references.</summary>
public sealed class AssetsManager
{
    private readonly List<BundleFileInstance> _bundles = [];

    public BundleFileInstance LoadBundleFile(string path)
    {
        var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var bundle = new BundleFileInstance { Document = doc };
        foreach (var file in doc.RootElement.GetProperty("files").EnumerateArray())
        {
            var assets = new Dictionary<long, (int, JsonElement)>();
            foreach (var asset in file.GetProperty("assets").EnumerateArray())
                assets[asset.GetProperty("pathId").GetInt64()] = (asset.GetProperty("classId").GetInt32(), asset.GetProperty("fields"));
            bundle.Files.Add(new AssetsFileInstance(bundle, assets));
        }
        _bundles.Add(bundle);
        return bundle;
    }

    public AssetTypeValueField? GetBaseField(AssetsFileInstance file, long pathId) =>
        file.Assets.TryGetValue(pathId, out var asset) ? new AssetTypeValueField(asset.Fields) : null;

    /// <summary>Follows a reference field; null for a null or dangling reference.</summary>
    public AssetExternal? GetExtAsset(AssetsFileInstance file, AssetTypeValueField pptr)
    {
        if (pptr.IsDummy) return null;
        int fileId = pptr["m_FileID"].AsInt;
        long pathId = pptr["m_PathID"].AsLong;
        if (pathId == 0) return null;
        var target = fileId == 0 ? file : fileId <= file.Bundle.Files.Count ? file.Bundle.Files[fileId - 1] : null;
        if (target is null || GetBaseField(target, pathId) is not { } field) return null;
        return new AssetExternal { file = target, baseField = field };
    }

    public void UnloadAll()
    {
        foreach (var bundle in _bundles) bundle.Document?.Dispose();
        _bundles.Clear();
    }
}
