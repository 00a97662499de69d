/*
 * Logs changes to application settings. Init resolves a logger from the shared service provider
 * and subscribes to the Settings.Default changing and saving events. The handlers then write
 * information entries with the setting name, sender and new value, or with the saving sender. Each
 * call to Init adds the handlers again, so calling it twice logs every event twice.
 */
using DicomEditor.Utility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace DicomEditor.Properties
{
    public static class SettingsLogger
    {
        private static ILogger? _logger;
        public static void Init()
        {
            _logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger>(ServiceProviderFactory.ServiceProvider);
            Settings.Default.SettingChanging += SettingChangingEventHandler;
            Settings.Default.SettingsSaving += SettingsSavingEventHandler;
        }
        private static void SettingChangingEventHandler(object? sender, System.Configuration.SettingChangingEventArgs e)
        {
            _logger?.LogInformation("Changing setting for {SettingName} from {sender} to {NewValue}",
                e.SettingName, sender, e.NewValue);
        }

        private static void SettingsSavingEventHandler(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _logger?.LogInformation("Saving settings for {sender}", sender);
        }
    }
}
