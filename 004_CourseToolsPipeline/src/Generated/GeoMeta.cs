using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CourseTools.Pipeline.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public partial class GeoMeta
    {
        [System.Text.Json.Serialization.JsonConstructor]
        public GeoMeta(int idxBytes, System.Collections.Generic.IReadOnlyList<GeoLayer> layers, int vertBytes)
        {
            Layers = layers;
            VertBytes = vertBytes;
            IdxBytes = idxBytes;
        }
        
        [System.Text.Json.Serialization.JsonPropertyName("layers")]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.IReadOnlyList<GeoLayer> Layers { get; }

        [System.Text.Json.Serialization.JsonPropertyName("vertBytes")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int VertBytes { get; }

        [System.Text.Json.Serialization.JsonPropertyName("idxBytes")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int IdxBytes { get; }
    }
}
