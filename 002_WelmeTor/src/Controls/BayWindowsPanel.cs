/*
 * Lists the tiles from a delegate handed to Attach, one grid row each, with a name on the left
 * and, on the right, a colored dot, the state text and an optional window line. While the card is
 * visible it redraws at once and then every five seconds; it stops refreshing when hidden. A
 * failed read is logged and leaves the last drawn rows on screen.
 */
using WelmeTor.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WelmeTor.Controls;

/// <summary>
/// The windows standing on this bay, reported by the machine that stands on it. The bay console is
/// the same screen everywhere: reading staff_device asks less of the writer, costs nothing extra,
/// and every station's console then reports the same way. Changes happen in Staff → devices, so
/// this card shows and never offers.
/// </summary>
public sealed class BayWindowsPanel : GroupBox
{
    private readonly Grid _rows = new();
    /// <summary>
    /// Runs only while the card is visible, because the visibility handler starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Null until Attach is called, and Render then draws no rows.
    /// </summary>
    private Func<IReadOnlyList<StaffTile>>? _read;

    public BayWindowsPanel()
    {
        Header = "Windows standing on this bay";
        this.SetResourceReference(StyleProperty, "ConsoleCard");

        // Names are sized to their content, and the state cells take the remaining width.
        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var note = new TextBlock { Text = "Changing any of these happens in Staff controls or the portal.", TextWrapping = TextWrapping.Wrap };
        note.SetResourceReference(StyleProperty, "ConsoleNote");

        var panel = new StackPanel();
        panel.Children.Add(_rows);
        panel.Children.Add(note);
        Content = panel;

        _timer.Tick += (_, _) => Render();
        IsVisibleChanged += (_, _) =>
        {
            // Drawing on becoming visible shows fresh rows at once instead of waiting up to five
            // seconds for the first tick.
            if (IsVisible) { Render(); _timer.Start(); }
            else _timer.Stop();
        };
    }

    public void Attach(Func<IReadOnlyList<StaffTile>> read)
    {
        _read = read;
        // A hidden card is not drawn here; it is drawn when it next becomes visible.
        if (IsVisible) Render();
    }

    private void Render()
    {
        IReadOnlyList<StaffTile> tiles;
        // A throwing delegate returns before the clear below, so the previous rows remain.
        try { tiles = _read?.Invoke() ?? Array.Empty<StaffTile>(); }
        catch (Exception ex) { App.LogError("StaffControls", "the console's windows card could not be read: " + ex.Message); return; }

        // Both children and row definitions are rebuilt on each pass, so a shorter list leaves no
        // stale rows behind.
        _rows.Children.Clear();
        _rows.RowDefinitions.Clear();
        for (var i = 0; i < tiles.Count; i++)
        {
            _rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Add(Text(tiles[i].Name, "LabelFg"), i, 0);

            var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(WidthProperty, "ConsoleDotSize");
            dot.SetResourceReference(HeightProperty, "ConsoleDotSize");
            dot.SetResourceReference(MarginProperty, "ConsoleDotMargin");
            // Good, Warn and Bad map to their own status brushes, and any other value falls back
            // to the off brush.
            dot.SetResourceReference(Shape.FillProperty, tiles[i].Dot switch
            {
                StaffTileDot.Good => "StatusGoodFg",
                StaffTileDot.Warn => "StatusWarnFg",
                StaffTileDot.Bad => "StatusBadFg",
                _ => "StatusOffFg",
            });
            var state = new DockPanel();
            // Because the dot is docked left, the state text added after it fills the rest of the
            // DockPanel.
            DockPanel.SetDock(dot, Dock.Left);
            state.Children.Add(dot);
            state.Children.Add(Text(tiles[i].State, "ControlFg"));

            var cell = new StackPanel();
            cell.Children.Add(state);
            // When the window text is empty, the cell holds only the dot and the state line.
            if (tiles[i].Window.Length > 0)
            {
                var window = Text(tiles[i].Window, "SecondaryFg");
                window.SetResourceReference(TextBlock.FontSizeProperty, "UtilityFontSize");
                cell.Children.Add(window);
            }
            Add(cell, i, 1);
        }
    }

    private static TextBlock Text(string text, string brushKey)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private void Add(FrameworkElement cell, int row, int column)
    {
        var border = new Border
        {
            Child = cell,
        };
        border.SetResourceReference(Border.PaddingProperty, "ConsoleCellPadding");
        border.SetResourceReference(Border.BorderBrushProperty, "ConsoleLineBg");
        // Only rows after the first get a top line, so lines separate the rows without drawing one
        // above row 0.
        if (row > 0) border.SetResourceReference(Border.BorderThicknessProperty, "ConsoleLineTop");
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        _rows.Children.Add(border);
    }
}
