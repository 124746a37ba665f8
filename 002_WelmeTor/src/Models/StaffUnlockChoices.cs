using WelmeTor.Services;

namespace WelmeTor.Models;

/// <summary>
/// What staff chose on <c>ManualUnlockDialog</c>: which screens to open, how
/// long to hold them, and why.
///
/// A record so the dialog's result is comparable and printable.
///
/// <c>Mode</c> is optional and defaults to <see langword="null"/> meaning "do
/// not change the mode".
///
/// <c>ModeOffer</c> is the offer identity the dialog rendered.
/// </summary>
public sealed record StaffUnlockChoices(
    UnlockDuration Duration,
    bool? Projector,
    bool? Simulator,
    bool? LaunchMonitor,
    string Purpose,
    int? LetInBookingId = null,
    StaffModeChoice? Mode = null,
    StaffModeOffer? ModeOffer = null);
