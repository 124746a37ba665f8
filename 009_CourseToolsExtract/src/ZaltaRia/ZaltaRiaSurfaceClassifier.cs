using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using CourseTools.Core;

namespace CourseTools.Extract.ZaltaRia;

/// <summary>
/// X-Golf authoring conventions. Colliders are classified by object name: only the play layers
/// (0 Default and 4 Water) are read unless all layers are requested, LOD copies and markers are
/// skipped, and the remaining names map to surfaces by their authoring tokens.
/// </summary>
public sealed class ZaltaRiaSurfaceClassifier : ISurfaceClassifier
{
    private readonly bool _allLayers;

    public string Source => "x-golf";
    public bool UsesMeshCanopyPass => false;

    /// <summary>
    /// Terrain is sampled at a 4 m cell over at most 8 km, with no more than 513 grid samples.
    /// </summary>
    public TerrainProfile Terrain { get; } = new()
    {
        HeightsAreXMajor = false,
        MaxExtentMeters = 8000f,
        FloorBandMeters = 50f,
        TargetCellMeters = 4f,
        MaxGridSamples = 513,
        TranslationOnly = true,
        EmitTreeInstances = true,
    };

    public ZaltaRiaSurfaceClassifier(bool allLayers = false, bool sceneryAsBuildings = false)
    {
        _allLayers = allLayers;
        Props = new PropProfile
        {
            Enabled = true,
            BuildingMarginMeters = 600f,
            // An ocean or horizon card keeps some vertex inside the 600 m margin from the play area,
            // so its span is what sets it apart. Trees and rocks span well under this.
            MaxSpanMeters = 800f,
            SceneryContainersAreBuildings = sceneryAsBuildings,
            SceneryContainerPattern = "^(\\d\\dH_)?BLD\\d*$",
        };
    }

    public PropProfile Props { get; }

    public PropKind ClassifyProp(in PropSubject subject)
    {
        string name = subject.Label ?? string.Empty;
        string materials = subject.MaterialNames ?? string.Empty;

        if (CanopyTokens.IsMatch(name)) return PropKind.Canopy;
        // Names win over materials; anything inside a scenery container counts as a building.
        if (BuildingTokens.IsMatch(name) || subject.InSceneryContainer) return PropKind.Building;

        if (MaterialCanopy.IsMatch(materials)) return PropKind.Canopy;
        if (MaterialBuilding.IsMatch(materials)) return PropKind.Building;

        return PropKind.NotAProp;
    }

    public ColliderVerdict Classify(in ColliderSubject subject)
    {
        string? name = subject.ObjectName;
        if (string.IsNullOrEmpty(name)) return ColliderVerdict.Unnamed();

        if (!_allLayers && !PlayLayers.AsSpan().Contains(subject.Layer)) return ColliderVerdict.Skip(name, $"layer {subject.Layer}");

        if (SkipLod.IsMatch(name)) return ColliderVerdict.Skip(name, "LOD>0");

        foreach ((string token, string reason) in SkipTokens)
        {
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase)) return ColliderVerdict.Skip(name, reason);
        }

        foreach ((string token, string builtin) in TerrainMappings)
        {
            if (!name.Contains(token, StringComparison.OrdinalIgnoreCase)) continue;

            if (!TerrainSurface.TryGetValue(builtin, out byte surface)) return ColliderVerdict.Skip(name, "unmapped terrain " + builtin);
            return ColliderVerdict.Emit(surface, name);
        }

        return ColliderVerdict.Unclassified(name);
    }

    // Colliders on other layers are skipped unless all layers are requested.
    private static readonly int[] PlayLayers = [0, 4];
    private static readonly Regex SkipLod = new("_LOD[1-9]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly (string Token, string Reason)[] SkipTokens =
    [
        ("JOB", "below-course catch plane"),
        ("OBP", "OB post"),
        ("TMK", "tee marker"),
        ("HCAP", "hole cap"),
    ];

    // Matched in order by case-insensitive substring, so FRG_R and GRN_R come before FRG and GRN.
    private static readonly (string Token, string Builtin)[] TerrainMappings =
    [
        ("BKR", "Bunker"),
        ("FRW", "Fairway"),
        ("FWR", "Fairway"),
        ("FRG_R", "FringeRight"),
        ("FRG", "Fringe"),
        ("GRN_R", "GreenRight"),
        ("GRN", "Green"),
        ("HZD", "Hazard"),
        ("OB", "OB"),
        ("ROA", "Road"),
        ("RGH", "Rough"),
        ("TEE", "TeeingGround"),
        ("WAT", "Water"),
        ("WAL", "Water"),
        ("WAU", "Water"),
        ("HCUP", "HoleCup"),
        ("__Pin", "HoleCup"),
    ];

    private static readonly Dictionary<string, byte> TerrainSurface = new(System.StringComparer.Ordinal)
    {
        ["Bunker"] = (byte)SurfaceId.Bunker,
        ["Fairway"] = (byte)SurfaceId.Fairway,
        ["Fringe"] = (byte)SurfaceId.Fringe,
        ["FringeRight"] = (byte)SurfaceId.Fringe,
        ["Green"] = (byte)SurfaceId.Green,
        ["GreenRight"] = (byte)SurfaceId.Green,
        ["Hazard"] = (byte)SurfaceId.Hazard,
        ["HoleCup"] = (byte)SurfaceId.HoleCup,
        ["OB"] = (byte)SurfaceId.OutOfBounds,
        ["Road"] = (byte)SurfaceId.Road,
        ["Rough"] = (byte)SurfaceId.Rough,
        ["TeeingGround"] = (byte)SurfaceId.Teeing,
        ["Water"] = (byte)SurfaceId.Water,
    };

    private static readonly Regex CanopyTokens = new(
        "tree|pine|palm|oak|fir\\b|cypress|cedar|maple|birch|willow|conifer|spruce|bush|shrub|leaf|leaves|canopy|forest|cactus|eucalyp|poplar|foliage",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BuildingTokens = new(
        "cityblock|build|house|hotel|tower|villa|cabin|barn",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MaterialCanopy = new(
        "forest|beech|birch|\\btree|leaf|leaves|bush|shrub|foliage|canopy|pine|palm|oak|cypress|cedar|maple|willow|spruce",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MaterialBuilding = new(
        "house|roof|molding|brick|building|window|door|wall",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    ColliderVerdict ISurfaceClassifier.Classify(in ColliderSubject subject) => Classify(in subject);
    PropKind ISurfaceClassifier.ClassifyProp(in PropSubject subject) => ClassifyProp(in subject);
}
