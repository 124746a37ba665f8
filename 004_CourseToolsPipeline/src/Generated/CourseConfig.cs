using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CourseTools.Pipeline.Generated
{
    #pragma warning disable // Disable all warnings

    [GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public class SourceVersion 
    {
        [JsonConstructor]
        public SourceVersion(string gkdVersion, double gkVersion, string localVersion)
        {
            GkVersion = gkVersion;
            LocalVersion = localVersion;
            GkdVersion = gkdVersion;
        }
    
        [JsonPropertyName("gkVersion")]
        public double GkVersion { get; }
    
        [JsonPropertyName("localVersion")]
        public string LocalVersion { get; }
    
        [JsonPropertyName("gkdVersion")]
        public string GkdVersion { get; }

    }

    [GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public class CourseConfig 
    {
        [JsonConstructor]
        public CourseConfig(int conifInstCount, int decidInstCount, string designer, System.Collections.Generic.IReadOnlyList<DetailTile> detailTiles, GeoMeta geoMeta, bool hasBuildings, bool hasGeo, bool hasWater, System.Collections.Generic.IReadOnlyList<LineDesc> hazardDescs, double markerScale, System.Collections.Generic.IReadOnlyList<LineDesc> oobDescs, SourceVersion sourceVersion, System.Collections.Generic.IReadOnlyList<double> sunDir, System.Collections.Generic.IReadOnlyDictionary<string, string> teeColors, int terrainCols, System.Collections.Generic.IReadOnlyList<double> terrainExtent, double terrainHMax, double terrainHMin, double terrainLiftM, int terrainRows, double terrainZFactor, string title, int waterIdxCount, int waterVertBytes, int? webglRenderFormatVersion, int webglViewerVersion, double worldCX, double worldCY, double worldH, double worldW, double worldXMax, double worldXMin, double worldZMax, double worldZMin)
        {
            WebglViewerVersion = webglViewerVersion;
            WebglRenderFormatVersion = webglRenderFormatVersion;
            Title = title;
            Designer = designer;
            WorldCX = worldCX;
            WorldCY = worldCY;
            WorldW = worldW;
            WorldH = worldH;
            WorldXMin = worldXMin;
            WorldXMax = worldXMax;
            WorldZMin = worldZMin;
            WorldZMax = worldZMax;
            TerrainRows = terrainRows;
            TerrainCols = terrainCols;
            TerrainExtent = terrainExtent;
            TerrainHMin = terrainHMin;
            TerrainHMax = terrainHMax;
            TerrainZFactor = terrainZFactor;
            TerrainLiftM = terrainLiftM;
            WaterVertBytes = waterVertBytes;
            WaterIdxCount = waterIdxCount;
            HasWater = hasWater;
            HasBuildings = hasBuildings;
            HasGeo = hasGeo;
            DecidInstCount = decidInstCount;
            ConifInstCount = conifInstCount;
            MarkerScale = markerScale;
            HazardDescs = hazardDescs;
            OobDescs = oobDescs;
            TeeColors = teeColors;
            SunDir = sunDir;
            GeoMeta = geoMeta;
            DetailTiles = detailTiles;
            SourceVersion = sourceVersion;
        }
    
        [JsonPropertyName("webglViewerVersion")]
        [Range(1, 2147483647)]
        public int WebglViewerVersion { get; }
    
        [JsonPropertyName("webglRenderFormatVersion")]
        [Range(1, 2147483647)]
        public int? WebglRenderFormatVersion { get; }
    
        [JsonPropertyName("title")]
        [Required(AllowEmptyStrings = true)]
        public string Title { get; }
    
        [JsonPropertyName("designer")]
        [Required(AllowEmptyStrings = true)]
        public string Designer { get; }
    
        [JsonPropertyName("worldCX")]
        public double WorldCX { get; }
    
        [JsonPropertyName("worldCY")]
        public double WorldCY { get; }
    
        [JsonPropertyName("worldW")]
        public double WorldW { get; }
    
        [JsonPropertyName("worldH")]
        public double WorldH { get; }
    
        [JsonPropertyName("worldXMin")]
        public double WorldXMin { get; }
    
        [JsonPropertyName("worldXMax")]
        public double WorldXMax { get; }
    
        [JsonPropertyName("worldZMin")]
        public double WorldZMin { get; }
    
        [JsonPropertyName("worldZMax")]
        public double WorldZMax { get; }
    
        [JsonPropertyName("terrainRows")]
        [Range(0, 2147483647)]
        public int TerrainRows { get; }
    
        [JsonPropertyName("terrainCols")]
        [Range(0, 2147483647)]
        public int TerrainCols { get; }
    
        [JsonPropertyName("terrainExtent")]
        [Required]
        [MinLength(4)]
        [MaxLength(4)]
        public System.Collections.Generic.IReadOnlyList<double> TerrainExtent { get; }
    
        [JsonPropertyName("terrainHMin")]
        public double TerrainHMin { get; }
    
        [JsonPropertyName("terrainHMax")]
        public double TerrainHMax { get; }
    
        [JsonPropertyName("terrainZFactor")]
        public double TerrainZFactor { get; }
    
        [JsonPropertyName("terrainLiftM")]
        public double TerrainLiftM { get; }
    
        [JsonPropertyName("waterVertBytes")]
        [Range(0, 2147483647)]
        public int WaterVertBytes { get; }
    
        [JsonPropertyName("waterIdxCount")]
        [Range(0, 2147483647)]
        public int WaterIdxCount { get; }
    
        [JsonPropertyName("hasWater")]
        public bool HasWater { get; }
    
        [JsonPropertyName("hasBuildings")]
        public bool HasBuildings { get; }
    
        [JsonPropertyName("hasGeo")]
        public bool HasGeo { get; }
    
        [JsonPropertyName("decidInstCount")]
        [Range(0, 2147483647)]
        public int DecidInstCount { get; }
    
        [JsonPropertyName("conifInstCount")]
        [Range(0, 2147483647)]
        public int ConifInstCount { get; }
    
        [JsonPropertyName("markerScale")]
        public double MarkerScale { get; }
    
        [JsonPropertyName("hazardDescs")]
        [Required]
        public System.Collections.Generic.IReadOnlyList<LineDesc> HazardDescs { get; }
    
        [JsonPropertyName("oobDescs")]
        [Required]
        public System.Collections.Generic.IReadOnlyList<LineDesc> OobDescs { get; }
    
        [JsonPropertyName("teeColors")]
        [Required]
        public System.Collections.Generic.IReadOnlyDictionary<string, string> TeeColors { get; }
    
        [JsonPropertyName("sunDir")]
        [Required]
        [MinLength(3)]
        [MaxLength(3)]
        public System.Collections.Generic.IReadOnlyList<double> SunDir { get; }
    
        [JsonPropertyName("geoMeta")]
        [Required]
        public GeoMeta GeoMeta { get; }
    
        [JsonPropertyName("detailTiles")]
        public System.Collections.Generic.IReadOnlyList<DetailTile> DetailTiles { get; }
    
        [JsonPropertyName("sourceVersion")]
        public SourceVersion SourceVersion { get; }

    }

    [GeneratedCode("NJsonSchema", "11.1.0.0 (Newtonsoft.Json v13.0.0.0)")]
    public class Hole 
    {
        [JsonConstructor]
        public Hole(System.Collections.Generic.IReadOnlyList<Position> position, Position longestTee, string number, string par, System.Collections.Generic.IReadOnlyDictionary<string, Position> pins, System.Collections.Generic.IReadOnlyDictionary<string, double> teeDistances, System.Collections.Generic.IReadOnlyDictionary<string, Position> tees)
        {
            Number = number;
            Par = par;
            Tees = tees;
            TeeDistances = teeDistances;
            LongestTee = longestTee;
            Position = position;
            Pins = pins;
        }
    
        [JsonPropertyName("number")]
        [Required(AllowEmptyStrings = true)]
        public string Number { get; }
    
        [JsonPropertyName("par")]
        [Required(AllowEmptyStrings = true)]
        public string Par { get; }
    
        [JsonPropertyName("tees")]
        [Required]
        public System.Collections.Generic.IReadOnlyDictionary<string, Position> Tees { get; }
    
        [JsonPropertyName("teeDistances")]
        public System.Collections.Generic.IReadOnlyDictionary<string, double> TeeDistances { get; }
    
        [JsonPropertyName("longestTee")]
        [MinLength(2)]
        public Position LongestTee { get; }
    
        [JsonPropertyName("aimPoints")]
        [Required]
        public System.Collections.Generic.IReadOnlyList<Position> Position { get; }
    
        [JsonPropertyName("pins")]
        [Required]
        public System.Collections.Generic.IReadOnlyDictionary<string, Position> Pins { get; }

    }
}
