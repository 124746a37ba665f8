using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services;

/// <summary>
/// Same name, different player, on the same round. GSPro can count shots from one
/// player against another that shares the name, so the round is flagged and a warning
/// is worded for the guests.
/// </summary>
public static class SharedPlayerNames
{
    /// <summary>Every name carried by more than one occupied slot, in slot order.
    /// Blank names are ignored.</summary>
    public static IReadOnlyList<Shared> Find(IEnumerable<RoundPlayerSlot> slots) =>
        slots.Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .OrderBy(s => s.Slot)
            .GroupBy(s => s.Name, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => new Shared(g.Key, g.Count()))
            .ToList();

    /// <summary>Whether two rosters are the same people in the same seats.</summary>
    public static bool SameRoster(IEnumerable<RoundPlayerSlot> a, IEnumerable<RoundPlayerSlot> b) =>
        a.Select(s => (s.Slot, s.Name)).ToHashSet()
            .SetEquals(b.Select(s => (s.Slot, s.Name)));

    /// <summary>
    /// Whether an edit should put the admin back on Check In: only when the roster really
    /// changed and the previous roster had shared names.
    /// </summary>
    public static bool ReopenCheckInAfterChange(
        IReadOnlyList<RoundPlayerSlot> before, IReadOnlyList<RoundPlayerSlot> now) =>
        !SameRoster(before, now) && Find(before).Count > 0;

    /// <summary>The warning for the shared names, or null when the list is empty —
    /// callers show the banner only when it returns something.</summary>
    public static Banner? BannerFor(IReadOnlyList<Shared> shared)
    {
        if (shared.Count == 0) return null;

        // Only the first clause is capitalised; the names keep their own capitals.
        string heading, body, reason;
        if (shared.Count == 1)
        {
            var (name, seats) = shared[0];
            heading = seats == 2
                ? $"Two players are both named “{name}”"
                : $"{Capitalize(CountWord(seats))} players are all named “{name}”";
            body = seats == 2
                ? "Pick a different player for one of them before the first shot."
                : $"Pick a different player for {CountWord(seats - 1)} of them before the first shot.";
        }
        else
        {
            heading = $"{Capitalize(CountWord(shared[0].Count))} players are named “{shared[0].Name}”"
                + Join(shared.Skip(1).Select(s => $"{CountWord(s.Count)} are named “{s.Name}”").ToList(), true);
            body = $"Keep {Join(shared.Select(s => $"one “{s.Name}”").ToList(), false)}, "
                + "and pick a different player for the others before the first shot.";
        }

        reason = "WelmeTor and GSPro can mix up their shots, so scores, "
            + "stats, handicaps and clips may be wrong or go to the wrong player. " + body;
        return new Banner(heading, reason);
    }

    /// <summary>The number as words up to eight; digits beyond that.</summary>
    private static string CountWord(int n) => n switch
    {
        1 => "one", 2 => "two", 3 => "three", 4 => "four",
        5 => "five", 6 => "six", 7 => "seven", 8 => "eight",
        _ => n.ToString()
    };

    /// <summary>First letter up, the rest as it is. Empty in, empty out.</summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Join(IReadOnlyList<string> items, bool leadingComma) =>
        items.Count == 1 ? (leadingComma ? " and " : "") + items[0]
        : (leadingComma ? ", " : "") + string.Join(", ", items.Take(items.Count - 1))
            + " and " + items[^1];

    /// <summary>A name carried by <see cref="Count"/> slots — always at least two.</summary>
    public sealed record Shared(string Name, int Count);

    /// <summary>A ready-made warning: the title strip's words and the paragraph that
    /// says what to do and why it matters.</summary>
    public sealed record Banner(string Heading, string Body);
}
