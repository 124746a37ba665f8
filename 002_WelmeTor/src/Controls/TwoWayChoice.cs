using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelmeTor.Controls;

/// The consoles' shared two-way segmented pick: a quieter track carrying
/// two checkable buttons, and exactly one is checked at a time. The
/// track wears `TouchSegTrack`, the buttons `TouchSegButton`. A press
/// does not change the checked button by itself: the caller answers
/// Chosen and calls Render with the pick it applied.
public sealed class TwoWayChoice : Border
{
    private readonly ToggleButton _first = new();
    private readonly ToggleButton _second = new();
    private bool _uniform;
    private bool _isFirst = true;

    public TwoWayChoice()
    {
        SetResourceReference(StyleProperty, "TouchSegTrack");
        foreach (ToggleButton button in new[] { _first, _second })
        {
            button.SetResourceReference(StyleProperty, "TouchSegButton");
        }
        _first.Click += (_, _) => Tap(true);
        _second.Click += (_, _) => Tap(false);
        Rebuild();
    }

    /// The UniformGrid split - each button the same width, true half
    /// and half - versus the default horizontal stack where each button
    /// takes its own width.
    public bool Uniform
    {
        get => _uniform;
        set
        {
            _uniform = value;
            Rebuild();
        }
    }

    public string FirstLabel
    {
        get => _first.Content as string ?? "";
        set => _first.Content = value;
    }

    public string SecondLabel
    {
        get => _second.Content as string ?? "";
        set => _second.Content = value;
    }

    public event Action<bool>? Chosen;

    /// Checks one button and unchecks the other.
    public void Render(bool first)
    {
        _isFirst = first;
        _first.IsChecked = first;
        _second.IsChecked = !first;
    }

    /// Undoes the toggle the click made on its own, restoring the
    /// current pick, and then reports the pressed side; the checked
    /// state only moves when the caller renders the pick it applied.
    private void Tap(bool first)
    {
        Render(_isFirst);
        Chosen?.Invoke(first);
    }

    private void Rebuild()
    {
        if (Child is Panel old)
        {
            old.Children.Clear();
        }
        Panel layout;
        if (_uniform)
        {
            layout = new UniformGrid { Columns = 2 };
        }
        else
        {
            layout = new StackPanel { Orientation = Orientation.Horizontal };
        }
        layout.Children.Add(_first);
        layout.Children.Add(_second);
        Child = layout;
    }
}
