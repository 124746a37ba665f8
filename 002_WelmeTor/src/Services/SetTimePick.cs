using System;
using System.Globalization;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// One unlock pick resolved to a value: which option was highlighted, and what was typed.
/// It is a record so the resolution can be tested apart from the view that uses it.
/// </summary>
/// <remarks>
/// The unit here is <see cref="UnlockDuration"/>, not minutes: an "End at…" pick stays a
/// wall-clock time until the unlock is packed.
/// </remarks>
public sealed record SetTimePick(string Choice, string Entry = "")
{
    public const string Minutes = "minutes";
    public const string EndTime = "end_time";

    public static SetTimePick Preset(int minutes) =>
        new(minutes.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// True when the value comes from the typed field, not a preset button.
    /// </summary>
    public bool IsTyped => Choice is Minutes or EndTime;

    /// <summary>
    /// The picked duration in the shape unlocks carry. Unvalidated — a typed value
    /// may be junk, and saying so belongs to <see cref="Error"/>, checked at the edge.
    /// </summary>
    public UnlockDuration Duration
    {
        get
        {
            if (Choice == EndTime)
            {
                // An unparseable entry yields an invalid duration rather than a wrong value.
                // <see cref="Error"/> is what surfaces the typo.
                var time = StaffUnlockOptionsRules.ParseEndTime(Entry);
                return time is { } endTime
                    ? UnlockDuration.AtLocalTime(endTime)
                    : new UnlockDuration(UnlockDurationKind.Invalid, null, null, null, false, false, false);
            }
            var minutes = Choice == Minutes ? Entry : Choice;
            return UnlockDuration.ForMinutes(
                int.TryParse(minutes, out var m) ? m : 0);
        }
    }

    public string? Error => StaffUnlockOptionsRules.Validate(Duration);

    /// <summary>
    /// The end moment read off the same <see cref="Duration"/> the unlock is packed from,
    /// or null when the pick is invalid.
    /// </summary>
    public DateTime? EndUtc(DateTime nowUtc, TimeSpan localOffset) =>
        Error != null ? null : StaffUnlockOptionsRules.ExpiryUtc(Duration, nowUtc, localOffset);

    /// <summary>Minutes, only when minutes is what was asked for and it is valid.</summary>
    public int? TypedMinutes =>
        Choice == Minutes && Error == null ? Duration.Minutes : null;

    /// <summary>
    /// The typed hour in <c>HH:mm</c> form, only when an hour is what was asked
    /// for and it is valid.
    /// </summary>
    public string? TypedEndTime
    {
        get
        {
            if (Choice != EndTime || Error != null) return null;
            // The last two characters are the minutes; a colon goes in front of them.
            var raw = Entry;
            return raw[..^2] + ":" + raw[^2..];
        }
    }
}
