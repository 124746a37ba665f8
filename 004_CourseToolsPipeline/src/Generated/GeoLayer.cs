/*
 * Holds one ground layer read from JSON: a name, a kind, a colour as a list of numbers, and the
 * offset and count of its range in an index stream. The JSON constructor sets every property once,
 * and with getters only a layer stays fixed after reading.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CourseTools.Pipeline.Generated
{
    #pragma warning disable // Disable all warnings

    /// <summary>One ground layer of geo.bin: its colour and its range of the index stream.</summary>
    public partial class GeoLayer
    {
        /// <summary>
        /// System.Text.Json binds each constructor parameter to the property of the same name.
        /// </summary>
        [JsonConstructor]
        public GeoLayer(IReadOnlyList<double> Color, int IdxCount, int IdxOffset, string Name, string Kind)
        {
            this.Color = Color;
            this.IdxCount = IdxCount;
            this.IdxOffset = IdxOffset;
            this.Name = Name;
            this.Kind = Kind;
        }

        [JsonPropertyName("name")]
        public string Name { get; }

        [JsonPropertyName("kind")]
        public string Kind { get; }

        [JsonPropertyName("color")]
        public IReadOnlyList<double> Color { get; }

        [JsonPropertyName("idxOffset")]
        public int IdxOffset { get; }

        [JsonPropertyName("idxCount")]
        public int IdxCount { get; }
    }
}
