using WelmeTor.Models;
using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// The branded sim-lock disclaimer stage — its GO rules and its form resolution, as the single
/// truth both the witness and the wizard present through.
/// </summary>
public static class SimLockDisclaimerRules
{
    /// <summary>
    /// How long the stage holds before its own release paths close.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(value: 120);

    /// <summary>The accept affordance's label when the profile leaves it unset — the one
    /// button that releases the bay (there is no cancel rung to gate).</summary>
    public const string DefaultAcceptLabel = "Continue";

    /// <summary>
    /// The stage gates the bay only for an unclassified or sim-lock reason combined with a
    /// local success or a manual PIN unlock.
    /// </summary>
    public static bool Gates(BookingLockReason reason, UnlockKind kind)
    {
        bool endOrBooking = reason == BookingLockReason.Unknown || reason == BookingLockReason.SimLock;
        bool classicRung = kind == UnlockKind.LocalPbSuccess || kind == UnlockKind.ManualPin;
        return endOrBooking && classicRung;
    }

    /// <summary>
    /// The stage form's content. <see cref="Title"/> and <see cref="Body"/> arrive ALREADY
    /// trimmed; <see cref="Body"/> keeps its one-line paragraph-break discipline (blank
    /// lines separate paragraphs).
    /// </summary>
    public sealed record Page(string? Title, string Body, string AcceptLabel);

    /// <summary>
    /// The wizard/witness form selector: the resolved page when the profile's disclaimer form
    /// is enabled with a non-empty body, else <c>null</c> (the default rendering).
    /// BLANK-BODY GOES UNPRESENTED, never an empty stage.
    /// </summary>
    public static Page? Resolve(SimLockOptions? appearance)
    {
        SimLockDisclaimerOptions? d = appearance?.Disclaimer;
        if (d is not { Enabled: true })
            return null;
        string body = d.Body?.Trim() ?? "";
        if (body.Length == 0)
            return null;
        string? title = d.Title?.Trim();
        string? accept = d.AcceptLabel?.Trim();
        return new Page(
            Title: string.IsNullOrEmpty(title) ? null : title,
            Body: body,
            AcceptLabel: string.IsNullOrEmpty(accept) ? DefaultAcceptLabel : accept);
    }
}
