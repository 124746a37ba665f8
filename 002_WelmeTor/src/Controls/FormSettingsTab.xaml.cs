/*
 * WPF settings tab for choosing the simulator and editing two ordered lists, game types and league
 * nights. LoadSettings copies AppSettings into observable collections that the list boxes display.
 * Add and remove buttons edit those collections, and drag-and-drop events pass through to a helper
 * that reorders them. ApplyToSettings writes the edited rows back, trimming names, dropping blank
 * rows and falling back to defaults when a list would be empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

public partial class FormSettingsTab : UserControl
{
    /// <summary>
    /// The same collection instance is the list's ItemsSource and the drag-drop helper's backing
    /// list, so a drag reorder changes the order that ApplyToSettings saves.
    /// </summary>
    private readonly ObservableCollection<GameTypeItem> _gameTypes = [];
    private DragDropListHelper<GameTypeItem>? _gameTypesDragDrop;

    private readonly ObservableCollection<LeagueNightItem> _leagueNights = [];
    private DragDropListHelper<LeagueNightItem>? _leagueNightsDragDrop;

    public FormSettingsTab()
    {
        InitializeComponent();
        // The helpers are built after InitializeComponent because only then do the named list
        // boxes exist.
        _gameTypesDragDrop = new DragDropListHelper<GameTypeItem>(GameTypesList, _gameTypes);
        _leagueNightsDragDrop = new DragDropListHelper<LeagueNightItem>(LeagueNightsList, _leagueNights);
        GameTypesList.ItemsSource = _gameTypes;
        LeagueNightsList.ItemsSource = _leagueNights;
    }

    public void LoadSettings(AppSettings settings)
    {
        // Simulator combobox
        SimulatorComboBox.ItemsSource = Enum.GetValues<SimulatorType>()
            .Select(s => new { Value = s, Display = s.DisplayName() })
            .ToList();
        SimulatorComboBox.DisplayMemberPath = "Display";
        SimulatorComboBox.SelectedValuePath = "Value";
        // Set after both paths so the enum value is matched against each item's Value member
        // rather than against the anonymous object.
        SimulatorComboBox.SelectedValue = settings.GameSetup.Simulator;

        // Game types
        _gameTypes.Clear();
        // Settings are copied into separate editable items, so edits change nothing in AppSettings
        // until ApplyToSettings runs.
        foreach (GameTypeConfig gt in settings.GameSetup.GameTypes)
            _gameTypes.Add(new GameTypeItem
            {
                Name = gt.Name,
                ShowCourse = gt.ShowCourse,
                ShowLeagueNight = gt.ShowLeagueNight
            });

        // League nights
        _leagueNights.Clear();
        foreach (string night in settings.GameSetup.LeagueNights)
            _leagueNights.Add(new LeagueNightItem { Name = night });
    }

    public void ApplyToSettings(AppSettings settings)
    {
        // Build game types list and save — ensure at least one row
        var gameTypes = new System.Collections.Generic.List<GameTypeConfig>();
        // Row 0 is kept even when its name is blank, and later blank rows are dropped. For
        // example, rows "", "  ", "League" save as "" and "League". Because row 0 always survives,
        // the five-entry default below applies only when every row was removed.
        for (var i = 0; i < _gameTypes.Count; i++)
        {
            GameTypeItem gt = _gameTypes[i];
            // Always preserve the first game type, even if name is empty
            if (i == 0 || !string.IsNullOrWhiteSpace(gt.Name))
                gameTypes.Add(new GameTypeConfig
                {
                    Name = gt.Name.Trim(),
                    ShowCourse = gt.ShowCourse,
                    ShowLeagueNight = gt.ShowLeagueNight
                });
        }

        // Ensure at least one default game type exists
        if (gameTypes.Count == 0)
            gameTypes =
            [
                new GameTypeConfig { Name = "", ShowCourse = true, ShowLeagueNight = false },
                new GameTypeConfig { Name = "Driving Range", ShowCourse = false, ShowLeagueNight = false },
                new GameTypeConfig { Name = "Regular Round", ShowCourse = true, ShowLeagueNight = false },
                new GameTypeConfig { Name = "League", ShowCourse = true, ShowLeagueNight = true },
                new GameTypeConfig { Name = "Tour", ShowCourse = true, ShowLeagueNight = true }
            ];

        // Build league nights list and save — ensure at least one row
        var leagueNights = _leagueNights.Select(ln => ln.Name.Trim()).Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        // When every league night is blank or removed, the seven weekday names are saved in their
        // place.
        if (leagueNights.Count == 0)
            leagueNights = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

        // If nothing is selected, the simulator falls back to GSPro.
        settings.GameSetup.Simulator = (SimulatorType)(SimulatorComboBox.SelectedValue ?? SimulatorType.GSPro);
        settings.GameSetup.GameTypes = gameTypes;
        settings.GameSetup.LeagueNights = leagueNights;
    }

    public string? ValidateSettings()
    {
        // Always returns null, so this tab reports no validation message.
        return null;
    }

    private void AddGameType_Click(object sender, RoutedEventArgs e)
    {
        _gameTypes.Add(new GameTypeItem { Name = "" });
    }

    private void RemoveGameType_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button sits inside a row, so its DataContext is the item to delete.
        if (sender is Button btn && btn.DataContext is GameTypeItem item) _gameTypes.Remove(item);
    }

    private void AddLeagueNight_Click(object sender, RoutedEventArgs e)
    {
        _leagueNights.Add(new LeagueNightItem { Name = "" });
    }

    private void RemoveLeagueNight_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is LeagueNightItem item) _leagueNights.Remove(item);
    }

    /// <summary>
    /// Mouse and drag events for the game types list go to its own helper, which does the drag
    /// detection and reordering.
    /// </summary>
    private void GameTypesList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _gameTypesDragDrop?.OnPreviewMouseLeftButtonDown(e);
    }

    private void GameTypesList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _gameTypesDragDrop?.OnPreviewMouseMove(e);
    }

    private void GameTypesList_DragOver(object sender, DragEventArgs e)
    {
        _gameTypesDragDrop?.OnDragOver(e);
    }

    private void GameTypesList_DragLeave(object sender, DragEventArgs e)
    {
        _gameTypesDragDrop?.OnDragLeave(e);
    }

    private void GameTypesList_Drop(object sender, DragEventArgs e)
    {
        _gameTypesDragDrop?.OnDrop(e);
    }

    /// <summary>
    /// League nights have a separate helper so that drags can't move items between the two lists.
    /// </summary>
    private void LeagueNightsList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _leagueNightsDragDrop?.OnPreviewMouseLeftButtonDown(e);
    }

    private void LeagueNightsList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _leagueNightsDragDrop?.OnPreviewMouseMove(e);
    }

    private void LeagueNightsList_DragOver(object sender, DragEventArgs e)
    {
        _leagueNightsDragDrop?.OnDragOver(e);
    }

    private void LeagueNightsList_DragLeave(object sender, DragEventArgs e)
    {
        _leagueNightsDragDrop?.OnDragLeave(e);
    }

    private void LeagueNightsList_Drop(object sender, DragEventArgs e)
    {
        _leagueNightsDragDrop?.OnDrop(e);
    }

    private void ListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel handling uses the helper's static method with the sender passed in, not one of the
        // two helper instances.
        DragDropListHelper<GameTypeItem>.HandlePreviewMouseWheel(sender, e);
    }
}
