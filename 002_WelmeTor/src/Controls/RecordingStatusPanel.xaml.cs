/*
 * Shows one status line per recording source together with a start/stop button. Callers push
 * updates through UpdateSourceStatus, which finds or creates the row for a label in the observable
 * Sources list bound to StatusItems. The button's text and style come only from
 * UpdateRecordingButton, and a click just invokes the ToggleRecording callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelmeTor.Controls;

public class SourceStatusItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Fixed at construction; UpdateSourceStatus uses it as the key for finding a row.
    /// </summary>
    public string Label { get; }
    public string LabelText => Label + ":";
    
    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        // Raises PropertyChanged on every set, even when the text is unchanged.
        set { _statusText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusText))); }
    }
    
    private Brush _statusColor = Brushes.Gray;
    public Brush StatusColor
    {
        get => _statusColor;
        set { _statusColor = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusColor))); }
    }
    
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public SourceStatusItem(string label)
    {
        Label = label;
    }
}

public partial class RecordingStatusPanel : UserControl
{
    /// <summary>
    /// Defaults to Visible.
    /// </summary>
    public static readonly DependencyProperty ToggleButtonVisibilityProperty =
        DependencyProperty.Register(
            nameof(ToggleButtonVisibility),
            typeof(Visibility),
            typeof(RecordingStatusPanel),
            new PropertyMetadata(Visibility.Visible));

    public Visibility ToggleButtonVisibility
    {
        get => (Visibility)GetValue(ToggleButtonVisibilityProperty);
        set => SetValue(ToggleButtonVisibilityProperty, value);
    }

    /// <summary>
    /// Left null, a click does nothing.
    /// </summary>
    public System.Action? ToggleRecording { get; set; }

    public ObservableCollection<SourceStatusItem> Sources { get; } = new();

    public RecordingStatusPanel()
    {
        InitializeComponent();
        StatusItems.ItemsSource = Sources;
    }

    public void UpdateSourceStatus(string label, string text, Brush color)
    {
        // Exact label match; a new label appends a row, so rows stay in the order each label was
        // first reported.
        var existing = Sources.FirstOrDefault(s => s.Label == label);
        if (existing == null)
        {
            existing = new SourceStatusItem(label);
            Sources.Add(existing);
        }
        existing.StatusText = text;
        existing.StatusColor = color;
    }

    public void ClearStatuses()
    {
        Sources.Clear();
    }

    public void UpdateRecordingButton(bool isRecording)
    {
        // The panel keeps no recording state of its own, so the caller must call this after each
        // toggle.
        RecordingToggleButton.Content = isRecording ? "Stop Recording" : "Start Recording";
        RecordingToggleButton.Style = (Style)FindResource(isRecording ? "DangerButton" : "PrimaryButton");
    }

    private void RecordingToggleButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleRecording?.Invoke();
    }
}
