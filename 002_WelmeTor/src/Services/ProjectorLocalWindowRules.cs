using WelmeTor.Services.Projector;

namespace WelmeTor.Services;

/// <summary>
/// Whether a projector window opened at this bay still stands against the web's standing
/// answer, and the answer it gives while it does. Pure: every instant is an argument.
/// </summary>
public static class ProjectorLocalWindowRules
{
    /// <summary>The end of a window that names no time of its own.</summary>
    public static readonly TimeSpan Backstop = TimeSpan.FromDays(7);

    public static LocalWindowVerdict Judge(ProjectorLocalWindow window, ProjectorDesiredInfo? answer,
        DateTime serverNowUtc, int? currentBookingId)
    {
        if (serverNowUtc >= window.ExpiresUtc) return LocalWindowVerdict.Expired;

        if (answer is not null)
        {
            var now = ProjectorStandingAnswerRules.Resolve(answer, serverNowUtc);
            if (answer.ActionId == window.Id || now.ActionId == window.Id
                || answer.Changes.Any(c => c.ActionId == window.Id))
                return LocalWindowVerdict.Recorded;
            // A person's answer set at the portal after the window opened replaces it.
            if (now.Asked && now.ActionId is not null
                && answer.SinceUtc is DateTime since && since > window.OpenedUtc)
                return LocalWindowVerdict.Replaced;
        }

        bool otherBooking = currentBookingId is int id && id != window.BookingId;
        return window.Mode switch
        {
            ProjectorWindowCardRules.ThisBooking when currentBookingId != window.BookingId => LocalWindowVerdict.Expired,
            ProjectorWindowCardRules.NextBooking when otherBooking => LocalWindowVerdict.Expired,
            "set_time" when otherBooking && window.YieldsToBooking != false => LocalWindowVerdict.Expired,
            _ => LocalWindowVerdict.Stands,
        };
    }

    /// <summary>The answer a standing window gives: the power it holds, asked by a person.</summary>
    public static ProjectorAnswerNow AsAnswer(ProjectorLocalWindow window)
        => new(window.On ? ProjectorAnswerPower.On : ProjectorAnswerPower.Off,
            "manual", window.BookingId, window.Id, null);

    /// <summary>The wire context of the window's opened event.</summary>
    public static Dictionary<string, object?> OpenedContext(ProjectorLocalWindow window)
    {
        var context = new Dictionary<string, object?>
        {
            ["action_id"] = window.Id,
            ["power"] = window.On ? "on" : "off",
            ["mode"] = window.Mode,
            ["expires_at"] = WireTime.Iso(window.ExpiresUtc),
        };
        if (window.YieldsToBooking is { } yields) context["yields_to_booking"] = yields;
        return context;
    }
}
