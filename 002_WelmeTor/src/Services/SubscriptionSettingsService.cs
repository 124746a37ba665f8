using System;
using System.Threading.Tasks;
using WelmeTor.Controls;
using WelmeTor.Models;
using WelmeTor.Services.Video;
using Brushes = System.Windows.Media.Brushes;

namespace WelmeTor.Services
{
    public sealed class SubscriptionSettingsService
    {
        private static readonly System.Windows.Media.SolidColorBrush BrushLimeGreen =
            (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.FindResource("StatusGoodFg");
        private static readonly System.Windows.Media.SolidColorBrush BrushRed =
            (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.FindResource("StatusBadFg");

        private bool _isApplyingSettings;

        /// <summary>
        /// Applies settings from a cloud heartbeat or instant settings push
        /// to all settings tabs and the video manager.
        /// Concurrency-gated: if settings are already being applied, the call is skipped.
        /// </summary>
        public async Task ApplyCloudSettings(
            HeartbeatSettingsPayload payload,
            ISettingsTab[] tabs,
            VideoRecordingManager videoManager,
            AccountTab accountTab,
            Action updateSettingsMode,
            AutoTriggerService? autoTrigger = null,
            GspPlayerSyncService? playerSync = null)
        {
            if (_isApplyingSettings)
                return;

            var app = (App)System.Windows.Application.Current;
            var subscription = app.SubscriptionService;
            if (subscription?.IsSubscriptionLicensed != true)
                return;

            _isApplyingSettings = true;
            accountTab.UpdateSyncStatus("Syncing...", null);

            try
            {
                // Update the in-memory settings
                if (payload.Settings != null)
                {
                    app.CurrentSettings = payload.Settings;
                }

                // Apply the desktop brand palette before anything else reads it.
                var branding = app.CurrentSettings?.Branding;
                BrandPalette.Apply(branding?.Desktop);

                // Download logo locally; updates WPF paths when ready
                await LogoService.DownloadLogoAsync(
                    branding?.LogoUrl,
                    branding?.DarkLogoUrl
                );

                // Download SimLock lock-screen artwork locally
                await SimLockAssets.DownloadBackgroundAsync(
                    app.CurrentSettings?.Booking?.SimLock?.BackgroundImageUrl
                );

                // Apply to ALL settings tabs (including BookingTab) so their
                // tag-based UI mode is set correctly
                if (app.CurrentSettings != null)
                {
                    foreach (var tab in tabs)
                    {
                        tab.LoadSettings(app.CurrentSettings);
                    }
                }

                // Video
                if (app.CurrentSettings?.Video != null)
                {
                    videoManager.ApplySettings(app.CurrentSettings.Video);
                }

                // Auto-trigger strategy
                if (app.CurrentSettings?.AutoTrigger != null)
                {
                    autoTrigger?.ApplySettings(app.CurrentSettings.AutoTrigger);
                }

                // GSPro player settings
                if (app.CurrentSettings?.Gspro != null && playerSync != null)
                {
                    playerSync.UpdateDesiredSettings(
                        app.CurrentSettings.Gspro,
                        app.CurrentSettings.Booking ?? new BookingOptions(),
                        payload.SettingsHash);
                }

                // Update app-wide UI mode (tray overlay, shot overlay, etc.)
                updateSettingsMode();

                if (payload.SettingsHash != null)
                {
                    subscription.LastSettingsHash = payload.SettingsHash;
                }
                accountTab.UpdateSyncStatus("Up to date", BrushLimeGreen);
                accountTab.UpdateLastSyncTime(DateTime.Now);

                App.Log("SubscriptionSettings", "Settings applied successfully");
            }
            catch (Exception ex)
            {
                App.Log("SubscriptionSettings", $"Error applying settings: {ex.Message}");
                accountTab.UpdateSyncStatus("Sync failed", BrushRed);
            }
            finally
            {
                _isApplyingSettings = false;
            }
        }
    }
}
