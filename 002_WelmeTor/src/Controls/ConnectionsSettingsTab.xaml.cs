/*
 * Provides a WPF settings tab for email and cloud storage connections, building the input controls
 * for each provider from the field lists in EmailProviderRegistry and CloudProviderRegistry.
 * LoadSettings copies stored values into the fixed checkboxes and combos, then rebuilds the
 * per-provider controls. Text values come from AppSettings, and Password and Username values come
 * from CredentialVaultService. ApplyToSettings reads the controls back, writing non-core fields
 * into AppSettings and non-empty core fields to the vault. The two key-to-control maps are shared
 * by the rebuild, apply, test and detect code and are refilled on every provider change. Combo
 * indices are cast straight to the provider enums.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Models;
using WelmeTor.Services.CloudStorage;
using WelmeTor.Services.Email;
using WelmeTor.Windows;

namespace WelmeTor.Controls;

public partial class ConnectionsSettingsTab : UserControl
{
    /// <summary>
    /// Maps each field key of the email provider now shown to the input control built for it. Each
    /// rebuild clears and refills it, so it holds only the current provider's fields.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _emailProviderInputs = new();
    /// <summary>
    /// Cloud counterpart of the email map, with the same rule: after each rebuild it holds only the
    /// currently selected cloud provider's fields.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _cloudProviderInputs = new();
    /// <summary>
    /// Reassigned on each rebuild that produces at least one field. The test handler dereferences
    /// it with !, which holds because that handler is only attached to this button.
    /// </summary>
    private Button? _emailTestButton;
    private Button? _cloudTestButton;
    /// <summary>
    /// Exists only after a rebuild met a field whose key is "WebEndpoint"; DetectWebEndpoint_Click
    /// is attached only to it.
    /// </summary>
    private Button? _detectButton;
    /// <summary>
    /// Settings from the last LoadSettings call, reused when a combo selection changes. While it is
    /// null, rebuilt controls start with defaults: checkboxes checked, text empty, and no vault
    /// lookup.
    /// </summary>
    private AppSettings? _currentSettings;
    
    public ConnectionsSettingsTab()
    {
        // Must run first so that EmailProviderCombo and the field panels exist before they are
        // used below.
        InitializeComponent();
        
        // Populate email Provider combo
        foreach (EmailProvider provider in Enum.GetValues<EmailProvider>())
        {
            // Items are added in Enum.GetValues order, which is sorted by underlying value. The
            // combo index then equals the provider's numeric value when the values run 0, 1, 2
            // without gaps, and every (EmailProvider)SelectedIndex cast in this class depends on
            // that.
            EmailProviderCombo.Items.Add(EmailProviderRegistry.GetDisplayName(provider));
        }
    }
    
    public void LoadSettings(AppSettings settings)
    {
        // Stored before the combo index is set, because setting SelectedIndex can raise
        // SelectionChanged, and that handler rebuilds using _currentSettings. The explicit rebuild
        // after it covers the case where the index did not change, so no event fired; fields may
        // therefore be built twice.
        _currentSettings = settings;
        
        // Load email settings
        EmailProviderCombo.SelectedIndex = (int)settings.Connections.Email.Provider;
        
        // Build provider fields (TextBox/CheckBox controls)
        RebuildEmailProviderFields(settings.Connections.Email.Provider, settings);
        
        // A null (indeterminate) state is never produced here, because the stored value is a plain
        // bool.
        PreviewInsteadOfSendCheck.IsChecked = settings.Connections.Email.PreviewInsteadOfSend;
        
        // The two dependent checkboxes below are loaded exactly as stored. ApplyToSettings, not
        // this method, forces them off when cloud storage is disabled.
        CloudStorageEnabledCheck.IsChecked = settings.Connections.CloudStorage.Enabled;
        CloudUseForEmailCheck.IsChecked = settings.Connections.CloudStorage.UseForEmail;
        AutoSyncFromCloudCheck.IsChecked = settings.Connections.CloudStorage.AutoSyncFromCloud;
        // As with email, this assignment may fire CloudProviderCombo_SelectionChanged, which
        // rebuilds from _currentSettings. The next line rebuilds again so the fields exist even
        // when the index was already equal.
        CloudProviderCombo.SelectedIndex = (int)settings.Connections.CloudStorage.Provider;
        RebuildCloudProviderFields(settings.Connections.CloudStorage.Provider, settings);
    }
    
    /// <summary>
    /// Writes the current control state into settings and the vault. It reads from the provider
    /// maps, which reflect whichever provider the combo now shows, not necessarily the one loaded.
    /// </summary>
    public void ApplyToSettings(AppSettings settings)
    {
        // Save Email settings
        var emailProvider = (EmailProvider)EmailProviderCombo.SelectedIndex;
        // The combo index is cast back to the enum, relying on the index-to-value match set up in
        // the constructor.
        settings.Connections.Email.Provider = emailProvider;
        
        // A null IsChecked counts as false.
        settings.Connections.Email.PreviewInsteadOfSend = PreviewInsteadOfSendCheck.IsChecked ?? false;
        
        // Save non-secret provider fields to settings
        var fields = EmailProviderRegistry.GetFields(emailProvider);
        // Collects core values for the vault. They are kept out of AppSettings.
        var credValues = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            // A field with no control in the map is skipped, leaving its stored value untouched.
            if (_emailProviderInputs.TryGetValue(field.Key, out var element))
            {
                // Converts a control to text. Passwords are kept verbatim, checkboxes become
                // "true" or "false" in lower case (matching the "false" test in the rebuild), and
                // text boxes are trimmed. The same conversion appears in both test handlers.
                var val = element switch
                {
                    PasswordBox pb => pb.Password,
                    CheckBox cb => (cb.IsChecked ?? false).ToString().ToLowerInvariant(),
                    TextBox tb => tb.Text.Trim(),
                    _ => ""
                };
                
                // Core fields go to the vault instead of SetField.
                if (field.IsCore)
                {
                    // Empty core values are dropped, so a blank password box leaves the existing
                    // vault entry as it was rather than erasing it.
                    if (!string.IsNullOrEmpty(val))
                        credValues[field.Key] = val;
                }
                else
                {
                    // Non-core values are stored per provider even when empty, so clearing a text
                    // box does overwrite the stored value.
                    settings.Connections.Email.SetField(emailProvider, field.Key, val);
                }
            }
        }
        
        // Save credentials to vault
        if (credValues.Count > 0)
        {
            // The vault is called only when at least one core value was non-empty. With all core
            // fields blank, nothing is written.
            Services.CredentialVaultService.SaveEmailProviderCredentials(emailProvider, credValues);
        }
        
        // Save Cloud Storage settings
        var cloudProvider = (CloudStorageProvider)CloudProviderCombo.SelectedIndex;
        // Unchecked and null both store false.
        settings.Connections.CloudStorage.Enabled = CloudStorageEnabledCheck.IsChecked ?? false;
        // Stored true only when cloud storage is enabled and this box is also checked. For
        // example, Enabled unchecked with UseForEmail checked stores false.
        settings.Connections.CloudStorage.UseForEmail = (CloudStorageEnabledCheck.IsChecked ?? false) && (CloudUseForEmailCheck.IsChecked ?? false);
        // Gated on the enabled box in the same way as UseForEmail.
        settings.Connections.CloudStorage.AutoSyncFromCloud = (CloudStorageEnabledCheck.IsChecked ?? false) && (AutoSyncFromCloudCheck.IsChecked ?? false);
        // Cast from the combo index, as with the email provider.
        settings.Connections.CloudStorage.Provider = cloudProvider;
        
        // Save cloud provider fields
        var cloudFields = CloudProviderRegistry.GetFields(cloudProvider);
        // Core cloud values bound for the vault are gathered here.
        var cloudCredValues = new Dictionary<string, string>();
        foreach (var field in cloudFields)
        {
            // Fields lacking a control are skipped, as in the email loop.
            if (_cloudProviderInputs.TryGetValue(field.Key, out var element))
            {
                // Same conversion as the email loop: raw password, lower-case "true"/"false",
                // trimmed text.
                var val = element switch
                {
                    PasswordBox pb => pb.Password,
                    CheckBox cb => (cb.IsChecked ?? false).ToString().ToLowerInvariant(),
                    TextBox tb => tb.Text.Trim(),
                    _ => ""
                };
                
                // Core cloud fields go to the vault. Other fields go to the cloud settings via
                // SetField.
                if (field.IsCore)
                {
                    // Blank core values are omitted, so they never overwrite an existing vault
                    // entry.
                    if (!string.IsNullOrEmpty(val))
                        cloudCredValues[field.Key] = val;
                }
                else
                {
                    // Written even when empty.
                    settings.Connections.CloudStorage.SetField(cloudProvider, field.Key, val);
                }
            }
        }
        
        // Skipped entirely when no core value was entered.
        if (cloudCredValues.Count > 0)
        {
            Services.CredentialVaultService.SaveCloudProviderCredentials(cloudProvider, cloudCredValues);
        }
    }
    
    /// <summary>
    /// Always returns null. Required-field checks only happen in the two test handlers, when a test
    /// is run.
    /// </summary>
    public string? ValidateSettings()
    {
        // No global validation
        return null;
    }

    #region Email Event Handlers

    private void EmailProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index, such as -1 when the selection is cleared, is ignored rather than cast
        // to an undefined enum value.
        if (EmailProviderCombo.SelectedIndex < 0) return;
        
        var provider = (EmailProvider)EmailProviderCombo.SelectedIndex;
        // Rebuilding discards any unsaved edits in the previous provider's controls. The new
        // controls are prefilled from _currentSettings and the vault.
        RebuildEmailProviderFields(provider, _currentSettings);
    }

    /// <summary>
    /// Replaces the email field panel and _emailProviderInputs with one control per registry field
    /// for the given provider. After the fields, it appends a Test Connection button when the list
    /// is non-empty.
    /// </summary>
    private void RebuildEmailProviderFields(EmailProvider provider, AppSettings? settings)
    {
        // Returns while the XAML-named panel is still null, which can happen if a selection event
        // arrives before the panel field is connected.
        if (EmailProviderFieldsPanel == null) return;
        
        // The panel and the map are cleared together so the map never points at detached controls
        // from an earlier provider.
        EmailProviderFieldsPanel.Children.Clear();
        _emailProviderInputs.Clear();
        
        var fields = EmailProviderRegistry.GetFields(provider);
        
        foreach (var field in fields)
        {
            // Checkboxes are placed directly in the panel without a label column. They start
            // checked.
            if (field.InputType == FieldInputType.Checkbox)
            {
                var cb = new CheckBox
                {
                    Content = field.Label,
                    Foreground = (System.Windows.Media.Brush)FindResource("LabelFg"),
                    Margin = (Thickness)FindResource("FieldSpacing"),
                    IsChecked = true
                };
                
                if (settings != null)
                {
                    var val = settings.Connections.Email.GetField(provider, field.Key);
                    // Only the exact stored string "false" unchecks. An empty or missing value, or
                    // "False", shows checked.
                    cb.IsChecked = val != "false";
                }
                
                EmailProviderFieldsPanel.Children.Add(cb);
                _emailProviderInputs[field.Key] = cb;
            }
            else
            {
                // Text and Password fields use a grid layout
                var grid = new Grid();
                // SharedSizeGroup makes every label column the same width when an ancestor sets
                // Grid.IsSharedSizeScope; without that, each row sizes on its own.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "EmailProviderLabel" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Margin = (Thickness)FindResource("FieldSpacing");
                
                var label = new TextBlock
                {
                    Text = field.Label,
                    Foreground = (System.Windows.Media.Brush)FindResource("LabelFg"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = (Thickness)FindResource("LabelSpacing")
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
                
                FrameworkElement inputElement;
                
                // Password and Username values are loaded from the vault by provider and field
                // key. All other text fields are loaded from AppSettings.
                if (field.InputType == FieldInputType.Password)
                {
                    var passwordBox = new PasswordBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    // Load from credential vault
                    if (settings != null)
                    {
                        // The vault is only consulted when settings were passed. A null result
                        // leaves the box empty.
                        var val = Services.CredentialVaultService.LoadEmailCredential(provider, field.Key);
                        if (val != null) passwordBox.Password = val;
                    }
                    
                    inputElement = passwordBox;
                }
                else if (field.InputType == FieldInputType.Username)
                {
                    var textBox = new TextBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    // Load from credential vault
                    if (settings != null)
                    {
                        // Username text also comes from the vault rather than AppSettings.
                        var val = Services.CredentialVaultService.LoadEmailCredential(provider, field.Key);
                        if (val != null) textBox.Text = val;
                    }
                    
                    inputElement = textBox;
                }
                else
                {
                    var textBox = new TextBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    if (settings != null)
                    {
                        // A plain text field shows the stored per-provider value.
                        textBox.Text = settings.Connections.Email.GetField(provider, field.Key);
                    }
                    
                    inputElement = textBox;
                }
                
                // The input sits in the star-width column, so it takes all width left after the
                // label.
                Grid.SetColumn(inputElement, 1);
                grid.Children.Add(inputElement);
                
                EmailProviderFieldsPanel.Children.Add(grid);
                // The map stores the input itself, not the grid, so the readers can pattern-match
                // on PasswordBox or TextBox.
                _emailProviderInputs[field.Key] = inputElement;
            }
        }

        // Add test connection button only if provider has fields
        if (fields.Count > 0)
        {
            // A new button is created on each rebuild; the old one left the panel when its
            // children were cleared. If a provider has no fields, no button is made and the field
            // still refers to the previous, detached button.
            _emailTestButton = new Button
            {
                Content = "Test Connection",
                Background = (System.Windows.Media.Brush)FindResource("SurfaceBg"),
                Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                BorderThickness = (Thickness)FindResource("NoBorder"),
                Padding = (Thickness)FindResource("ButtonPadding"),
                FontSize = (double)FindResource("UtilityFontSize"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = (Thickness)FindResource("FieldSpacing"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            _emailTestButton.Click += EmailTestConnectionButton_Click;
            EmailProviderFieldsPanel.Children.Add(_emailTestButton);
        }
    }

    /// <summary>
    /// Tests the email provider selected in the combo, using the current unsaved control values.
    /// Nothing is persisted. Unlike the cloud test, every non-checkbox field is required here.
    /// </summary>
    private async void EmailTestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        var provider = (EmailProvider)EmailProviderCombo.SelectedIndex;
        
        var fields = EmailProviderRegistry.GetFields(provider);
        
        // Validate required fields
        var values = new Dictionary<string, string>();
        // Collects the labels of empty required fields for a single error dialog.
        var missing = new List<string>();
        
        foreach (var field in fields)
        {
            if (_emailProviderInputs.TryGetValue(field.Key, out var element))
            {
                var val = element switch
                {
                    PasswordBox pb => pb.Password,
                    CheckBox cb => (cb.IsChecked ?? false).ToString().ToLowerInvariant(),
                    TextBox tb => tb.Text.Trim(),
                    _ => ""
                };
                
                // Checkbox values are included too, as "true" or "false", so the factory receives
                // every mapped field.
                values[field.Key] = val;
                
                // Skip validation for checkboxes
                if (field.InputType != FieldInputType.Checkbox && string.IsNullOrEmpty(val))
                {
                    // Trailing colons are trimmed from the label, so "Password:" is listed as
                    // "Password".
                    missing.Add(field.Label.TrimEnd(':'));
                }
            }
        }
        
        // Stops before any service is created when something is missing.
        if (missing.Count > 0)
        {
            AppDialog.Error(Window.GetWindow(this), "The following fields are required:\n" + string.Join("\n", missing), "Validation Error").ShowDialog();
            return;
        }
        
        // Disabled while awaiting, so the button cannot start a second test at the same time. The
        // finally block restores it on success and on failure.
        _emailTestButton!.IsEnabled = false;
        _emailTestButton.Content = "Testing...";
        
        try
        {
            // The factory receives the unsaved values, so a test reflects what is typed even
            // before the settings are applied.
            var service = EmailProviderFactory.Create(provider, values);
            await service.TestConnectionAsync();
            
            AppDialog.Success(Window.GetWindow(this), "Connection and authentication successful!", "Connection Successful").ShowDialog();
        }
        catch (Exception ex)
        {
            // Any exception from creating the service or from the test is shown with its message,
            // so none escapes this async void handler.
            AppDialog.Error(Window.GetWindow(this), ex.Message, "Connection Failed").ShowDialog();
        }
        finally
        {
            _emailTestButton.IsEnabled = true;
            _emailTestButton.Content = "Test Connection";
        }
    }

    #endregion

    #region Cloud Storage Event Handlers

    private void CloudProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index is ignored, as in the email handler.
        if (CloudProviderCombo.SelectedIndex < 0) return;
        
        var provider = (CloudStorageProvider)CloudProviderCombo.SelectedIndex;
        // Switching providers discards unsaved cloud edits and prefills from _currentSettings.
        RebuildCloudProviderFields(provider, _currentSettings);
    }

    /// <summary>
    /// Builds the cloud fields the same way as the email rebuild, using CloudStorage settings and
    /// vault entries. The "WebEndpoint" field also gets a Detect button beside its input.
    /// </summary>
    private void RebuildCloudProviderFields(CloudStorageProvider provider, AppSettings? settings)
    {
        // Guards against a selection event arriving before the panel exists.
        if (CloudProviderFieldsPanel == null) return;
        
        // Cleared together so _cloudProviderInputs matches the visible controls.
        CloudProviderFieldsPanel.Children.Clear();
        _cloudProviderInputs.Clear();
        
        var fields = CloudProviderRegistry.GetFields(provider);
        
        foreach (var field in fields)
        {
            if (field.InputType == FieldInputType.Checkbox)
            {
                var cb = new CheckBox
                {
                    Content = field.Label,
                    Foreground = (System.Windows.Media.Brush)FindResource("LabelFg"),
                    Margin = (Thickness)FindResource("FieldSpacing"),
                    IsChecked = true
                };
                
                if (settings != null)
                {
                    var val = settings.Connections.CloudStorage.GetField(provider, field.Key);
                    // Only the stored string "false" unchecks, so a missing value shows checked.
                    cb.IsChecked = val != "false";
                }
                
                CloudProviderFieldsPanel.Children.Add(cb);
                _cloudProviderInputs[field.Key] = cb;
            }
            else
            {
                var grid = new Grid();
                // Uses its own shared size group, so cloud labels align only with other cloud
                // labels.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CloudProviderLabel" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Margin = (Thickness)FindResource("FieldSpacing");
                
                var label = new TextBlock
                {
                    Text = field.Label,
                    Foreground = (System.Windows.Media.Brush)FindResource("LabelFg"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = (Thickness)FindResource("LabelSpacing")
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
                
                FrameworkElement inputElement;
                
                if (field.InputType == FieldInputType.Password)
                {
                    var passwordBox = new PasswordBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    if (settings != null)
                    {
                        // A null from the vault leaves the password box empty.
                        var val = Services.CredentialVaultService.LoadCloudCredential(provider, field.Key);
                        if (val != null) passwordBox.Password = val;
                    }
                    
                    inputElement = passwordBox;
                }
                else if (field.InputType == FieldInputType.Username)
                {
                    var textBox = new TextBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    if (settings != null)
                    {
                        // Cloud Username values also come from the vault.
                        var val = Services.CredentialVaultService.LoadCloudCredential(provider, field.Key);
                        if (val != null) textBox.Text = val;
                    }
                    
                    inputElement = textBox;
                }
                else
                {
                    var textBox = new TextBox
                    {
                        Background = (System.Windows.Media.Brush)FindResource("ControlBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("ControlBorder"),
                        Padding = (Thickness)FindResource("InputPadding")
                    };
                    
                    if (settings != null)
                    {
                        // Plain cloud text fields read the stored per-provider value.
                        textBox.Text = settings.Connections.CloudStorage.GetField(provider, field.Key);
                    }
                    
                    inputElement = textBox;
                }

                // Add Detect button for web endpoint field
                if (field.Key == "WebEndpoint")
                {
                    // The DockPanel holds Detect docked right, and the input, added last, fills
                    // the remaining width by default.
                    var rowPanel = new DockPanel();

                    // Reassigned on each rebuild that includes a WebEndpoint field.
                    _detectButton = new Button
                    {
                        Content = "Detect",
                        Background = (System.Windows.Media.Brush)FindResource("SurfaceBg"),
                        Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                        BorderThickness = (Thickness)FindResource("NoBorder"),
                        Padding = (Thickness)FindResource("ButtonPadding"),
                        FontSize = (double)FindResource("UtilityFontSize"),
                        Margin = new Thickness(6, 0, 0, 0),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    _detectButton.Click += DetectWebEndpoint_Click;

                    DockPanel.SetDock(_detectButton, Dock.Right);
                    rowPanel.Children.Add(_detectButton);
                    rowPanel.Children.Add(inputElement);

                    // The DockPanel, not the input, goes into column 1. The map below still
                    // records only the input.
                    Grid.SetColumn(rowPanel, 1);
                    grid.Children.Add(rowPanel);
                }
                else
                {
                    Grid.SetColumn(inputElement, 1);
                    grid.Children.Add(inputElement);
                }

                CloudProviderFieldsPanel.Children.Add(grid);
                // For WebEndpoint this is the text box inside the DockPanel, which lets the Detect
                // handler find and fill it.
                _cloudProviderInputs[field.Key] = inputElement;
            }
        }

        // Add test connection button only if provider has fields
        if (fields.Count > 0)
        {
            // Recreated per rebuild. With no fields it is not created and keeps referring to the
            // previous button.
            _cloudTestButton = new Button
            {
                Content = "Test Connection",
                Background = (System.Windows.Media.Brush)FindResource("SurfaceBg"),
                Foreground = (System.Windows.Media.Brush)FindResource("ControlFg"),
                BorderThickness = (Thickness)FindResource("NoBorder"),
                Padding = (Thickness)FindResource("ButtonPadding"),
                FontSize = (double)FindResource("UtilityFontSize"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = (Thickness)FindResource("FieldSpacing"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            _cloudTestButton.Click += CloudTestConnectionButton_Click;
            CloudProviderFieldsPanel.Children.Add(_cloudTestButton);
        }
    }

    /// <summary>
    /// Fills the WebEndpoint box from the unsaved connection string. It returns silently when the
    /// current provider has no ConnectionString field.
    /// </summary>
    private async void DetectWebEndpoint_Click(object sender, RoutedEventArgs e)
    {
        // Get connection string from input fields
        if (!_cloudProviderInputs.TryGetValue("ConnectionString", out var connElement))
            return;

        // Only a PasswordBox is read. A ConnectionString shown in any other control counts as
        // empty and triggers the error below.
        var connectionString = connElement is PasswordBox pb ? pb.Password : "";

        // Whitespace-only input is rejected before any detection call.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            AppDialog.Error(Window.GetWindow(this), "Enter a connection string first.", "Connection String Required").ShowDialog();
            return;
        }

        // The ! holds because this handler is only attached to _detectButton. Disabling it
        // prevents overlapping detections.
        _detectButton!.IsEnabled = false;
        _detectButton.Content = "Detecting...";

        try
        {
            // Calls the Azure Blob Storage helper. A null URL, or a WebEndpoint control that is
            // not a TextBox, falls through to the manual-entry message.
            var url = await AzureBlobStorageProvider.DetectWebEndpointAsync(connectionString);
            if (url != null && _cloudProviderInputs.TryGetValue("WebEndpoint", out var urlElement) && urlElement is TextBox tb)
            {
                // Only the text box changes. The value reaches settings when ApplyToSettings runs.
                tb.Text = url;
            }
            else
            {
                AppDialog.Error(
                    Window.GetWindow(this),
                    "Could not detect the website endpoint. Please enter it manually.\n\n" +
                    "Find it in Azure Portal: Storage Account > Data management > Static website > Primary endpoint.",
                    "Detection Failed").ShowDialog();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from detection are reported, so none escapes this async void handler.
            AppDialog.Error(Window.GetWindow(this), ex.Message, "Detection Failed").ShowDialog();
        }
        finally
        {
            // Restored in finally, so the button is usable again after a failure.
            _detectButton.IsEnabled = true;
            _detectButton.Content = "Detect";
        }
    }

    /// <summary>
    /// Tests the selected cloud provider with the unsaved values. Unlike the email test, fields
    /// marked IsOptional may be left blank.
    /// </summary>
    private async void CloudTestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        var provider = (CloudStorageProvider)CloudProviderCombo.SelectedIndex;
        var fields = CloudProviderRegistry.GetFields(provider);
        
        var values = new Dictionary<string, string>();
        var missing = new List<string>();
        
        foreach (var field in fields)
        {
            if (_cloudProviderInputs.TryGetValue(field.Key, out var element))
            {
                var val = element switch
                {
                    PasswordBox pb => pb.Password,
                    CheckBox cb => (cb.IsChecked ?? false).ToString().ToLowerInvariant(),
                    TextBox tb => tb.Text.Trim(),
                    _ => ""
                };
                
                // Optional and checkbox values are still passed to the factory, blank ones
                // included.
                values[field.Key] = val;
                
                // Skip validation for optional fields and checkboxes
                if (field.InputType != FieldInputType.Checkbox && !field.IsOptional && string.IsNullOrEmpty(val))
                {
                    // Trailing colons are removed from labels in the error list.
                    missing.Add(field.Label.TrimEnd(':'));
                }
            }
        }
        
        if (missing.Count > 0)
        {
            AppDialog.Error(Window.GetWindow(this), "The following fields are required:\n" + string.Join("\n", missing), "Validation Error").ShowDialog();
            return;
        }
        
        // Disabled during the test, and restored in finally.
        _cloudTestButton!.IsEnabled = false;
        _cloudTestButton.Content = "Testing...";
        
        try
        {
            // The factory builds the service from the typed values. Nothing is saved.
            var service = CloudStorageFactory.Create(provider, values);
            await service.TestConnectionAsync();
            
            AppDialog.Success(Window.GetWindow(this), "Cloud storage connection successful!", "Connection Successful").ShowDialog();
        }
        catch (Exception ex)
        {
            // Any failure from creation or testing is shown with its message.
            AppDialog.Error(Window.GetWindow(this), ex.Message, "Connection Failed").ShowDialog();
        }
        finally
        {
            _cloudTestButton.IsEnabled = true;
            _cloudTestButton.Content = "Test Connection";
        }
    }

    #endregion
}
