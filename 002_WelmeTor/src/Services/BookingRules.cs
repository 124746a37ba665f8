using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// The player names a booking allows, plus a number of wildcard slots.
/// </summary>
public sealed record BookingRules(int BookingId, IReadOnlyList<string> AllowedPlayerNames, int WildcardSlots = 0);

/// <summary>
/// Players found outside a booking's rules, and the stage at which they were found.
/// </summary>
public sealed record BookingViolationArgs(int BookingId, IReadOnlyList<string> Unauthorized, string Stage);
