using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelmeTor.Controls;

/// <summary>
/// Shared 2-column grid layout for settings pane controls.
/// </summary>
internal static class FormLayoutHelper
{
    /// <summary>
    /// Add a row to a grid. The label can be a string (auto-wrapped in a TextBlock)
    /// or a UIElement (added at column 0, spanning both columns). The value control,
    /// if provided, is placed at column 1.
    /// </summary>
    public static void AddFormRow(Grid grid, ref int row, object labelOrControl, UIElement? valueControl, FrameworkElement parent)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var margin = row == 0 ? new Thickness(0) : new Thickness(0, 6, 0, 0);

        switch (labelOrControl)
        {
            case string labelText:
                var label = new TextBlock
                {
                    Text = labelText,
                    Foreground = (Brush)parent.FindResource("LabelFg"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = margin,
                };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                if (valueControl is not null)
                {
                    valueControl.SetValue(FrameworkElement.MarginProperty, margin);
                    Grid.SetRow(valueControl, row);
                    Grid.SetColumn(valueControl, 1);
                    grid.Children.Add(valueControl);
                }
                break;

            case UIElement element:
                // Full-width row — span both columns.
                element.SetValue(FrameworkElement.MarginProperty, margin);
                Grid.SetRow(element, row);
                Grid.SetColumn(element, 0);
                Grid.SetColumnSpan(element, 2);
                grid.Children.Add(element);
                break;
        }

        row++;
    }

    /// <summary>
    /// Create a standard 2-column settings grid with auto first column and star second column.
    /// </summary>
    public static Grid CreateFormGrid()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Create a read-only value TextBlock with wrapping styled for value cells.
    /// </summary>
    public static TextBlock CreateValueText(FrameworkElement parent, string text = "")
    {
        return new TextBlock
        {
            Text = text,
            Foreground = (Brush)parent.FindResource("ControlFg"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>
    /// Append a new label/value row to a settings grid. Returns both inner
    /// elements so the caller can update them later. Increments
    /// <paramref name="row"/> by 1.
    /// </summary>
    public static (TextBlock Label, TextBlock Value) AddValueRow(Grid grid, ref int row, string label, FrameworkElement parent, string initial = "")
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var margin = row == 0 ? new Thickness(0) : new Thickness(0, 6, 0, 0);
        var labelElem = new TextBlock
        {
            Text = label,
            Foreground = (Brush)parent.FindResource("LabelFg"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
        };
        Grid.SetRow(labelElem, row);
        Grid.SetColumn(labelElem, 0);
        grid.Children.Add(labelElem);

        var valueElem = CreateValueText(parent, initial);
        valueElem.Margin = margin;
        Grid.SetRow(valueElem, row);
        Grid.SetColumn(valueElem, 1);
        grid.Children.Add(valueElem);

        row++;
        return (labelElem, valueElem);
    }

    /// <summary>
    /// Create a read-only value TextBox styled with <c>MonoValueBox</c> for
    /// technical settings (URLs, paths, file names, device IDs) so they can be
    /// selected and copied.
    /// </summary>
    public static TextBox CreateMonoValueBox(FrameworkElement parent, string text = "")
    {
        return new TextBox
        {
            Text = text,
            Style = (System.Windows.Style)parent.FindResource("MonoValueBox"),
        };
    }

    /// <summary>
    /// Same as <see cref="AddValueRow"/> but with a copyable mono-styled TextBox
    /// in the value column.
    /// </summary>
    public static (TextBlock Label, TextBox Value) AddMonoValueRow(Grid grid, ref int row, string label, FrameworkElement parent, string initial = "")
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var margin = row == 0 ? new Thickness(0) : new Thickness(0, 6, 0, 0);
        var labelElem = new TextBlock
        {
            Text = label,
            Foreground = (Brush)parent.FindResource("LabelFg"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
        };
        Grid.SetRow(labelElem, row);
        Grid.SetColumn(labelElem, 0);
        grid.Children.Add(labelElem);

        var valueElem = CreateMonoValueBox(parent, initial);
        valueElem.Margin = margin;
        Grid.SetRow(valueElem, row);
        Grid.SetColumn(valueElem, 1);
        grid.Children.Add(valueElem);

        row++;
        return (labelElem, valueElem);
    }

    /// <summary>"Yes" / "No" for boolean settings displays.</summary>
    public static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>"Enabled" / "Disabled" for boolean settings displays.</summary>
    public static string EnabledDisabled(bool value) => value ? "Enabled" : "Disabled";

    /// <summary>"30 fps" or "Native" for frame-rate display, where 0 means native.</summary>
    public static string FrameRateText(int frameRate) => frameRate == 0 ? "Native" : $"{frameRate} fps";

    /// <summary>"30 fps" or "30 fps (default)" — screen-capture variant where 0 implies default.</summary>
    public static string ScreenFrameRateText(int frameRate) => frameRate <= 0 ? "30 fps (default)" : $"{frameRate} fps";

    /// <summary>"PNG" or "JPEG" depending on whether the configured format is jpg/jpeg.</summary>
    public static string FormatText(string format) =>
        format?.ToLowerInvariant() is "jpg" or "jpeg" ? "JPEG" : "PNG";
}
