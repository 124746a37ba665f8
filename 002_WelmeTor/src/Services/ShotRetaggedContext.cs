/*
 * Immutable record holding a shot's ID, new matched rules, player and hole position; PlayerSlot
 * defaults to null.
 */
using System.Collections.Generic;

namespace WelmeTor.Services;

public sealed record ShotRetaggedContext(
    string ShotId,
    IReadOnlyList<string> NewMatchedRules,
    string Player,
    int Hole,
    int HoleShot,
    int? PlayerSlot = null);
