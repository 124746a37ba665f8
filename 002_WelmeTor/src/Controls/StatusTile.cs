using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// The staff menu's one tile shape: name, state + dot, the named
/// window, and the tile's action buttons beneath, with the reason a
/// sign-in would unlock them printed under the buttons.
public sealed class StatusTile : Border
{
    private readonly TextBlock _name = new();
    private readonly Ellipse _dot = new()
    {
        Width = 10,
        Height = 10,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Close, BayStep.None),
    };
    private readonly TextBlock _state = new();
    private readonly TextBlock _window = new();
    private readonly WrapPanel _buttons = new()
    {
        Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None),
    };
    private readonly TextBlock _why = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel _body = new();
    private IReadOnlyList<StaffTileButton> _shown = Array.Empty<StaffTileButton>();
    private bool _shownAllowed = true;

    public StatusTile()
    {
        SetResourceReference(StyleProperty, "TouchTile");
        _name.SetResourceReference(StyleProperty, "TouchSectionLabel");
        _name.HorizontalAlignment = HorizontalAlignment.Left;
        _state.SetResourceReference(StyleProperty, "TouchTileState");
        _window.SetResourceReference(StyleProperty, "TouchRadioSub");
        _why.SetResourceReference(StyleProperty, "TouchRadioSub");
        _why.SetResourceReference(TextBlock.ForegroundProperty, "StatusWarnFg");
        StackPanel stateLine = new() { Orientation = Orientation.Horizontal };
        stateLine.Children.Add(_dot);
        stateLine.Children.Add(_state);
        _body.Children.Add(_name);
        _body.Children.Add(stateLine);
        _body.Children.Add(_window);
        // The action line hugs the bottom and the why line rides above
        // it, both docked beneath the body.
        _why.Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None);
        DockPanel copy = new() { LastChildFill = true };
        DockPanel.SetDock(_buttons, Dock.Bottom);
        DockPanel.SetDock(_why, Dock.Bottom);
        copy.Children.Add(_buttons);
        copy.Children.Add(_why);
        copy.Children.Add(_body);
        Child = copy;
    }

    /// Text, or an icon glyph beside the caption: the caption stays the
    /// one accessible name; the glyph is decoration on the visible face.
    private static object Face(StaffTileButton spec)
    {
        if (string.IsNullOrEmpty(spec.Icon))
        {
            return spec.Label;
        }
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = spec.Icon,
                    Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Close, BayStep.None),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = spec.Label,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
    }

    /// Raised when one of the tile's enabled buttons is pressed.
    public event Action<StaffTileButton>? Pressed;

    public void Render(StaffTile tile, bool allowed, string? whyNot)
    {
        _name.Text = tile.Name.ToUpperInvariant();
        _state.Text = tile.State;
        _window.Text = tile.Window;
        _dot.SetResourceReference(Shape.FillProperty, tile.Dot switch
        {
            StaffTileDot.Good => "StatusGoodFg",
            StaffTileDot.Warn => "StatusWarnFg",
            StaffTileDot.Bad => "StatusBadFg",
            _ => "StatusOffFg",
        });
        // Buttons rebuild only when the tile or the sign-in changes: a
        // rebuild under the pointer would swallow the press.
        if (!tile.Buttons.SequenceEqual(_shown) || allowed != _shownAllowed)
        {
            _shown = tile.Buttons;
            _shownAllowed = allowed;
            _buttons.Children.Clear();
            foreach (StaffTileButton spec in tile.Buttons)
            {
                // The teal button shape is reserved for the press marked
                // Primary; every other verb wears the outline button.
                bool needsActions = StaffActionRules.Needs(spec.Action).Count > 0;
                Button button = new()
                {
                    Content = Face(spec),
                    IsEnabled = spec.Enabled && (allowed || !needsActions),
                };
                button.SetResourceReference(
                    StyleProperty,
                    spec.Primary ? "TouchTilePrimaryButton" : "TouchTileButton");
                button.Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.Close, BayStep.None);
                // The caption is the assistive name, so it says exactly
                // what the graphic shows.
                AutomationProperties.SetName(button, spec.Label);
                button.Click += (_, _) => Pressed?.Invoke(spec);
                _buttons.Children.Add(button);
            }
        }
        // The tile dims when a sign-in would unlock it and prints the
        // reason beneath - visible before the press, never a guess
        // behind it.
        bool signInNeeded = !allowed && tile.Gate is not null && tile.Buttons.Count > 0;
        _body.Opacity = signInNeeded ? 0.45 : 1;
        _buttons.Opacity = signInNeeded ? 0.45 : 1;
        _why.Text = signInNeeded ? whyNot ?? "" : "";
        _why.Visibility = signInNeeded ? Visibility.Visible : Visibility.Collapsed;
    }
}
