/*
 * Builds a three-column grid for the manual lock choice. The left column picks what has the bay
 * (lock again or end now). The middle column picks how long the bay stays closed: until the next
 * booking, or a set time with a length picker and a yield choice. The third column holds SideSlot.
 * All four rows are rendered from a single LockRow in Show, so the selection spans both columns.
 * Taps, chips and the yield option only raise events; the page must keep the state and call Show
 * again to move the selection.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The manual lock's choice: what has the bay on the left, how long the bay
/// stays closed on the right, and a side slot beside them.
/// </summary>
public sealed class LockChoiceRows : Grid
{
    private readonly RadioRow _againRow = new() {Head = "Lock it again", AccentKey = "StatusWarnFg"};
    /// <summary>
    /// Has no heading until Show sets it from endHead.
    /// </summary>
    private readonly RadioRow _endRow = new() {AccentKey = "StatusWarnFg"};
    private readonly RadioRow _untilRow = new() {Head = "Until the next booking starts"};
    private readonly RadioRow _setTimeRow = new() {Head = "A set time"};
    /// <summary>
    /// Balanced lengths are on from construction, and nothing in this class turns them off.
    /// </summary>
    private readonly LengthPicker _lengths = new()
    {
        Size = ChipSize.Small, CenterRows = false, Balanced = true,
        Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None)
    };
    private readonly TwoWayChoice _yieldChoice = new()
    {
        FirstLabel = "It takes the bay", SecondLabel = "Keep going through it",
        Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close)
    };
    private readonly TextBlock _againSub = Sub();
    private readonly TextBlock _endSub = Sub();
    private readonly TextBlock _untilSub = Sub();
    private readonly TextBlock _setTimeSub = Sub();

    /// <summary>
    /// Space in the third column for whatever the screen puts beside the
    /// rows. Empty, it takes no room.
    /// </summary>
    public StackPanel SideSlot { get; } = new StackPanel
    {
        Margin = BaySpace.Of(BayStep.Section, BayStep.None, BayStep.None, BayStep.None)
    };

    public LockChoiceRows()
    {
        // The grid sets no row heights; the stacks grow to their own content.
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

        var left = new StackPanel {Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Section, BayStep.None)};
        var right = new StackPanel
        {
            Margin = BaySpace.Of(BayStep.Section, BayStep.None, BayStep.Section, BayStep.None)
        };
        // The left stack stays in the default column 0, so only the middle stack and SideSlot need
        // an explicit column.
        Grid.SetColumn(right, 1);
        Grid.SetColumn(SideSlot, 2);
        Children.Add(left);
        Children.Add(right);
        Children.Add(SideSlot);

        left.Children.Add(Label("WHAT HAS THE BAY"));
        _againRow.Items.Add(_againSub);
        _againRow.Tapped += () => RowTapped?.Invoke(LockRow.LockAgain);
        left.Children.Add(_againRow);
        _endRow.Items.Add(_endSub);
        _endRow.Tapped += () => RowTapped?.Invoke(LockRow.EndNow);
        left.Children.Add(_endRow);

        right.Children.Add(Label("CLOSE THE BAY"));
        _untilRow.Items.Add(_untilSub);
        _untilRow.Tapped += () => RowTapped?.Invoke(LockRow.UntilNext);
        right.Children.Add(_untilRow);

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
        _yieldChoice.Chosen += first => YieldChosen?.Invoke(first);
        _setTimeRow.Items.Add(_lengths);
        _setTimeRow.Items.Add(side);
        _setTimeRow.Items.Add(_setTimeSub);
        _setTimeRow.Tapped += () => RowTapped?.Invoke(LockRow.SetTime);
        right.Children.Add(_setTimeRow);
    }

    public event Action<LockRow>? RowTapped;
    public event Action<string>? LengthChosen;
    public event Action<bool>? YieldChosen;

    public void Show(
        LockRow row, bool againOffered, string endHead,
        string setTimeChoice, int? typedMinutes, string? typedEndTime, bool yields)
    {
        // Without a lock to repeat, "Lock it again" stays in place, faded and untappable.
        _againRow.Opacity = againOffered ? 1.0 : 0.5;
        // With hit testing off, taps never reach the row's Tapped handler, so RowTapped cannot
        // report LockAgain while no lock is offered.
        _againRow.IsHitTestVisible = againOffered;
        _againRow.Render(row == LockRow.LockAgain);
        // The end row's heading is replaced on every Show, so the caller passes it each time.
        _endRow.Head = endHead;
        _endRow.Render(row == LockRow.EndNow);
        _untilRow.Render(row == LockRow.UntilNext);
        // Only the set-time row enables the picker; on any other row the picker is rendered
        // disabled, still showing the given choice.
        var isSetTime = row == LockRow.SetTime;
        _setTimeRow.Render(isSetTime);
        _lengths.Render(setTimeChoice, !isSetTime, typedMinutes, typedEndTime);
        _yieldChoice.Render(yields);
    }

    /// <summary>The rows' sub-sentences; an empty one is hidden.</summary>
    public void SetSentences(string lockAgain, string endNow, string untilNext, string setTime)
    {
        Set(_againSub, lockAgain);
        Set(_endSub, endNow);
        Set(_untilSub, untilNext);
        Set(_setTimeSub, setTime);
    }

    private static void Set(TextBlock sub, string text)
    {
        sub.Text = text;
        // Every sub here hides when empty, including the until and set-time sentences.
        sub.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static TextBlock Sub()
    {
        var text = new TextBlock();
        text.SetResourceReference(StyleProperty, "TouchRadioSub");
        return text;
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock {Text = text};
        // The label style is a resource reference, resolved from TouchSectionLabel wherever the
        // resource is found.
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        return label;
    }
}
