using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;


#nullable enable warnings
#pragma warning disable // Disable all warnings

namespace CourseTools.Pipeline.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public partial class LineDesc
    {
        [System.Text.Json.Serialization.JsonConstructor]
        public LineDesc(int count, int offset)
        {
            Offset = offset;
            Count = count;
        }
        
        [System.Text.Json.Serialization.JsonPropertyName("offset")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int Offset { get; }

        [System.Text.Json.Serialization.JsonPropertyName("count")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int Count { get; }
    }
}
