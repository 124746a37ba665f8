using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelmeTor.Controls;

/// <summary>
/// A strip of the same tokens the consoles draw with: "TouchChip" orange-on-black and
/// "TouchChipSmall" gray-on-black at the channel's standing 0.74 ratio
/// (welmetor-display-language). One widget serves the customer's options, the staff's
/// broadcast choices, the console's ladder, and the staff's window pickers; the size dial decides
/// which pair of tokens the strip wears.
/// </summary>
public class ChipGroup : WrapPanel
{
    private readonly List<ToggleButton> _chips = new();
    private string? _selected;
    private bool _remembered;
    private bool _balanced;
    private bool _centerRows = true;
    private List<List<UIElement>> _rows = new();

    /// <summary>
    /// The size dial. <see cref="ChipSize.Large"/> is a customer's touch chip; Small the standing
    /// 0.74 ratio, quiet beside one tall control.
    /// </summary>
    public ChipSize Size { get; set; }

    /// <summary>
    /// Rows of near-equal widths, never of uniform height. The console's ladder weighs its lengths
    /// by these chips, and one wide final row beneath four short ones made the cards it reads into
    /// offer different heights. The chip body ("60 min" next to "Until a time…") is a property of
    /// the length, not of the row, so here the rows vary instead: the fewest rows, then the chips
    /// split evenly among them. Columns are not aligned across rows, and nothing wider than the
    /// strip is ever invented.
    /// </summary>
    public bool Balanced
    {
        get => _balanced;
        set { _balanced = value; InvalidateMeasure(); }
    }

    /// <summary>
    /// Rows centered in the strip rather than read from its left edge. The balanced ladder centers
    /// its two short rows inside the width its first row names, and onto the strip's own center when
    /// it has to wrap; the customer's strips are on their own already, centered by their grids.
    /// </summary>
    public bool CenterRows
    {
        get => _centerRows;
        set { _centerRows = value; InvalidateArrange(); }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (!_balanced) return base.MeasureOverride(constraint);

        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var items = new List<UIElement>();
        foreach (UIElement element in InternalChildren)
        {
            element.Measure(unbounded);
            if (element.Visibility != Visibility.Collapsed) items.Add(element);
        }
        _rows = BalancedRows(items.Select(i => i.DesiredSize.Width).ToList(), constraint.Width)
                .Select(row => row.Select(index => items[index]).ToList())
                .ToList();
        var widest = _rows.Count == 0 ? 0 : _rows.Max(row => row.Sum(i => i.DesiredSize.Width));
        var height = _rows.Sum(row => row.Max(i => i.DesiredSize.Height));
        return new Size(double.IsInfinity(constraint.Width) ? widest : Math.Min(widest, constraint.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (!_balanced) return base.ArrangeOverride(finalSize);
        var top = 0d;
        foreach (var row in _rows)
        {
            var rowWidth = row.Sum(i => i.DesiredSize.Width);
            var rowHeight = row.Max(i => i.DesiredSize.Height);
            var left = _centerRows ? Math.Max(0, (finalSize.Width - rowWidth) / 2) : 0;
            foreach (var item in row)
            {
                item.Arrange(new Rect(left, top, item.DesiredSize.Width, rowHeight));
                left += item.DesiredSize.Width;
            }
            top += rowHeight;
        }
        return finalSize;
    }

    /// <summary>
    /// Split <paramref name="widths"/> into the fewest rows whose total fits the available width,
    /// the earlier rows taking the one extra chip when the chips don't split evenly. When no such
    /// split fits the width, the answer is one chip per row. The ladder is owed a complete display
    /// even in a two-fifths column (11.13.0).
    /// </summary>
    public static List<List<int>> BalancedRows(IReadOnlyList<double> widths, double available)
    {
        var n = widths.Count;
        if (n == 0) return new List<List<int>>();
        for (var rows = 1; rows <= n; rows++)
        {
            var split = new List<List<int>>();
            var start = 0;
            for (var r = 0; r < rows; r++)
            {
                var count = n / rows + (r < n % rows ? 1 : 0);
                split.Add(Enumerable.Range(start, count).ToList());
                start += count;
            }
            if (rows == n || split.All(row => row.Sum(i => widths[i]) <= available + 0.5)) return split;
        }
        return new List<List<int>>();
    }

    public event Action<string>? Chosen;

    /// <summary>Replace the strip's chips. Each item is a (label, token) pair.</summary>
    public void SetItems(IEnumerable<(string Label, string Token)> items)
    {
        Children.Clear();
        _chips.Clear();
        foreach (var (label, token) in items)
        {
            var chip = new ToggleButton { Content = label, Tag = token };
            chip.Click += (_, _) =>
            {
                chip.IsChecked = (string?)chip.Tag == _selected;
                Chosen?.Invoke(token);
            };
            _chips.Add(chip);
            Children.Add(chip);
        }
        ApplyLook();
    }

    /// <summary>
    /// Check the chip named by the given token — staff-chosen orange outranks a remembered gray,
    /// so the strip has exactly one orange chip at a time.
    /// </summary>
    public void Render(string? selected, bool remembered = false)
    {
        _selected = selected;
        if (_remembered != remembered)
        {
            _remembered = remembered;
            ApplyLook();
        }
        foreach (var chip in _chips) chip.IsChecked = (string?)chip.Tag == selected;
    }

    /// <summary>
    /// Relabel one chip without performing the staff's choice — the broadcast's time becomes "8:45"
    /// when the staff types one (11.11.1) instead of sitting under a chip that says "Later…".
    /// </summary>
    public void SetLabel(string token, string label)
    {
        foreach (var chip in _chips)
            if ((string?)chip.Tag == token) chip.Content = label;
    }

    /// <summary>
    /// Enable or disable one chip. The console's ladder disables the lengths its card has no room
    /// for (11.30.2) — a disabled chip is drawn faded by the global disabled style, which is the
    /// state telling rather than the chip going silent, and its click cannot reach Chosen.
    /// </summary>
    public void SetEnabled(string token, bool enabled)
    {
        foreach (var chip in _chips)
            if ((string?)chip.Tag == token) chip.IsEnabled = enabled;
    }

    private void ApplyLook()
    {
        var key = Size == ChipSize.Large ? "TouchChip"
            : _remembered ? "TouchChipSmallRemembered" : "TouchChipSmall";
        foreach (var chip in _chips) chip.SetResourceReference(StyleProperty, key);
    }
}
