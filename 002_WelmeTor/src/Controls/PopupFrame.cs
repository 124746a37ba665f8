using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelmeTor.Controls;

/// The dialog card the preferences sheet, the restart dialog, and the
/// printer question share: a dim scrim over the whole sheet, one
/// centered warm card, a title, the variable body named children fill,
/// and the two footer rules that cannot drift apart by being written
/// twice - the one phrased error line and the accept button's lit
/// stage. The card is built from this one constructor; a caller
/// restates none of that arithmetic and no other file writes a
/// dialog's own scrim, padding, title, or error line shape.
/// The frame holds presentation only. What the body says, which
/// controls it holds, and what the buttons mean stay with the caller:
/// each dialog owns its reads and its rules, so no behavior difference
/// can hide in a shared base class. Body children take the card's full
/// width and lay out exactly as written - the frame supplies none of
/// their arithmetic.
[System.Windows.Markup.ContentProperty(nameof(Items))]
public sealed class PopupFrame : Grid
{
    private readonly Border _card = new();
    private readonly TextBlock _title = new();
    private readonly TextBlock _subtitle = new();
    private readonly StackPanel _body = new();
    private readonly TextBlock _error = new();
    private readonly Button _primary = new();
    private readonly TextBlock _summary = new();
    private readonly Button _cancel = new() { Content = "Cancel" };
    private bool _reserveErrorLine = true;

    public PopupFrame()
    {
        Border scrim = new();
        scrim.SetResourceReference(Border.BackgroundProperty, "TouchScrimBg");
        Children.Add(scrim);
        _card.SetResourceReference(StyleProperty, "TouchPopupCard");
        _card.MinWidth = 360;
        _title.SetResourceReference(StyleProperty, "TouchPopupTitle");
        _subtitle.SetResourceReference(StyleProperty, "TouchPageSubtitle");
        _subtitle.Margin = new Thickness(
            0,
            BaySpace.Size(BayStep.Tight) - BaySpace.Size(BayStep.Gap),
            0,
            BaySpace.Size(BayStep.Section));
        _subtitle.Visibility = Visibility.Collapsed;
        _error.SetResourceReference(StyleProperty, "TouchError");
        _error.Margin = BaySpace.Of(BayStep.None, BayStep.Gap, BayStep.None, BayStep.None);
        // One accept button shape - the sheet buttons, kept exceptions
        // and the restart Apply alike - with its own minimum width.
        _primary.SetResourceReference(StyleProperty, "TouchAcceptButton");
        _primary.MinWidth = 220;
        _primary.HorizontalAlignment = HorizontalAlignment.Center;
        _primary.Margin = BaySpace.Of(BayStep.None, BayStep.Gap, BayStep.None, BayStep.None);
        _primary.Visibility = Visibility.Collapsed;
        // The read-only detail a card shows beside its body - the
        // restart dialog's short plan recap. An empty one collapses,
        // so a dialog that shows none keeps the card it always had.
        _summary.SetResourceReference(StyleProperty, "TouchSummary");
        _summary.Margin = BaySpace.Of(BayStep.None, BayStep.Gap, BayStep.None, BayStep.None);
        _summary.MaxWidth = 720;
        _summary.Visibility = Visibility.Collapsed;
        _cancel.SetResourceReference(StyleProperty, "TouchLink");
        _cancel.HorizontalAlignment = HorizontalAlignment.Center;
        _cancel.Margin = BaySpace.Of(BayStep.None, BayStep.Section, BayStep.None, BayStep.None);
        _primary.Click += (_, _) => PrimaryClicked?.Invoke();
        _cancel.Click += (_, _) => CancelClicked?.Invoke();
        StackPanel content = new()
        {
            Children =
            {
                _title,
                _subtitle,
                _body,
                _summary,
                _error,
                _primary,
                _cancel,
            },
        };
        _card.Child = content;
        Children.Add(_card);
    }

    /// The body the card holds, top to bottom, between its title and
    /// the two footer rules no caller supplies.
    public UIElementCollection Items => _body.Children;

    public string Title { get => _title.Text; set => _title.Text = value; }

    /// The quiet line under the title that says what the sheet is for
    /// before any of its controls. An empty subtitle collapses, so a
    /// sheet that names itself in its title keeps the layout it had.
    public string Subtitle
    {
        get => _subtitle.Text;
        set
        {
            _subtitle.Text = value;
            _subtitle.Visibility = string.IsNullOrEmpty(value)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// The phrased line a dialog's error speaks in: reserved, it stays
    /// and sits empty until it speaks, so the footer never moves under a
    /// pointer; free, it keeps its height while carrying a line and
    /// gives that height back while quiet.
    public string Error { get => _error.Text; set { _error.Text = value; SyncErrorLine(); } }

    /// Whether the error line keeps its height while empty - reserved
    /// by default, so the footer never moves under a pointer. The frame
    /// reads the flag at every sync.
    public bool ReserveErrorLine { get => _reserveErrorLine; set { _reserveErrorLine = value; SyncErrorLine(); } }

    /// Shows the line while it carries words or while the card
    /// reserves the height it needs, and collapses it otherwise.
    private void SyncErrorLine()
    {
        _error.Visibility = _reserveErrorLine || !string.IsNullOrEmpty(_error.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The resource brush behind the card, by key; every dialog that
    /// sets none keeps the warm card.
    public string CardBackgroundKey
    {
        set => _card.SetResourceReference(Border.BackgroundProperty, value);
    }

    /// The card's own padding.
    public Thickness CardPadding { get => _card.Padding; set => _card.Padding = value; }

    /// The width cap of the summary line. Ignored while the summary is
    /// empty, so a dialog that shows none keeps its card's width.
    public double SummaryMaxWidth { get => _summary.MaxWidth; set => _summary.MaxWidth = value; }

    /// The wording the footer's one accept button shows. Empty hides
    /// the button, so a dialog with no single accept verb leaves its
    /// footer to its buttons.
    public string PrimaryLabel
    {
        get => _primary.Content as string ?? "";
        set
        {
            _primary.Content = value;
            _primary.Visibility = string.IsNullOrEmpty(value)
                ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// Whether the accept button can be pressed.
    public bool PrimaryEnabled { get => _primary.IsEnabled; set => _primary.IsEnabled = value; }

    /// The read-only line a card shows while it has words to - the
    /// restart dialog's short recap of the plan, kept beside the body
    /// rather than inside it. Empty collapses it.
    public string Summary { get => _summary.Text; set { _summary.Text = value; _summary.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; } }

    /// The wording the footer's Cancel button shows, so sheets that
    /// name the escape differently - "Back", where a read-only sheet
    /// has nothing to cancel - share the one silhouette instead of
    /// restating the link.
    public string CancelLabel { get => _cancel.Content as string ?? ""; set => _cancel.Content = value; }

    /// The card's width floor.
    public double CardMinWidth { get => _card.MinWidth; set => _card.MinWidth = value; }

    /// The card's width cap.
    public double CardMaxWidth { get => _card.MaxWidth; set => _card.MaxWidth = value; }

    public event Action? PrimaryClicked;

    public event Action? CancelClicked;
}
