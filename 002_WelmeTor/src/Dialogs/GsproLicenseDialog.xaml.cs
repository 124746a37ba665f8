/*
 * Lets the user type a simulator license key and enables Save only when the normalized key is
 * valid and differs from the current one. Saving calls the license service's SetAsync with the key
 * and the tag "console". A failed reply keeps the dialog open and shows the error, with an extra
 * hint when its kind is service_unavailable. On success the window closes with DialogResult true.
 */
using System.Windows;
using GspTools.Core.Configuration;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// Modal prompt for the simulator license key. Writes through the update
/// service; the console itself does not write the key.
/// </summary>
public partial class GsproLicenseDialog : Window
{
    private readonly GsproLicenseService _license;
    private readonly string _currentKey;

    public GsproLicenseDialog(GsproLicenseService license, string currentKey)
    {
        InitializeComponent();
        _license = license;
        _currentKey = currentKey;
        Loaded += (_, _) =>
        {
            UiAnimations.PlayDialogEntrance(OuterBorder, EntranceScale, EntranceSlide);
            KeyBox.Focus();
        };
    }

    /// <summary>The typed key when it's a valid, different key; else null.</summary>
    private string? Candidate()
    {
        var key = GsProLicenseFile.NormalizeKey(KeyBox.Text);
        // If the typed text normalizes to the current key, this returns null, so an unchanged key
        // can never be saved.
        return key != null && key != _currentKey ? key : null;
    }

    private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Each keystroke re-applies the Candidate rule and hides any earlier save error.
        SaveButton.IsEnabled = Candidate() != null;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void KeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return && SaveButton.IsEnabled)
            SaveButton_Click(sender, e);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var key = Candidate();
        if (key == null) return;
        SetSaving(true);
        var reply = await _license.SetAsync(key, "console");
        SetSaving(false);
        if (!reply.Ok)
        {
            ErrorText.Text = reply.ErrorKind == "service_unavailable"
                ? "Not saved: " + reply.Error + ". Only the WelmeTor update service can write the key."
                : "Not saved: " + reply.Error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetSaving(bool saving)
    {
        // Re-checks Candidate instead of simply re-enabling, so after a failed save the button
        // still matches the text in the box.
        SaveButton.IsEnabled = !saving && Candidate() != null;
        SaveButton.Content = saving ? "Saving..." : "Save";
        KeyBox.IsEnabled = !saving;
    }
}
