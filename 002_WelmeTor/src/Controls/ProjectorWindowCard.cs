/*
 * Shows a "FOR HOW LONG" label over a length composer and turns its state into a projector on/off
 * window. Each change in the composer rewrites the row sentences against the bay's bookings, then
 * raises Changed. Choice, Summary and the button label are worked out on each read, and a null
 * offer reads as no booking on the bay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// How long the projector stays on or off.
/// </summary>
public sealed class ProjectorWindowCard : StackPanel
{
    private readonly bool _on;
    private readonly LockBayOffer _offer;
    private readonly LengthRows _length;

    public event Action? Changed;

    /// <param name="askTyped">How the length composer asks for a number.</param>
    public ProjectorWindowCard(bool on, LockBayOffer offer, AskTypedLength askTyped)
    {
        _on = on;
        _offer = offer;
        MinWidth = 640;

        var section = new TextBlock { Text = "FOR HOW LONG" };
        section.SetResourceReference(StyleProperty, "TouchSectionLabel");
        Children.Add(section);
        _length = new LengthRows();

        _length.Manage(
            offer?.BookingOnBay ?? false,
            askTyped,
            endTime => ProjectorWindowCardRules.EntryTitle(on, endTime));
        // Sentences are refreshed before Changed, so a listener that rereads Choice or Summary
        // sees a card already redrawn.
        _length.Changed += () => { Render(); Changed?.Invoke(); };
        Children.Add(_length);

        // Fills the sentences once, so they show before any change.
        Render();
    }

    private static DateTime Now => DisplayClock.ServerNowUtc;

    public string PrimaryLabel => ProjectorWindowCardRules.PrimaryLabel(_on);

    /// <summary>The chosen window in words.</summary>
    public string Summary =>
        ProjectorWindowCardRules.Summary(Choice, Now, DisplayClock.LocalOffset,
            _offer?.Owner ?? WindowOwner.Bookings);

    /// <summary>
    /// Built fresh on each read, so the end instant follows the server clock and two reads can
    /// differ.
    /// </summary>
    public StaffProjectorWindowChoice Choice =>
        new(_on, _length.Mode, _length.YieldsToBooking,
            _length.EndUtc(Now, DisplayClock.LocalOffset));

    /// <summary>
    /// Each sentence against the bookings as they stand now.
    /// </summary>
    private void Render()
    {
        var offset = DisplayClock.LocalOffset;

        // The set-time sentence stays empty while the pick gives no end instant, such as before a
        // number is typed.
        _length.SetSentences(
            ProjectorWindowCardRules.ThisBookingSub(_offer?.Booking, offset),
            ProjectorWindowCardRules.NextBookingSub(_on, _length.ThroughItsEnd,
                _offer?.BookingOnBay ?? false, _offer?.Next, offset),
            _length.Pick.EndUtc(Now, offset) is { } endsAt
                ? ProjectorWindowCardRules.SetTimeSub(_on, endsAt, _length.Yields, _offer?.Next, Now, offset) : "");
    }
}
