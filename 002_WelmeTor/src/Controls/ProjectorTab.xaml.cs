/*
 * Mirrors a ProjectorControlService in a WPF tab. Attach stores the service, hooks RefreshUI to
 * its StateChanged event and renders once. Each refresh rebuilds the power text and indicator,
 * target, check age, error line, button states, dynamic input buttons, info grid and automation
 * summary from the service's current Status. Buttons go through RunAction to ExecuteActionAsync,
 * and Refresh asks for a forced poll; neither task is awaited, so the display changes only on a
 * later RefreshUI. Before Attach, RefreshUI and the click handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Services;
using WelmeTor.Services.Projector;

namespace WelmeTor.Controls;

/// <summary>
/// Flotilla Projector tab: power indicator, input-switch buttons gated by the
/// driver profile's actual supported actions, device info and a summary of the
/// power automation settings.
/// </summary>
public partial class ProjectorTab : UserControl
{
    /// <summary>
    /// Manual input buttons offered when the driver actually wires them, in display
    /// order. Only actions the wired driver profile reports are rendered, so no control
    /// exists that would silently no-op against an unauthored placeholder.
    /// </summary>
    private static readonly (string Action, string Label)[] InputLabels =
    {
        ("input_hdmi1", "HDMI 1"),
        ("input_hdmi2", "HDMI 2"),
        ("input_rgb", "RGB / PC"),
        ("input_dp", "DisplayPort"),
        ("input_hdbaset", "HDBaseT"),
    };

    /// <summary>Stable ordering for status details; unknown keys are appended after these.</summary>
    private static readonly (string Key, string Label)[] InfoLabels =
    {
        ("model_name", "Model"),
        ("name", "Projector name"),
        ("lamp_hours", "Lamp hours"),
        ("source", "Input source"),
        ("picture_mode", "Picture mode"),
        ("lamp_mode", "Lamp mode"),
        ("error_status", "Error status"),
    };

    /// <summary>
    /// Null until Attach; each use checks for null first.
    /// </summary>
    private ProjectorControlService? _service;

    public ProjectorTab()
    {
        InitializeComponent();
    }

    public void Attach(ProjectorControlService service)
    {
        _service = service;
        service.StateChanged += RefreshUI;
        RefreshUI();
    }

    public void RefreshUI()
    {
        // Copies the field to a local so the null check and every later use see the same instance.
        var service = _service;
        if (service is null) return;

        var status = service.Status;
        // Known power states win; any other state falls back to reachability, so unknown power
        // with Unreachable health reads "Unreachable".
        PowerText.Text = status.Power switch
        {
            ProjectorPowerState.On => "On",
            ProjectorPowerState.Off => "Off",
            ProjectorPowerState.Warming => "Warming up…",
            ProjectorPowerState.Cooling => "Cooling down…",
            _ => status.Health switch
            {
                ProjectorReachability.Unreachable => "Unreachable",
                ProjectorReachability.Indeterminate => "No usable reply",
                _ => "Unknown",
            },
        };

        // Unknown power with Ok health gets the off colour, not the bad colour, because the device
        // still replied.
        PowerIndicator.Fill = status.Power switch
        {
            ProjectorPowerState.On => (Brush)FindResource("StatusGoodFg"),
            ProjectorPowerState.Warming or ProjectorPowerState.Cooling => (Brush)FindResource("StatusWarnFg"),
            ProjectorPowerState.Off => (Brush)FindResource("StatusOffFg"),
            _ => status.Health == ProjectorReachability.Ok ? (Brush)FindResource("StatusOffFg") : (Brush)FindResource("StatusBadFg"),
        };

        // An empty Host means no projector is set; otherwise shows host, port and protocol
        // together.
        TargetText.Text = status.Host.Length > 0
            ? $"{status.Host}:{status.Port} ({status.Protocol})"
            : "No projector configured";
        // The property pattern binds LastCheckedUtc only when it has a value.
        CheckedText.Text = status.LastCheckedUtc is { } when
            ? $"Last checked {FormatAge(DateTime.UtcNow - when)}"
            : "Not checked yet";
        ErrorText.Text = status.LastError ?? "";
        ErrorText.Visibility = status.LastError is null ? Visibility.Collapsed : Visibility.Visible;

        // While a command is in flight, every command button, including the input buttons built
        // below, is disabled until a later refresh clears the flag.
        bool busy = status.CommandInFlight;
        PowerOnButton.IsEnabled = !busy;
        PowerOffButton.IsEnabled = !busy;
        RestartButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        // Restart is hidden outright, not just disabled, when the driver does not report that
        // action.
        RestartButton.Visibility = service.SupportsAction("restart") ? Visibility.Visible : Visibility.Collapsed;

        RenderInputButtons(service, busy);
        RenderInfo(status);
        RenderAutomation(service);
    }

    private void RenderInputButtons(ProjectorControlService service, bool busy)
    {
        // Buttons are rebuilt on every refresh, so old buttons and their handlers are dropped.
        InputButtons.Children.Clear();
        var supported = service.SupportedInputActions();
        InputGroup.Visibility = supported.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var action in supported)
        {
            // With no match, FirstOrDefault returns a default tuple whose Label is null, so ??
            // shows the raw action; an unlisted "input_sdi" appears as "input_sdi".
            string label = InputLabels.FirstOrDefault(l => l.Action == action).Label ?? action;
            var button = new Button
            {
                Content = label,
                Style = (Style)FindResource("SmallSecondaryButton"),
                Margin = new Thickness(0, 0, 8, 8),
                IsEnabled = !busy,
                Tag = action,
            };
            // Tag carries the action string that Input_Click reads back.
            button.Click += Input_Click;
            InputButtons.Children.Add(button);
        }
    }

    private void RenderInfo(ProjectorStatus status)
    {
        // Children and row definitions are both cleared, otherwise rows from earlier refreshes
        // would pile up.
        InfoGrid.Children.Clear();
        InfoGrid.RowDefinitions.Clear();

        // Known fields first (stable order), then any response fields beyond the known set.
        var rows = InfoLabels.Where(l => status.Info.ContainsKey(l.Key))
            .Select(l => (Label: l.Label, Value: status.Info[l.Key]))
            .Concat(status.Info
                .Where(kv => InfoLabels.All(l => l.Key != kv.Key))
                .Select(kv => (Label: kv.Key, Value: kv.Value)))
            .ToList();

        InfoGroup.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        for (int i = 0; i < rows.Count; i++)
        {
            // One auto-height row per entry: the label goes in column 0 and the value in column 1.
            InfoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The first row has no top margin, and later rows use SmallFieldSpacing.
            var labelBlock = new TextBlock
            {
                Text = rows[i].Label + ":",
                Foreground = (Brush)FindResource("LabelFg"),
                Margin = i == 0 ? new Thickness(0) : (Thickness)FindResource("SmallFieldSpacing"),
            };
            Grid.SetRow(labelBlock, i);
            Grid.SetColumn(labelBlock, 0);
            InfoGrid.Children.Add(labelBlock);

            var valueBlock = new TextBlock
            {
                Text = rows[i].Value,
                Foreground = (Brush)FindResource("ControlFg"),
                TextWrapping = TextWrapping.Wrap,
                Margin = i == 0 ? new Thickness(0) : (Thickness)FindResource("SmallFieldSpacing"),
            };
            Grid.SetRow(valueBlock, i);
            Grid.SetColumn(valueBlock, 1);
            InfoGrid.Children.Add(valueBlock);
        }
    }

    private void RenderAutomation(ProjectorControlService service)
    {
        var automation = service.Automation;
        if (automation is null)
        {
            AutomationText.Text = "—";
            return;
        }

        // With AutoOn true at 10, AutoOff true, OffAfter 0 and gap 30, the text reads "Turns on 10
        // min before a booking starts; turns off when a booking ends (unless the next one starts
        // within 30 min). Authored in the web portal."
        var bits = new List<string>
        {
            automation.AutoOn
                ? $"Turns on {automation.ProjectorOnBeforeMinutes} min before a booking starts"
                : "Automatic power-on is off",
            automation.AutoOff
                ? (automation.ProjectorOffAfterMinutes > 0
                    ? $"turns off {automation.ProjectorOffAfterMinutes} min after a booking ends " +
                      $"(unless the next one starts within {automation.ProjectorStayOnGapMinutes} min)"
                    : $"turns off when a booking ends (unless the next one starts within {automation.ProjectorStayOnGapMinutes} min)")
                : "automatic power-off is off",
        };

        AutomationText.Text = string.Join("; ", bits) + ". Authored in the web portal.";
    }

    /// <summary>
    /// Thresholds overlap by unit. 45 s gives "45 s ago", 95 s gives "2 min ago", 126 min gives
    /// "2.1 h ago". A negative age from clock skew falls under 5 s and gives "just now".
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age.TotalSeconds < 5) return "just now";
        if (age.TotalSeconds < 90) return $"{age.TotalSeconds:0} s ago";
        if (age.TotalMinutes < 90) return $"{age.TotalMinutes:0} min ago";
        return $"{age.TotalHours:0.#} h ago";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The task is not awaited, so the handler returns at once.
        _service?.RefreshAsync(force: true);
    }

    private void PowerOn_Click(object sender, RoutedEventArgs e) => RunAction("power_on");
    private void PowerOff_Click(object sender, RoutedEventArgs e) => RunAction("power_off");
    private void Restart_Click(object sender, RoutedEventArgs e) => RunAction("restart");
    private void Input_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern ignores any sender that is not a Button with a string Tag.
        if (sender is Button { Tag: string action }) RunAction(action);
    }

    private void RunAction(string action)
    {
        if (_service is null) return;
        // The discard marks the call as not awaited. ManualTab tags the command as coming from
        // this tab, not from automation.
        _ = _service.ExecuteActionAsync(action, ProjectorCommandOrigin.ManualTab);
    }
}
