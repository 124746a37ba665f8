using System;

namespace WelmeTor.Services.Jallelia;

/// <summary>
/// One autostart audit: what the update service found (<see cref="Task"/> is
/// welmetor/elevated/other/absent) and the launcher's own start settings, read at
/// <see cref="CheckedAtUtc"/>. <see cref="Error"/> is set when the service could not be asked.
/// </summary>
public sealed record JalleliaAutostartSnapshot(
    string? Task,
    string? TaskUser,
    int? RunEntries,
    int? StartupShortcuts,
    bool? OpenOnPcStart,
    bool? ThirdPartyAutoLaunch,
    bool? ThirdPartyAutoTerminate,
    string? ThirdPartySoftware,
    DateTime CheckedAtUtc,
    string? Error);
