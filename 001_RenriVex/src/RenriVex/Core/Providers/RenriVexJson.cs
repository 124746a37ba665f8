/*
 * Each call returns new JSON options that indent output and leave HTML-sensitive and non-ASCII
 * characters unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriVex.Core.Models;

namespace RenriVex.Core.Providers;

public static class RenriVexJson
{
    public static JsonSerializerOptions CreateDefaultOptions()
    {
        // The default value is General, so property names stay as declared.
        var defaults = new JsonSerializerDefaults();

        var options = new JsonSerializerOptions(defaults)
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        return options;
    }
}
