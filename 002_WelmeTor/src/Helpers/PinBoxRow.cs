using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelmeTor.Helpers;

/// <summary>The row of PIN boxes: one box per digit, a dot in each box already typed.</summary>
public static class PinBoxRow
{
    public static void Refresh(Panel panel, int filled, int length)
    {
        while (panel.Children.Count < length)
        {
            panel.Children.Add(new Border
            {
                Width = 44,
                Height = 52,
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Gray,
                Child = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White },
            });
        }
        while (panel.Children.Count > length) panel.Children.RemoveAt(panel.Children.Count - 1);

        for (int i = 0; i < length; i++)
        {
            var box = (Border)panel.Children[i];
            box.Child.Visibility = i < filled ? Visibility.Visible : Visibility.Hidden;
            box.BorderBrush = i == filled ? Brushes.White : Brushes.Gray;
        }
    }
}
