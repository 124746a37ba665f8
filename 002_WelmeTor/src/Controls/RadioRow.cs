using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WelmeTor.Controls;

/// The touch surface's one answer to choices a visitor picks from:
/// a full-width tile whose whole surface is the target, a ring's dot
/// and a head line with the caller's caption lines beneath it. The
/// picked row wears its accent tone as its border with the ring lit in
/// that tone; no checkmark.
[System.Windows.Markup.ContentProperty(nameof(Items))]
public sealed class RadioRow : Border
{
    private readonly Ellipse _ring;
    private readonly Ellipse _dot;
    private readonly TextBlock _head;
    private readonly StackPanel _body;
    private string _accentKey;
    public RadioRow()
    {
        _ring = new Ellipse
        {
            StrokeThickness = 1.5,
        };
        _dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Visibility = Visibility.Collapsed,
        };
        _head = new TextBlock();
        _body = new StackPanel();
        _accentKey = "AccentBg";
        SetResourceReference(StyleProperty, "TouchRadioRow");
        // Two columns: the radio circle, then the head line and the
        // caller's lines beneath it.
        Grid head = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        Grid ring = new()
        {
            Width = 18,
            Height = 18,
            Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.Gap, BayStep.None),
            VerticalAlignment = VerticalAlignment.Top,
        };
        ring.Children.Add(_ring);
        ring.Children.Add(_dot);
        _head.SetResourceReference(StyleProperty, "TouchRadioHead");
        _body.Children.Add(_head);
        Grid.SetColumn(_body, 1);
        head.Children.Add(ring);
        head.Children.Add(_body);
        Child = head;
        MouseLeftButtonUp += (_, _) => Tapped?.Invoke();
        Render(false);
    }

    /// The words the row's head line speaks.
    public string Head { get => _head.Text; set => _head.Text = value; }

    /// The resource key the row speaks through when picked - its own
    /// ring tone. Setting it redraws the row in its current state.
    public string AccentKey
    {
        get => _accentKey;
        set { _accentKey = value; Render(IsChosen); }
    }

    /// The caller's caption lines, top to bottom, beneath the head line.
    public UIElementCollection Items => _body.Children;

    /// Whether this row is the one the group holds right now.
    public bool IsChosen { get; private set; }

    public event Action? Tapped;

    /// Draws the row in its picked or quiet mood: the picked row wears
    /// its accent as its border, the chosen fill and a lit ring with its
    /// dot; the rest wear the quiet border with an empty ring.
    public void Render(bool chosen)
    {
        IsChosen = chosen;
        SetResourceReference(
            BorderBrushProperty,
            chosen ? _accentKey : "TouchRowBorder");
        SetResourceReference(BackgroundProperty, chosen ? "TouchRowChosenBg" : "TouchRowBg");
        _ring.SetResourceReference(Shape.StrokeProperty, chosen ? _accentKey : "TouchRingFg");
        _dot.SetResourceReference(Shape.FillProperty, _accentKey);
        _dot.Visibility = chosen ? Visibility.Visible : Visibility.Collapsed;
    }
}
