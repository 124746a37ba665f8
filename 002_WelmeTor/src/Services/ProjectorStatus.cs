using WelmeTor.Services.Projector;

namespace WelmeTor.Services;

/// <summary>
/// Projector status, a sibling of RadarStatus / SimulatorStatus: the agent-side
/// probe result pushed into the heartbeat extras.projector block.
/// </summary>
/// <param name="Info">Optional hardware info supplied by the state's source.</param>
/// <param name="CommandInFlight">A power-on command is awaiting power-state
/// confirmation.</param>
/// <param name="Health">Reachability of the projector.</param>
public sealed record ProjectorStatus(
    ProjectorPowerState Power,
    string? Host,
    string Protocol,
    int Port,
    DateTime? LastCheckedUtc,
    string? LastError,
    IReadOnlyDictionary<string, string>? Info,
    bool CommandInFlight,
    ProjectorReachability Health);
