/*
 * Lays out three radio rows that choose a length: the running booking, the next booking (until it
 * starts or through its end), or a set time taken from a length picker, with a choice about
 * yielding to a booking. Child controls raise the public events, and Manage subscribes to them.
 * Manage stores each choice in Row, ThroughItsEnd, Yields and Pick, then calls Choose, which
 * repaints through Paint and Show and fires Changed. Mode, YieldsToBooking and EndUtc read that
 * model for the send. Before Manage runs, the events still fire but nothing is stored or
 * repainted.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>The length rows: this booking, the next booking, or a set time.</summary>
public sealed class LengthRows : StackPanel
{
    /// <summary>
    /// Tokens of the two next-booking chips. ThroughChosen reports true only for Through, and Show
    /// maps ThroughItsEnd back to one of them.
    /// </summary>
    private const string Until = "until";
    private const string Through = "through";
    private readonly RadioRow _thisRow = new() {Head = "This booking", AccentKey = "StatusWarnFg", Visibility = Visibility.Collapsed};
    private readonly RadioRow _nextRow = new() {Head = "Next booking"};

    private readonly RadioRow _setTimeRow = new() {Head = "A set time", Margin = new Thickness(0)};
    private readonly ChipGroup _nextPills = new()
    {
        Size = ChipSize.Small,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None)
    };

    private readonly LengthPicker _lengths = new()
    {
        Size = ChipSize.Small, CenterRows = false,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None)
    };
    private readonly TwoWayChoice _yieldChoice = new()
    {
        FirstLabel = "It takes the bay", SecondLabel = "Keep going through it",
        Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close)
    };
    private readonly TextBlock _thisSub = Sub();
    private readonly TextBlock _nextSub = Sub();
    private readonly TextBlock _setTimeSub = Sub();

    /// <summary>
    /// Defaults until Manage runs: the set-time row, a 60-minute preset, and yielding to a booking.
    /// </summary>
    public LengthRow Row { get; private set; } = LengthRow.SetTime;

    public SetTimePick Pick { get; private set; } = SetTimePick.Preset(60);

    public bool Yields { get; private set; } = true;

    public LengthRows()
    {
        _thisRow.Items.Add(_thisSub);
        // Each row's tap reports its own LengthRow. Manage routes these to Choose, so the tapped
        // row becomes Row and is repainted as selected.
        _thisRow.Tapped += () => RowTapped?.Invoke(LengthRow.ThisBooking);
        Children.Add(_thisRow);

        _nextPills.SetItems([("Until it starts", Until), ("Through its end", Through)]);
        _nextPills.Chosen += token => ThroughChosen?.Invoke(token == Through);
        _nextSub.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None);
        _nextRow.Items.Add(_nextPills);
        _nextRow.Items.Add(_nextSub);
        _nextRow.Tapped += () => RowTapped?.Invoke(LengthRow.NextBooking);
        Children.Add(_nextRow);

        // LengthChosen passes the raw chip token on; Manage uses LengthPicker.IsTyped to tell
        // preset tokens from typed ones.
        _lengths.SetLengths(StaffUnlockOptionsRules.PresetMinutes, true);
        _lengths.Chosen += token => LengthChosen?.Invoke(token);

        var question = Sub();
        question.Text = "If a booking starts first";
        question.TextWrapping = TextWrapping.Wrap;
        question.VerticalAlignment = VerticalAlignment.Center;
        question.Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Gap, BayStep.Close);
        var side = new WrapPanel {Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None)};
        side.Children.Add(question);
        side.Children.Add(_yieldChoice);
        // The flag is true for the first label, "It takes the bay", so true means the set time
        // gives way to a booking that starts first.
        _yieldChoice.Chosen += first => YieldChosen?.Invoke(first);

        _setTimeRow.Items.Add(_lengths);
        _setTimeRow.Items.Add(side);
        _setTimeRow.Items.Add(_setTimeSub);
        _setTimeRow.Tapped += () => RowTapped?.Invoke(LengthRow.SetTime);
        Children.Add(_setTimeRow);
    }

    public event Action<LengthRow>? RowTapped;
    public event Action<bool>? ThroughChosen;
    /// <summary>A length chip was chosen (preset/balanced/end_time).</summary>
    public event Action<string>? LengthChosen;
    public event Action<bool>? YieldChosen;

    /// <summary>"This booking" only makes sense while a booking is running.</summary>
    public bool ShowThisBooking
    {
        get => _thisRow.Visibility == Visibility.Visible;
        set => _thisRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool BalancedLengths
    {
        get => _lengths.Balanced;
        set => _lengths.Balanced = value;
    }

    public void Show(
        LengthRow row, bool through,
        string setTimeChoice, int? typedMinutes, string? typedEndTime,
        bool yields)
    {
        // The shared length picker is only enabled for its own row.
        var isNext = row == LengthRow.NextBooking;
        var isSetTime = row == LengthRow.SetTime;
        // Each row renders as selected only when it equals row, so at most one of the three shows
        // as chosen.
        _thisRow.Render(row == LengthRow.ThisBooking);
        _nextRow.Render(isNext);
        _setTimeRow.Render(isSetTime);

        _nextPills.Render(through ? Through : Until, !isNext);
        _lengths.Render(setTimeChoice, !isSetTime, typedMinutes, typedEndTime);
        _yieldChoice.Render(yields);
    }

    /// <summary>The sentences the rows act in. Empty keeps the row prompt-only.</summary>
    public void SetSentences(string thisBooking, string nextBooking, string setTime)
    {
        _thisSub.Text = thisBooking;
        _nextSub.Text = nextBooking;
        _setTimeSub.Text = setTime;
        // Only the set-time sentence hides when empty; the other two subs keep their visibility
        // whatever their text.
        _setTimeSub.Visibility = setTime.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The mode string the service message carries, never shown.</summary>
    public string Mode => Row switch
    {
        LengthRow.ThisBooking => "this_booking",
        LengthRow.NextBooking => ThroughItsEnd ? "through_booking" : "next_booking",
        _ => "set_time"
    };

    /// <summary>"Through that booking's end" instead of "until it starts".</summary>
    public bool ThroughItsEnd { get; private set; }

    /// <summary>Only "A set time" yields to the booking; null on the others.</summary>
    public bool? YieldsToBooking => Row == LengthRow.SetTime ? Yields : null;

    /// <summary>Fires on every choice.</summary>
    public event Action? Changed;

    /// <summary>Resolve the length for the send. Null off the set-time row.</summary>
    public DateTime? EndUtc(DateTime nowUtc, TimeSpan localOffset) =>
        Row != LengthRow.SetTime ? null : Pick.EndUtc(nowUtc, localOffset);

    /// <summary>
    /// Wires the rows to this model. A typed length chip asks the page for
    /// its entry through askTyped, titled by entryTitle (true for an end time).
    /// </summary>
    public void Manage(bool thisBooking, AskTypedLength askTyped, System.Func<bool, string> entryTitle)
    {
        // A running booking starts the selection on its own row; otherwise the set-time row with
        // the current Pick is selected.
        ShowThisBooking = thisBooking;
        Row = thisBooking ? LengthRow.ThisBooking : LengthRow.SetTime;
        RowTapped += Choose;
        ThroughChosen += through =>
        {
            // Tapping "Through its end" sets ThroughItsEnd true and moves Row to NextBooking, so
            // Mode then reads "through_booking".
            ThroughItsEnd = through;
            Choose(LengthRow.NextBooking);
        };
        YieldChosen += yields =>
        {
            // Choosing "Keep going through it" stores false. YieldsToBooking reports this only
            // while Row is SetTime.
            Yields = yields;
            Choose(LengthRow.SetTime);
        };
        LengthChosen += token =>
        {
            // A preset or balanced token is complete on its own, so it becomes the Pick with an
            // empty entry and selects the set-time row at once.
            if (!LengthPicker.IsTyped(token))
            {
                Pick = new SetTimePick(token, "");
                Choose(LengthRow.SetTime);
                return;
            }
            var endTime = token == LengthPicker.EndTime;
            // Repaints from the unchanged model before asking, so the picker keeps showing the
            // current Pick until a typed entry is accepted.
            Paint();
            // Passes askTyped the title, whether an end time is wanted, and a check returning the
            // Error of a SetTimePick built from the entry. It also passes a callback that stores
            // the accepted entry as Pick and selects the set-time row. If that callback never
            // runs, the model stays unchanged.
            askTyped(entryTitle(endTime), endTime, entry =>
                    new SetTimePick(token, entry).Error,
                ttyped =>
                {
                    Pick = new SetTimePick(token, ttyped);
                    Choose(LengthRow.SetTime);
                });
        };
        // Paints once so the rows match the starting Row and defaults; Changed does not fire here.
        Paint();
    }

    private void Choose(LengthRow row)
    {
        // Row is set before Paint because Paint reads it. Changed fires last, so listeners see the
        // updated model.
        Row = row;
        Paint();
        Changed?.Invoke();
    }

    /// <summary>Repaint from the model (selection moved, pick changed).</summary>
    private void Paint() => Show(Row, ThroughItsEnd, Pick.Choice, Pick.TypedMinutes, Pick.TypedEndTime, Yields);

    private static TextBlock Sub()
    {
        var text = new TextBlock();
        text.SetResourceReference(StyleProperty, "TouchRadioSub");
        return text;
    }
}
