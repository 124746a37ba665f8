using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;
using GspTools.Core.Models;
using GspTools.Core.Services;

namespace GspTools.Core.Validation;

/// <summary>
/// JSON deserialization root object for embedded gamedata-fields.json.
/// </summary>
internal class FieldMetadataRoot
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("fields")]
    public List<FieldMetadata> Fields { get; set; } = new();

    [JsonPropertyName("graphics_fields")]
    public List<FieldMetadata> GraphicsFields { get; set; } = new();
}

public class FieldMetadataProvider
{
    private readonly List<FieldMetadata> _fields;
    private readonly Dictionary<string, FieldMetadata> _byName;
    private readonly List<FieldMetadata> _graphicsFields;
    private readonly Dictionary<string, FieldMetadata> _graphicsByName;

    private static readonly Lazy<FieldMetadataProvider> _instance = new(() => new FieldMetadataProvider());
    public static FieldMetadataProvider Instance => _instance.Value;

    /// <summary>
    /// Schema version from the embedded metadata JSON.
    /// </summary>
    public int SchemaVersion { get; }

    public FieldMetadataProvider()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("gamedata-fields.json")
            ?? throw new InvalidOperationException("Embedded resource 'gamedata-fields.json' not found.");

        var root = JsonSerializer.Deserialize<FieldMetadataRoot>(stream)
            ?? throw new InvalidOperationException("Failed to deserialize field metadata.");

        SchemaVersion = root.SchemaVersion;

        _fields = root.Fields;
        _byName = _fields.ToDictionary(f => f.Field);

        _graphicsFields = root.GraphicsFields;
        _graphicsByName = _graphicsFields.ToDictionary(f => f.Field);
    }

    public FieldMetadata? GetField(string fieldName) =>
        _byName.GetValueOrDefault(fieldName);

    public IReadOnlyList<FieldMetadata> GetAllFields() => _fields;

    public FieldMetadata? GetGraphicsField(string fieldName) =>
        _graphicsByName.GetValueOrDefault(fieldName);

    public IReadOnlyList<FieldMetadata> GetAllGraphicsFields() => _graphicsFields;

    /// <summary>
    /// Returns fields for a given panel category.
    /// </summary>
    public IReadOnlyList<FieldMetadata> GetFieldsByPanel(string panel) =>
        _fields.Where(f => f.Panel == panel).ToList();

    /// <summary>
    /// Returns distinct panel names in order of appearance.
    /// </summary>
    public IReadOnlyList<string> GetPanels() =>
        _fields.Select(f => f.Panel).Distinct().ToList();
}

/// <summary>
/// One settings field the server may set: its name on the model, its panel, type and the
/// range or values it may take.
/// </summary>
public class FieldMetadata
{
    [JsonPropertyName("field")]
    public string Field { get; set; } = "";

    [JsonPropertyName("panel")]
    public string Panel { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("range")]
    public double[]? Range { get; set; }

    [JsonPropertyName("range_min")]
    public double? RangeMin { get; set; }

    [JsonPropertyName("range_max")]
    public double? RangeMax { get; set; }

    [JsonPropertyName("values")]
    public Dictionary<string, string> Values { get; set; } = new();

    /// <summary>False for fields the server leaves to the player.</summary>
    [JsonPropertyName("managed")]
    public bool Managed { get; set; } = true;
}
