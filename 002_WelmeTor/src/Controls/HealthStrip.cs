using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The console's health indicator: a row of small pills, each one a dot and a reason the colour
/// is what it is.
///
/// A single traffic light has been stuck on amber ever since uploads left this machine, so it said
/// nothing about anything. Where the offline bundle is missing the yellow <i>is</i> the decision,
/// and that is worth one pill on its own rather than the whole indicator.
/// </summary>
public sealed class HealthStrip : WrapPanel
{
    // The shared template supplies Children. Adding to it in the XAML runs AddChild a second time
    // and the framework rejects the duplicate; adding to a fresh list empties the one it merged in.
    private int _fixed = -1;

    public void Render(IReadOnlyList<ConsoleHealthPill> pills)
    {
        if (_fixed < 0) _fixed = Children.Count;
        while (Children.Count > _fixed) Children.RemoveAt(Children.Count - 1);

        foreach (var pill in pills)
        {
            var border = Pill(out var dot, out var text);
            text.Text = pill.Text;
            dot.SetResourceReference(Shape.FillProperty, BrushKey(pill.Level));

            // Amber and red carry a border and stronger text the way OK/NG does, so the lamp reads
            // at the same weight as the words around it.
            if (pill.Level is ConsoleHealthLevel.Warn or ConsoleHealthLevel.Bad)
            {
                border.SetResourceReference(Border.BorderBrushProperty, BrushKey(pill.Level));
                text.SetResourceReference(TextBlock.ForegroundProperty, "ControlFg");
            }

            Children.Add(border);
        }
    }

    private static Border Pill(out Ellipse dot, out TextBlock text)
    {
        dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(WidthProperty, "ConsoleDotSize");
        dot.SetResourceReference(HeightProperty, "ConsoleDotSize");
        dot.SetResourceReference(MarginProperty, "ConsoleDotMargin");

        text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "LabelFg");
        text.SetResourceReference(TextBlock.FontSizeProperty, "UtilityFontSize");

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(dot);
        stack.Children.Add(text);

        var border = new Border { Child = stack };
        border.SetResourceReference(StyleProperty, "ConsolePill");
        return border;
    }

    public static string BrushKey(ConsoleHealthLevel level) => level switch
    {
        ConsoleHealthLevel.Good => "StatusGoodFg",
        ConsoleHealthLevel.Warn => "StatusWarnFg",
        ConsoleHealthLevel.Bad => "StatusBadFg",
        _ => "StatusOffFg",
    };
}
