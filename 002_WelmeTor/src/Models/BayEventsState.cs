using System;

namespace WelmeTor.Models;

/// <summary>Result of a command evaluation, with an optional follow-up action.</summary>
public record ProcessCommandOutcome(bool Ok, string? Error = null, Action? AfterReported = null);

/// <summary>BAY_EVENTS advertisement state.</summary>
public record BayEventsAdvertisement(bool Enabled);

/// <summary>One pending lock command.</summary>
public record PendingLockCommand(
    string RequestId,
    string Action,
    string Message,
    RemoteLockActions? Actions = null,
    string? Purpose = null);

/// <summary>Optional component-scoped lock actions.</summary>
public record RemoteLockActions(bool? Projector, bool? Simulator, bool? LaunchMonitor);

/// <summary>One pending update action.</summary>
public record PendingUpdateCommand(
    string RequestId,
    string Action,
    string? TargetVersion,
    DateTime? DeadlineAtUtc,
    string? Note);

/// <summary>Automatic update rollout policy.</summary>
public record AutoUpdatePolicy(
    bool Enabled,
    string? TargetVersion,
    DateTime? DeadlineAtUtc,
    int? DeadlineDays);
