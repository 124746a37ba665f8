/*
 * Immutable records that make up one player's scorecard: slot and name, per-hole scores, an
 * int-to-int mulligan map, and nested records for counted stats and live state during the current
 * hole.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

public sealed record ScorecardPlayerCard(
    int Slot,
    string Name,
    IReadOnlyList<ScorecardHoleScore> HoleScores,
    IReadOnlyDictionary<int, int> Mulligans,
    ScorecardPlayerStats Stats,
    ScorecardPlayerState State);

/// <summary>
/// FairwaysHit and FairwayAttempts are kept as raw counts with no computed ratio.
/// </summary>
public sealed record ScorecardPlayerStats(
    int HolesInOne,
    int Albatrosses,
    int Eagles,
    int Birdies,
    int Bogeys,
    int DoubleBogeys,
    int TotalPutts,
    int FairwaysHit,
    int FairwayAttempts,
    int Gir);

public sealed record ScorecardPlayerState(
    bool IsActive,
    bool ShotInProgress,
    bool CurrentHoleComplete,
    int CurrentHoleStrokes,
    double DistanceToPinYards,
    string SurfaceLabel,
    string LastShotText);
