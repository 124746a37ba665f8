/*
 * Builds the staff-facing text for turning the Windows desktop back on for a while: the card,
 * entry label, button and summary for a chosen end time, and the status tile for a bay. End times
 * are formatted by StandDownPageRules.EndText from the UTC now and local offset the caller passes
 * in, so all wording follows those arguments.
 */
namespace WelmeTor.Services;

public static class DesktopWindowText
{
    public const int PreselectedMinutes = 60;

    public const string CardTitle = "Open the Windows desktop";

    public const string CardLine = "For maintenance. It closes again by itself; no booking, lock or unlock changes it.";

    public static string EntryTitle(bool endTime) => endTime ? "Windows desktop on until" : "Windows desktop on for";

    public static string Button(DateTime? endUtc, DateTime nowUtc, TimeSpan localOffset) => endUtc is { } end
        ? "Open until " + StandDownPageRules.EndText(end, nowUtc, localOffset)
        : "Open";

    public static string Summary(DateTime? endUtc, DateTime nowUtc, TimeSpan localOffset) => endUtc is { } end
        ? $"The taskbar, Start and the desktop come back now and close again at {StandDownPageRules.EndText(end, nowUtc, localOffset)}."
        : "Choose how long the Windows desktop stays on.";

    /// <summary>
    /// Cases are checked in order: option off wins, then a set window end, then Status. Any status
    /// other than held or error, including null, shows Off. Single is true in every case except
    /// option off, and Held is true only when a window end is set.
    /// </summary>
    public static (StaffTileDot Dot, string Value, string Detail, bool Single, bool Held) Tile(
        StaffDesktopFacts f, DateTime nowUtc, TimeSpan localOffset) =>
        !f.Option
            ? (StaffTileDot.Off, "Always on", "This bay does not turn the Windows desktop off.",
                false, false)
        : f.WindowEndsUtc is { } end
            ? (StaffTileDot.Warn, "On", "Open until " + StandDownPageRules.EndText(end, nowUtc, localOffset) + ", then it closes again.",
                true, true)
        : f.Status switch
        {
            "held" => (StaffTileDot.Warn, "On",
                "On while WelmeTor is stood down. It closes again when the stand-down ends.", true, false),
            "error" => (StaffTileDot.Bad, "Problem",
                f.Detail ?? "The Windows desktop could not be turned off.", true, false),
            _ => (StaffTileDot.Good, "Off", "The taskbar, Start and the desktop are closed on this bay.", true, false)
        };
    /// <summary>
    /// Durations offered in minutes; PreselectedMinutes, 60, is among them.
    /// </summary>
    public static readonly int[] PresetMinutes = { 30, 60, 120, 240 };
}
