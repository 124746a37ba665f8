using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;


#nullable enable warnings
#pragma warning disable // Disable all warnings

namespace CourseTools.Pipeline.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public partial class DetailTile
    {
        [System.Text.Json.Serialization.JsonConstructor]
        public DetailTile(int cols, System.Collections.Generic.IReadOnlyList<double> extent, double hMax, double hMin, System.Collections.Generic.IReadOnlyList<int> holes, int length, int offset, System.Collections.Generic.IReadOnlyList<int> parts, int rows, int tx, int tz)
        {
            Offset = offset;
            Length = length;
            Parts = parts;
            Tx = tx;
            Tz = tz;
            Extent = extent;
            Rows = rows;
            Cols = cols;
            HMin = hMin;
            HMax = hMax;
            Holes = holes;
        }
        
        [System.Text.Json.Serialization.JsonPropertyName("offset")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int Offset { get; }

        [System.Text.Json.Serialization.JsonPropertyName("length")]
        [System.ComponentModel.DataAnnotations.Range(0, 2147483647)]
        public int Length { get; }

        [System.Text.Json.Serialization.JsonPropertyName("parts")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MinLength(4)]
        [System.ComponentModel.DataAnnotations.MaxLength(4)]
        public System.Collections.Generic.IReadOnlyList<int> Parts { get; }

        [System.Text.Json.Serialization.JsonPropertyName("tx")]
        public int Tx { get; }

        [System.Text.Json.Serialization.JsonPropertyName("tz")]
        public int Tz { get; }

        [System.Text.Json.Serialization.JsonPropertyName("extent")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MinLength(4)]
        [System.ComponentModel.DataAnnotations.MaxLength(4)]
        public System.Collections.Generic.IReadOnlyList<double> Extent { get; }

        [System.Text.Json.Serialization.JsonPropertyName("rows")]
        [System.ComponentModel.DataAnnotations.Range(2, 2147483647)]
        public int Rows { get; }

        [System.Text.Json.Serialization.JsonPropertyName("cols")]
        [System.ComponentModel.DataAnnotations.Range(2, 2147483647)]
        public int Cols { get; }

        [System.Text.Json.Serialization.JsonPropertyName("hMin")]
        public double HMin { get; }

        [System.Text.Json.Serialization.JsonPropertyName("hMax")]
        public double HMax { get; }

        [System.Text.Json.Serialization.JsonPropertyName("holes")]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.IReadOnlyList<int> Holes { get; }
    }
}
