// Stand-in for AssetsTools.NET's AssetTypeValueField (the package is not served). A field of a
// deserialized asset, read from the stand-in's JSON scene file (see AssetsFileInstance.cs).
using System.Text.Json;

namespace AssetsTools.NET;

public sealed class AssetTypeValueField
{
    private static readonly AssetTypeValueField Dummy = new(default, true);
    private readonly JsonElement _value;
    private List<AssetTypeValueField>? _children;

    internal AssetTypeValueField(JsonElement value, bool isDummy = false)
    {
        _value = value;
        IsDummy = isDummy;
    }

    /// <summary>True for a field that the asset does not have.</summary>
    public bool IsDummy { get; }

    /// <summary>The named child; a dummy field when there is none.</summary>
    public AssetTypeValueField this[string name] =>
        !IsDummy && _value.ValueKind == JsonValueKind.Object && _value.TryGetProperty(name, out var child)
            ? new AssetTypeValueField(child)
            : Dummy;

    /// <summary>The elements of an array field, or the members of an object field.</summary>
    public List<AssetTypeValueField> Children => _children ??= _value.ValueKind switch
    {
        JsonValueKind.Array => _value.EnumerateArray().Select(e => new AssetTypeValueField(e)).ToList(),
        JsonValueKind.Object => _value.EnumerateObject().Select(p => new AssetTypeValueField(p.Value)).ToList(),
        _ => [],
    };

    public float AsFloat => _value.ValueKind == JsonValueKind.Number ? _value.GetSingle() : 0f;
    public double AsDouble => _value.ValueKind == JsonValueKind.Number ? _value.GetDouble() : 0d;
    public int AsInt => _value.ValueKind == JsonValueKind.Number ? _value.GetInt32() : 0;
    public long AsLong => _value.ValueKind == JsonValueKind.Number ? _value.GetInt64() : 0L;
    public string AsString => _value.ValueKind == JsonValueKind.String ? _value.GetString()! : "";
}
