using System;

namespace WelmeTor.Services;

/// <summary>
/// Observed facts about the projector, as shown on the stand-down card.
/// </summary>
public sealed record StaffProjectorFacts(
    bool Configured,
    bool Driven,
    StaffProjectorPower Power,
    string Source,
    bool Busy,
    bool Reachable,
    string LastError,
    bool StoodDown,
    string StoodDownUntil,
    bool Follows = false,
    bool Held = false,
    bool HeldOn = false,
    DateTime? HeldUntilUtc = null,
    WindowOwner Owner = WindowOwner.Bookings);

/// <summary>
/// Observed facts about one stand-down-capable application, one record per row.
/// </summary>
public sealed record StaffAppFacts(
    string Name,
    string RunningWord,
    bool Present,
    bool Managed,
    bool Running,
    bool Busy,
    bool StoodDown,
    string StoodDownUntil,
    bool CanBringToFront,
    int Copies = 0,
    int HelperCopies = 0,
    string ModeName = null,
    bool ModeCanChange = false,
    bool ModeBlockedByStandDown = false,
    bool CanRestart = false);
