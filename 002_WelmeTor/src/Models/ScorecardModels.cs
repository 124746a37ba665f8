using System.Text.Json.Serialization;

namespace WelmeTor.Models;

/// <summary>The game configuration the PGA-style scorecard shows: game mode,
/// resolved tee and the game's settings labels. Every field is a
/// ready-to-render string — blank when there is no value (the scorecard then
/// simply omits the item).</summary>
public sealed record ScorecardSettings(
    string GameMode,
    string TeesLabel,
    string Wind,
    string Stimp,
    string Putting,
    string Pins,
    string FairwayFirmness,
    string GreenFirmness,
    string Gimmies,
    string Elevation);

/// <summary>One hole's metadata for the PGA-style scorecard: par, stroke
/// index and distance in yards.</summary>
public sealed record ScorecardHole(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("par")] int Par,
    [property: JsonPropertyName("strokeIndex")] int StrokeIndex,
    [property: JsonPropertyName("distanceYards")] double? DistanceYards);

/// <summary>One player's derived score for a completed-or-in-progress hole:
/// raw strokes plus par plus the over/under-par delta, and whether the hole
/// is complete.</summary>
public sealed record ScorecardHoleScore(
    [property: JsonPropertyName("hole")] int Hole,
    [property: JsonPropertyName("strokes")] int Strokes,
    [property: JsonPropertyName("par")] int Par,
    [property: JsonPropertyName("vsPar")] int? VsPar,
    [property: JsonPropertyName("completed")] bool Completed);
