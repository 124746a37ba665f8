using System.Text.Json;

namespace GspTools.Core.Serialization;

/// <summary>
/// Small, strict JsonElement field readers shared by the importers.
/// Field semantics: a missing property, a null value, or a wrongly-typed
/// value all resolve to the caller-supplied default rather than throwing
/// out of a whole-document parse.
/// </summary>
internal static class JsonElementExtensions
{
    /// <summary>Int32, or <paramref name="defaultValue"/> if absent/null/not an integer.</summary>
    internal static int GetInt(this JsonElement el, string prop, int defaultValue = 0)
    {
        if (el.ValueKind != JsonValueKind.Object) return defaultValue;
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i)
            ? i
            : defaultValue;
    }

    /// <summary>
    /// Int32 that stays MISSING (rather than defaulting) — needed where
    /// "absent" and "explicit 0" must mean different things.
    /// </summary>
    internal static int? GetIntOrNull(this JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i)
            ? i
            : null;
    }

    /// <summary>
    /// Int64 (for millisecond timestamps, which overflow Int32).
    /// </summary>
    internal static long GetLong(this JsonElement el, string prop, long defaultValue = 0L)
    {
        if (el.ValueKind != JsonValueKind.Object) return defaultValue;
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var l)
            ? l
            : defaultValue;
    }

    /// <summary>Double — covers both JSON integers and floats.</summary>
    internal static double GetDouble(this JsonElement el, string prop, double defaultValue = 0d)
    {
        if (el.ValueKind != JsonValueKind.Object) return defaultValue;
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : defaultValue;
    }

    /// <summary>String, or <paramref name="defaultValue"/> (default empty)
    /// if absent/null/not a string.</summary>
    internal static string GetStr(this JsonElement el, string prop, string defaultValue = "")
    {
        if (el.ValueKind != JsonValueKind.Object) return defaultValue;
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? defaultValue
            : defaultValue;
    }

    /// <summary>Bool (JSON true/false only).</summary>
    internal static bool GetBool(this JsonElement el, string prop, bool defaultValue = false)
    {
        if (el.ValueKind != JsonValueKind.Object) return defaultValue;
        if (el.TryGetProperty(prop, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    /// <summary>
    /// The raw child element, or null if absent/JSON-null.
    /// </summary>
    internal static JsonElement? GetProp(this JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        return el.TryGetProperty(prop, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    }

    /// <summary>
    /// Iterates a JSON array child; an empty sequence (no exception) if
    /// the array is absent, null, or not actually an array.
    /// </summary>
    internal static IEnumerable<JsonElement> GetArrayOrEmpty(this JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return [];
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
            : Array.Empty<JsonElement>();
    }
}
