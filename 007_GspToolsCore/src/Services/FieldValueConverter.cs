using System.Text.Json;

namespace GspTools.Core.Services;

/// <summary>
/// Converts an editor field's value to the CLR type GSPro expects. Values that
/// arrive as a boxed JsonElement are unwrapped by the target type first; all
/// other values go through Convert.ChangeType.
/// </summary>
internal static class FieldValueConverter
{
    public static object? Convert(object? value, Type targetType)
    {
        if (value == null)
            return null;
        if (value is JsonElement je)
        {
            if (targetType == typeof(bool)) return je.GetBoolean();
            if (targetType == typeof(int)) return je.GetInt32();
            if (targetType == typeof(long)) return je.GetInt64();
            if (targetType == typeof(float)) return je.GetSingle();
            if (targetType == typeof(double)) return je.GetDouble();
            if (targetType == typeof(string)) return je.GetString();
            return je.ToString();
        }
        return System.Convert.ChangeType(value, targetType);
    }
}
