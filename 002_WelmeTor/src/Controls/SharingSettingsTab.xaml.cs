/*
 * Edits the sharing part of the app settings: a reorderable list of email addresses, plus
 * checkboxes choosing which actions appear for screenshots and for videos. LoadSettings copies
 * settings into the controls, and ApplyToSettings writes them back. The email list is one
 * observable collection, bound as the list's items source and shared with a drag-and-drop helper,
 * so reordering, adding and removing all act on the collection ApplyToSettings reads.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

public partial class SharingSettingsTab : System.Windows.Controls.UserControl
{
    private readonly ObservableCollection<EmailAddressItem> _emailAddresses = new();
    private DragDropListHelper<EmailAddressItem> _emailDragDrop;

    public SharingSettingsTab()
    {
        InitializeComponent();
        // The helper gets the same collection instance as the ItemsSource, so moves it makes show
        // in the list and in saved settings.
        _emailDragDrop = new DragDropListHelper<EmailAddressItem>(EmailAddressesList, _emailAddresses);
        EmailAddressesList.ItemsSource = _emailAddresses;
    }

    public void LoadSettings(AppSettings settings)
    {
        // Clearing first makes a repeated load replace the entries rather than append to them.
        _emailAddresses.Clear();
        foreach (var address in settings.Sharing.EmailAddresses)
            _emailAddresses.Add(new EmailAddressItem { Address = address });

        ShowSaveAsCheck.IsChecked = settings.Sharing.ScreenshotActions.ShowSaveAs;
        ShowCopyToClipboardCheck.IsChecked = settings.Sharing.ScreenshotActions.ShowCopyToClipboard;
        ShowEmailCheck.IsChecked = settings.Sharing.ScreenshotActions.ShowEmail;
        ShowGenerateQrCodeCheck.IsChecked = settings.Sharing.ScreenshotActions.ShowGenerateQrCode;

        VideoShowSaveAsCheck.IsChecked = settings.Sharing.VideoActions.ShowSaveAs;
        VideoShowEmailCheck.IsChecked = settings.Sharing.VideoActions.ShowEmail;
        VideoShowGenerateQrCodeCheck.IsChecked = settings.Sharing.VideoActions.ShowGenerateQrCode;
    }

    public void ApplyToSettings(AppSettings settings)
    {
        settings.Sharing.EmailAddresses = _emailAddresses
            .Select(ea => ea.Address.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        // A cleared or indeterminate checkbox (null) counts as false.
        settings.Sharing.ScreenshotActions = new ActionSettings
        {
            ShowSaveAs = ShowSaveAsCheck.IsChecked ?? false,
            ShowCopyToClipboard = ShowCopyToClipboardCheck.IsChecked ?? false,
            ShowEmail = ShowEmailCheck.IsChecked ?? false,
            ShowGenerateQrCode = ShowGenerateQrCodeCheck.IsChecked ?? false
        };
        settings.Sharing.VideoActions = new ActionSettings
        {
            ShowSaveAs = VideoShowSaveAsCheck.IsChecked ?? false,
            ShowCopyToClipboard = false,
            ShowEmail = VideoShowEmailCheck.IsChecked ?? false,
            ShowGenerateQrCode = VideoShowGenerateQrCodeCheck.IsChecked ?? false
        };
    }

    /// <summary>
    /// This tab never reports a validation error.
    /// </summary>
    public string? ValidateSettings() => null;

    private void AddEmailAddress_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Starts as an empty row for the user to type into; it is discarded on apply if left
        // blank.
        _emailAddresses.Add(new EmailAddressItem { Address = "" });
    }

    private void RemoveEmailAddress_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked button's DataContext is its row's item, which identifies the entry to
        // remove.
        if (sender is System.Windows.Controls.Button btn && btn.DataContext is EmailAddressItem item)
        {
            _emailAddresses.Remove(item);
        }
    }

    private void EmailAddressesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // These handlers forward to the helper, which keeps the drag state between events.
        _emailDragDrop.OnPreviewMouseLeftButtonDown(e);
    }

    private void EmailAddressesList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _emailDragDrop.OnPreviewMouseMove(e);
    }

    private void EmailAddressesList_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        _emailDragDrop.OnDragOver(e);
    }

    private void EmailAddressesList_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        _emailDragDrop.OnDragLeave(e);
    }

    private void EmailAddressesList_Drop(object sender, System.Windows.DragEventArgs e)
    {
        _emailDragDrop.OnDrop(e);
    }

    private void ListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        DragDropListHelper<EmailAddressItem>.HandlePreviewMouseWheel(sender, e);
    }
}
