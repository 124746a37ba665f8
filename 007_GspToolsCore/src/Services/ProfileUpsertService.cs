/*
 * Declares immutable records that carry sync counts and messages, the player fields for an upsert,
 * an upsert's outcome and slot index, and profile summaries.
 */
using System.Text.Json;
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public record SyncResult(int Added, int Skipped, IReadOnlyList<string> Messages);

/// <summary>
/// Only Name is required; every other player field defaults to null.
/// </summary>
public record PlayerUpsert(
    string Name,
    long? Uid = null,
    decimal? Handicap = null,
    string? TeeLabel = null,
    string? Handedness = null);

public record UpsertResult(UpsertOutcome Outcome, int SlotIndex, IReadOnlyList<string> Messages);

public record ProfileSummary(string Name, string Description, DateTime Date, int FieldCount);
