using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>
/// The facts a staff control panel is built from: the bay, its pending update,
/// the stand-down section, the projector's inputs and options, and the lock and
/// unlock offers.
/// </summary>
/// <remarks>
/// <para><b>A sibling of <see cref="KioskControlsFacts"/>, not a copy of it.</b>
/// Those are the kiosk's values; these are the operator's own, and they are
/// allowed to differ. This set also carries the <b>stand-down</b> section and
/// the <b>lock this bay</b> offer.</para>
/// <para><b>Pure data</b>: no WPF, no I/O.</para>
/// <para><see cref="Restart"/> is a factory, not an instance, so each control
/// row gets its own offer.</para>
/// </remarks>
public sealed record StaffControlsFacts(
    string BayName,
    string? UpdateVersion,
    StandDownPageRules.Offer? StandDownOffer,
    StandDownState StandDown,
    IReadOnlyList<(string Uri, string Label)> ProjectorInputs,
    bool ProjectorSupportsRestart,
    bool ProjectorFollows = false,
    bool ProjectorHeld = false,
    LockBayOffer? LockOffer = null,
    StaffUnlockOptionsRules.Offer? UnlockOffer = null,
    string? UpdateCaption = null,
    bool UpdateEnabled = true,
    Func<AppRestartScope, AppRestartOffer>? Restart = null);
