/*
 * Shows the state of one projector service in a hidden-until-ready panel: Attach stores the
 * service and subscribes RefreshUI to its StateChanged event, so every state change rebuilds the
 * whole readout from service.Status and service.Automation. The panel is visible only while the
 * service is active and Allowed is true. The detail grid lists known info keys first, under
 * friendly labels, then any other keys under their raw names. The refresh button asks the service
 * for a forced poll and stays disabled while a command is in flight.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;

namespace WelmeTor.Controls;

/// <summary>
/// Projector health readout: a power/reachability indicator, the model/lamp-hours/input
/// detail, and a short summary of the automatic power-on/power-off settings.
/// </summary>
public partial class ProjectorStatusPanel : UserControl
{
    /// <summary>Field labels shown in the detail grid, in display order.</summary>
    private static readonly (string Key, string Text)[] InfoLabels =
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
    /// Null until Attach is called, and RefreshUI does nothing while it is null.
    /// </summary>
    private ProjectorControlService? _service;
    private bool _allowed = true;

    /// <summary>
    /// Whether projector status may be shown at all. The panel stays hidden until a
    /// <see cref="ProjectorControlService"/> is attached.
    /// </summary>
    public bool Allowed
    {
        get => _allowed;
        set
        {
            _allowed = value;
            // Only hides here; showing is left to RefreshUI, which also checks that the service is
            // active.
            if (_service is null || !value)
                Visibility = Visibility.Collapsed;
            RefreshUI();
        }
    }

    public ProjectorStatusPanel()
    {
        InitializeComponent();
    }

    /// <summary>Wires the panel to the service.</summary>
    public void Attach(ProjectorControlService service)
    {
        _service = service;
        // Each later state change redraws the panel through this handler.
        service.StateChanged += RefreshUI;
        RefreshUI();
    }

    public void RefreshUI()
    {
        var service = _service;
        if (service is null)
            return;

        // Visibility is recomputed on every refresh, so a hidden panel reappears once the service
        // becomes active again and Allowed is true.
        Visibility = service.IsActive && _allowed ? Visibility.Visible : Visibility.Collapsed;
        // An inactive service leaves the other fields as they were, since the panel is collapsed
        // anyway.
        if (!service.IsActive)
            return;

        var status = service.Status;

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
        PowerIndicator.Fill = status.Power switch
        {
            ProjectorPowerState.On => (System.Windows.Media.Brush)FindResource("StatusGoodFg"),
            ProjectorPowerState.Warming or ProjectorPowerState.Cooling => (System.Windows.Media.Brush)FindResource("StatusWarnFg"),
            ProjectorPowerState.Off => (System.Windows.Media.Brush)FindResource("StatusOffFg"),
            _ => status.Health == ProjectorReachability.Ok
                ? (System.Windows.Media.Brush)FindResource("StatusOffFg")
                : (System.Windows.Media.Brush)FindResource("StatusBadFg"),
        };

        TargetText.Text = status.Host.Length > 0
            ? $"{status.Host}:{status.Port} ({status.Protocol})"
            : "No projector configured";
        // The age is measured against the UTC clock, so LastCheckedUtc is compared as UTC.
        CheckedText.Text = status.LastCheckedUtc is { } when
            ? FormatAge(DateTime.UtcNow - when)
            : "Not checked yet";

        ErrorText.Text = status.LastError ?? "";
        ErrorText.Visibility = status.LastError is not null ? Visibility.Visible : Visibility.Collapsed;

        // Stops repeated forced refreshes while the service is still busy with a command.
        RefreshButton.IsEnabled = !status.CommandInFlight;

        RenderInfo(status);
        RenderAutomation(service);
    }

    private void RenderInfo(ProjectorStatus status)
    {
        // The grid is rebuilt from scratch on every refresh, so removed keys disappear.
        InfoGrid.Children.Clear();
        // Example: Info {lamp_hours: "1200", foo: "x"} gives the rows ("Lamp hours", "1200") then
        // ("foo", "x").
        var rows = InfoLabels
            .Where(l => status.Info.ContainsKey(l.Key))
            .Select(l => (Label: l.Text, Value: status.Info[l.Key]))
            .Concat(status.Info
                .Where(kv => InfoLabels.All(l => l.Key != kv.Key))
                .Select(kv => (Label: kv.Key, Value: kv.Value)))
            .ToList();

        InfoGrid.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each row adds two TextBlocks, label then value, in that order.
        foreach (var (label, value) in rows)
        {
            InfoGrid.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("FieldLabel") });
            InfoGrid.Children.Add(new TextBlock { Text = value, Style = (Style)FindResource("FieldValue") });
        }
    }

    private void RenderAutomation(ProjectorControlService service)
    {
        var auto = service.Automation;
        // No automation settings yields a dash rather than an empty line.
        if (auto is null)
        {
            AutomationText.Text = "—";
            return;
        }

        var on = auto.AutoOn
            ? $"Turns on {auto.ProjectorOnBeforeMinutes} min before a booking starts"
            : "Automatic power-on is off";
        var off = auto.AutoOff
            ? (auto.ProjectorOffAfterMinutes > 0
                ? $"turns off {auto.ProjectorOffAfterMinutes} min after a booking ends (unless the next one starts within {auto.ProjectorStayOnGapMinutes} min)"
                : $"turns off when a booking ends (unless the next one starts within {auto.ProjectorStayOnGapMinutes} min)")
            : "automatic power-off is off";
        AutomationText.Text = string.Join("; ", on, off) + ". Authored in the web portal.";
    }

    private static string FormatAge(TimeSpan age)
    {
        // A negative age, from a check time ahead of the local clock, also reads as "just now".
        if (age.TotalSeconds < 5)
            return "just now";
        // Example: 42 s gives "42 s ago"; 89.6 s rounds to "90 s ago".
        if (age.TotalSeconds < 90)
            return $"{age.TotalSeconds:0} s ago";
        if (age.TotalMinutes < 90)
            return $"{age.TotalMinutes:0} min ago";
        // Example: 150 minutes is past the 90-minute cutoff and gives "2.5 h ago".
        return $"{age.TotalHours:0.#} h ago";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_service is null)
            return;
        // The task is started and not awaited; the panel updates when the service raises
        // StateChanged.
        _ = _service.RefreshAsync(force: true);
    }
}
