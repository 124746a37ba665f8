using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// Phase A: round context (game, course, players and the current shot).
/// </summary>
public sealed record RoundContext(
    string GameType,
    string CourseName,
    IReadOnlyList<string> PlayerNames,
    string? TriggerReason        = null,
    string? TriggerCode          = null,
    int?    CurrentHole          = null,
    int?    CurrentShotNumber    = null,
    string? ActivePlayerName     = null,
    // Phase D
    string? ShotId               = null,
    int?    GlobalShot           = null,
    IReadOnlyList<string>? MatchedRules = null,
    // Phase E
    string? ShotTitle            = null,
    // Phase F batch 2: active player's roster slot, which identifies the player
    // even where ActivePlayerName is ambiguous.
    int?    ActivePlayerSlot     = null);
