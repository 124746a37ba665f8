/*
 * Builds a three-column form with four tappable radio rows, two in each of the first two columns,
 * plus the pickers nested inside them. Every tap or pick is passed outward through an event, and
 * the control never changes its own selection. A host listens to those events, decides the new
 * state, and pushes it back through Show. Show sets which row looks chosen, dims the first row
 * when it is not offered, and switches the next-booking row between a pair of chips and a wait
 * picker. SetSentences fills the line under each row, and the third column is left for the host.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>The unlock form's rows: "Let a booking in" (this booking, the
/// next booking) in the first column, "Staff use" (until the next booking
/// starts, a set time) in the second, and <see cref="SideSlot"/> in the third.</summary>
public sealed class UnlockChoiceRows : Grid
{
    /// <summary>
    /// These are the two chip tokens for the next-booking row. NextFormChosen turns them into a
    /// bool that is true only for FormAtItsTime, so any other token counts as Now.
    /// </summary>
    public const string FormNow = "now";
    public const string FormAtItsTime = "at_its_time";

    /// <summary>
    /// Only the two booking rows get the warning accent key; the two staff-use rows keep the
    /// RadioRow default.
    /// </summary>
    private readonly RadioRow _thisRow = new() { Head = "This booking", AccentKey = "StatusWarnFg" };
    private readonly RadioRow _nextRow = new() { Head = "The next booking", AccentKey = "StatusWarnFg" };
    private readonly RadioRow _untilRow = new() { Head = "Until the next booking starts" };
    private readonly RadioRow _setTimeRow = new() { Head = "A set time" };

    private readonly ChipGroup _nextPills = new()
    {
        Size = ChipSize.Small,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None),
    };

    /// <summary>
    /// This label and the _wait picker are shown only when no next booking exists; Show shows or
    /// hides them together, opposite to the chips.
    /// </summary>
    private readonly TextBlock _waitLabel = Sub();

    /// <summary>
    /// _wait and _lengths are filled from the same preset minutes, but each reports through its own
    /// event, so the wait choice and the set-time choice stay separate.
    /// </summary>
    private readonly LengthPicker _wait = new()
    {
        Size = ChipSize.Small,
        CenterRows = false,
        Balanced = true,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None),
    };

    private readonly LengthPicker _lengths = new()
    {
        Size = ChipSize.Small,
        CenterRows = false,
        Balanced = true,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None),
    };

    private readonly TwoWayChoice _yieldChoice = new()
    {
        FirstLabel = "It takes the bay",
        SecondLabel = "Keep going through it",
        Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close),
    };

    /// <summary>
    /// These lines under each row start empty and get their text and visibility only from
    /// SetSentences.
    /// </summary>
    private readonly TextBlock _thisSub = Sub();
    private readonly TextBlock _nextSub = Sub();
    private readonly TextBlock _untilSub = Sub();
    private readonly TextBlock _setTimeSub = Sub();

    /// <summary>A row was tapped. The panel chooses; the control renders.</summary>
    public event Action<UnlockRow>? RowTapped;

    /// <summary>Now or at its time — only while a booking is standing.</summary>
    public event Action<bool>? NextFormChosen;       // false = Now, true = at its time
    /// <summary>
    /// These events pass the picker tokens on unchanged, so the host receives exactly the strings
    /// the pickers send.
    /// </summary>
    public event Action<string>? WaitChosen;
    public event Action<string>? LengthChosen;
    public event Action<bool>? YieldChosen;

    /// <summary>The third column, filled by the panel.</summary>
    public StackPanel SideSlot { get; } = new()
    {
        Margin = BaySpace.Of(BayStep.Section, BayStep.None, BayStep.None, BayStep.None),
    };

    public UnlockChoiceRows()
    {
        // Three equal star columns give each of left, middle and SideSlot one third of the width.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Section, BayStep.None) };
        var middle = new StackPanel { Margin = BaySpace.Of(BayStep.Section, BayStep.None, BayStep.Section, BayStep.None) };
        // The left panel stays in column 0 by default; only the other two are placed.
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(SideSlot, 2);

        Children.Add(left);
        Children.Add(middle);
        Children.Add(SideSlot);

        // — Let a booking in —
        left.Children.Add(Label("LET A BOOKING IN"));

        _thisRow.Items.Add(_thisSub);
        // Each row's Tapped only reports its own UnlockRow value. How the row looks changes only
        // when the host next calls Show.
        _thisRow.Tapped += () => RowTapped?.Invoke(UnlockRow.ThisBooking);
        left.Children.Add(_thisRow);

        _nextPills.Chosen += token => NextFormChosen?.Invoke(token == FormAtItsTime);
        _waitLabel.Text = "None is booked yet. Wait for one for at most";
        _waitLabel.Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None);
        _wait.SetLengths(StaffUnlockOptionsRules.PresetMinutes, true);
        _wait.Chosen += token => WaitChosen?.Invoke(token);
        // _nextSub is added last so its sentence sits below whichever is visible, the chips or the
        // wait picker.
        _nextSub.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None);
        _nextRow.Items.Add(_nextPills);
        _nextRow.Items.Add(_waitLabel);
        _nextRow.Items.Add(_wait);
        _nextRow.Items.Add(_nextSub);
        _nextRow.Tapped += () => RowTapped?.Invoke(UnlockRow.NextBooking);
        left.Children.Add(_nextRow);

        // — Staff use —
        middle.Children.Add(Label("STAFF USE"));

        _untilRow.Items.Add(_untilSub);
        _untilRow.Tapped += () => RowTapped?.Invoke(UnlockRow.UntilNext);
        middle.Children.Add(_untilRow);

        _lengths.SetLengths(StaffUnlockOptionsRules.PresetMinutes, true);
        _lengths.Chosen += token => LengthChosen?.Invoke(token);
        var ifFirst = Sub();
        ifFirst.Text = "If a booking starts first";
        ifFirst.TextWrapping = TextWrapping.Wrap;
        ifFirst.VerticalAlignment = VerticalAlignment.Center;
        ifFirst.Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Gap, BayStep.Close);
        // A WrapPanel lets the "If a booking starts first" prompt and the two-way choice break
        // onto two lines when the middle column is narrow.
        var chosen = new WrapPanel { Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None) };
        chosen.Children.Add(ifFirst);
        chosen.Children.Add(_yieldChoice);
        _yieldChoice.Chosen += first => YieldChosen?.Invoke(first);
        _setTimeRow.Items.Add(_lengths);
        _setTimeRow.Items.Add(chosen);
        _setTimeRow.Items.Add(_setTimeSub);
        _setTimeRow.Tapped += () => RowTapped?.Invoke(UnlockRow.SetTime);
        middle.Children.Add(_setTimeRow);
    }

    /// <summary>Render from state: which row is chosen, what is offered and
    /// the current choices of each row.</summary>
    public void Show(UnlockRow row, bool thisOffered, bool nextBooked, bool nowOffered,
        bool atItsTime, string atItsTimeLabel,
        string waitChoice, int? waitTypedMinutes, string? waitTypedEndTime,
        string setTimeChoice, int? typedMinutes, string? typedEndTime, bool yields)
    {
        // A row that is not offered is drawn at half opacity and ignores hit testing, so it cannot
        // raise RowTapped. It still draws as chosen if row says so.
        _thisRow.Opacity = thisOffered ? 1 : 0.5;
        _thisRow.IsHitTestVisible = thisOffered;
        _thisRow.Render(row == UnlockRow.ThisBooking);
        var nextSelected = row == UnlockRow.NextBooking;
        _nextRow.Render(nextSelected);
        _untilRow.Render(row == UnlockRow.UntilNext);
        var timeSelected = row == UnlockRow.SetTime;
        _setTimeRow.Render(timeSelected);

        // nextBooked picks which half of the row is visible: the chips when true, the label and
        // wait picker when false. The hidden half is not rendered and keeps its last state.
        _nextPills.Visibility = nextBooked ? Visibility.Visible : Visibility.Collapsed;
        _waitLabel.Visibility = _wait.Visibility = nextBooked ? Visibility.Collapsed : Visibility.Visible;
        if (nextBooked)
        {
            // The chip items are set again on every Show while a booking stands, so a changed
            // atItsTimeLabel shows up at once.
            _nextPills.SetItems(
            [
                ("Now", FormNow),
                (atItsTimeLabel, FormAtItsTime),
            ]);
            _nextPills.SetEnabled(FormNow, nowOffered);
            // Each picker gets the negation of its own row's selection, so this second argument
            // tracks whether the chips' row, or later the set-time row, is the chosen one.
            _nextPills.Render(atItsTime ? FormAtItsTime : FormNow, !nextSelected);
        }
        else
        {
            _wait.Render(waitChoice, !nextSelected, waitTypedMinutes, waitTypedEndTime);
        }

        // The lengths picker and the yield choice are rendered on every call, whichever row is
        // chosen.
        _lengths.Render(setTimeChoice, !timeSelected, typedMinutes, typedEndTime);
        _yieldChoice.Render(yields);
    }

    /// <summary>The four sub-lines, to the view-models' resolved sentences.</summary>
    public void SetSentences(string thisBooking, string nextBooking, string untilNext, string setTime)
    {
        Set(_thisSub, thisBooking);
        Set(_nextSub, nextBooking);
        Set(_untilSub, untilNext);
        Set(_setTimeSub, setTime);
    }

    private static void Set(TextBlock sub, string text)
    {
        sub.Text = text;
        // An empty string collapses the line so it takes no space. The text must not be null,
        // because its Length is read.
        sub.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static TextBlock Sub()
    {
        var text = new TextBlock();
        // A resource reference looks the style up by key and follows later changes to that
        // resource, instead of copying it once.
        text.SetResourceReference(FrameworkElement.StyleProperty, "TouchRadioSub");
        return text;
    }

    private static TextBlock Label(string text)
    {
        var block = new TextBlock { Text = text };
        block.SetResourceReference(FrameworkElement.StyleProperty, "TouchSectionLabel");
        return block;
    }
}
