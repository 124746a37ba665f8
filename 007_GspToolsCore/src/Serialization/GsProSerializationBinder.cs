using System.Reflection;
using System.Runtime.Serialization;

namespace GspTools.Core.Serialization;

/// <summary>
/// Restricts BinaryFormatter deserialization of GSPro's .dat files to the
/// known, named types that GSPro itself writes there (GameSettings,
/// GameData, PlayerData, GraphicsData, DataPanelsSetting), arrays of those,
/// and System.String/System.Guid; any other type is refused.
///
/// Stream records claiming GSPro's assembly bind to this port's
/// identically-named type by name alone, and on save those types are
/// written back under GSPro's assembly name.
/// </summary>
public class GsProSerializationBinder : SerializationBinder
{
    private const string GsProAssemblyName = "Assembly-CSharp, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";

    private static readonly Dictionary<string, Type> TypeMap = new()
    {
        ["GameSettings"] = typeof(Models.GameSettings),
        ["GameData"] = typeof(Models.GameData),
        ["PlayerData"] = typeof(Models.PlayerData),
        ["GraphicsData"] = typeof(Models.GraphicsData),
        ["DataPanelsSetting"] = typeof(Models.DataPanelsSetting),
    };

    private static readonly Dictionary<Type, string> ReverseTypeMap = new()
    {
        [typeof(Models.GameSettings)] = "GameSettings",
        [typeof(Models.GameData)] = "GameData",
        [typeof(Models.PlayerData)] = "PlayerData",
        [typeof(Models.GraphicsData)] = "GraphicsData",
        [typeof(Models.DataPanelsSetting)] = "DataPanelsSetting",
    };

    public override Type BindToType(string assemblyName, string typeName)
    {
        // The same type names exist inside GSPro's assembly and this
        // port's own Models namespace, so we match on name alone.
        if (TypeMap.TryGetValue(typeName, out var type))
            return type;

        // Arrays of a known type.
        if (typeName.EndsWith("[]", StringComparison.Ordinal) &&
            TypeMap.TryGetValue(typeName[..^2], out var elementType))
            return elementType.MakeArrayType();

        // BCL value types the stream itself carries (string keys/values,
        // Guid).
        if (typeName == "System.String")
            return typeof(string);
        if (typeName == "System.Guid")
            return typeof(Guid);

        throw new SerializationException(
            $"Refusing to deserialize unexpected type '{typeName}' (assembly '{assemblyName}') — not a GSPro settings type.");
    }

    public override void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        if (ReverseTypeMap.TryGetValue(serializedType, out var name))
        {
            assemblyName = GsProAssemblyName;
            typeName = name;
        }
        else
        {
            assemblyName = null;
            typeName = null;
        }
    }
}
