using WelmeTor.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelmeTor.Controls;

/// <summary>
/// The chips of the console's ladder and the staff's broadcast strip (11.22): the session's labeled
/// lengths as orange-on-black chips at the channel's 0.74 small ratio — the same "TouchChipSmall"
/// width fix as the bay cards — with gray on black beneath, the one PIN-pad recipe, for the remembered
/// length of (11.28.0) and for the free-entry chips a console may carry as well (11.31) — one length
/// in minutes, one an end time — whose numbers
/// PinPad draws once tapped. Neither console nor broadcast knows keypad mechanics; each reads back
/// the choice's token, the PIN pad's digits, or the end time a picker resolved.
/// </summary>
public sealed class LengthPicker : ChipGroup
{
    /// <summary>Digits a length pad accepts: 9999 minutes (166 h) clears any venue's ceiling by far.</summary>
    public const int EntryMaxDigits = 4;

    /// <summary>
    /// The free-entry chips a console's ladder may carry as well as its fixed lengths (11.31): one in
    /// minutes answered by the PIN pad, one an end time answered by a time picker. The token names the
    /// entry, not the length's value — 9999 minutes is also a four-digit number, and the ceiling
    /// validation owns the only difference between them.
    /// </summary>
    public const string Minutes = "minutes";
    public const string EndTime = "end_time";

    public static bool IsTyped(string token) => token is Minutes or EndTime;

    public void SetLengths(IEnumerable<int> presetMinutes, bool typed = true)
    {
        var chips = presetMinutes.Select(m => (PresetLabel(m), m.ToString())).ToList();
        if (typed)
        {
            chips.Add(("Minutes…", Minutes));
            chips.Add(("Until a time…", EndTime));
        }
        SetItems(chips);
    }

    /// <summary>
    /// Check the ladder's choice (11.28.0) and, under a free-entry chip, what it holds (11.31.1).
    /// </summary>
    public void Render(string? choice, bool remembered, int? typedMinutes, string? typedEndTime)
    {
        Render(choice, remembered);
        SetLabel(Minutes, choice == Minutes && typedMinutes is { } m ? $"{m} min" : "Minutes…");
        SetLabel(EndTime, choice == EndTime && typedEndTime is { } time ? "Until " + time : "Until a time…");
    }

    /// <summary>
    /// The chip's caption: "60 min", "90 min", "2 h" — the preset's own labels (11.22), not the
    /// booking's: the receipt totals whatever was recorded, and the console reads the card.
    /// </summary>
    public static string PresetLabel(int minutes) =>
        minutes < 60 ? $"{minutes} min"
        : minutes % 60 == 0 ? $"{minutes / 60} h"
        : $"{minutes / 60d:0.#} h";

    /// <summary>
    /// The PIN pad's entry, dressed for its display: minutes keep the unit spoken for, and "1730"
    /// becomes "17:30" the way the chooser formats +Until (11.28.0); an empty end time shows "– : – –".
    /// </summary>
    public static string FormatEntry(string entry, bool endTime)
    {
        if (!endTime)
            return entry.Length == 0 ? "– min" : $"{entry} min";
        if (entry.Length == 0) return "– : – –";
        return entry.Length <= 2 ? entry : $"{entry[..^2]}:{entry[^2..]}";
    }
}
