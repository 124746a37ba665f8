using System;

namespace WelmeTor.Services;

/// <summary>
/// The plain sim-lock and booking facts a staff surface renders for a bay.
/// </summary>
/// <param name="SimLockEnabled">Whether the sim lock is enabled.</param>
/// <param name="SimLockStoodDown">Whether the sim lock is stood down.</param>
/// <param name="StoodDownUntil">Text describing the stand-down, if any.</param>
/// <param name="BookingStartUtc">The current booking's start, if any.</param>
/// <param name="BookingEndUtc">The current booking's end, if any.</param>
/// <param name="StandingUnlock">Text describing a standing unlock, if any.</param>
/// <param name="StandingUnlockEndsUtc">When the standing unlock ends, if any.</param>
public sealed record StaffBayFacts(
    bool SimLockEnabled,
    bool SimLockStoodDown,
    string? StoodDownUntil,
    DateTime? BookingStartUtc,
    DateTime? BookingEndUtc,
    string? StandingUnlock,
    DateTime? StandingUnlockEndsUtc);
