/*
 * Immutable records for build tasks: the task's status, priority, attempt counts and optional
 * lease expiry, a claimed task carrying a JSON bundle, and a result wrapper.
 */
using System.Text.Json;

namespace WelmeTor.Models;

public record BuildTask(
    string Id,
    string Type,
    string Status,
    int Priority,
    int? FacilityId,
    int Attempts,
    int MaxAttempts,
    DateTime? LeaseExpiresAtUtc);

/// <summary>
/// Bundle is held as a raw System.Text.Json element rather than a typed model.
/// </summary>
public record ClaimedBuildTask(
    BuildTask Task,
    JsonElement Bundle);

public record BuildTaskResult(
    bool Success,
    string Error,
    ClaimedBuildTask? Claim = null);
