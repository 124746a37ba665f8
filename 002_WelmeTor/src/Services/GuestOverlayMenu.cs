using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// The per-shot handicap strokes readout shown in the guest overlay menu.
/// </summary>
/// <param name="Heading">Heading shown above the lines.</param>
/// <param name="Lines">Strokes entries for the active group: name + strokes.</param>
/// <param name="Notice">Optional inline notice shown with the readout.</param>
public sealed record GuestOverlayStrokesSummary(
    string? Heading, IReadOnlyList<GuestOverlayStrokeLine> Lines, string? Notice);

/// <param name="PlayerName">Display label of the player.</param>
/// <param name="Value">Formatted strokes value.</param>
public sealed record GuestOverlayStrokeLine(string PlayerName, string Value);

/// <summary>
/// State for the guest overlay menu: which items are enabled, plus the labels
/// and reasons shown alongside them.
/// </summary>
public sealed record GuestOverlayMenuState(
    bool CanViewLast,
    bool CanShowScorecard,
    bool CanIdentifyPlayers,
    bool CanRestartConnect,
    GuestOverlayStrokesSummary? Strokes = null,
    string? ConnectWindowLabel = null,
    string? JalleliaWindowLabel = null,
    bool CanBringGsproToFront = false,
    bool CanSwitchMode = false,
    string? ModeNow = null,
    string? ModeWhyNot = null,
    bool CanRestartApps = false,
    string? RestartWhyNot = null);
