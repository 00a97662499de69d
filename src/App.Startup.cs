/*
 * Builds the shared service provider in the constructor, resolves the logger, warning system and
 * helper from it, and sends dispatcher exceptions to the helper. At startup, a named system mutex
 * lets only the first process open the main window, while any later one shows a warning and shuts
 * down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;

namespace DicomEditor
{
    public partial class App : Application
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly DicomEditor.Views.Utility.IWarningSystem _warningSystem;
        /// <summary>
        /// Held in a field so the mutex stays referenced while the app runs.
        /// </summary>
        private System.Threading.Mutex _mutex;

        public App()
        {
			DicomEditor.Models.Data.ServiceConfigurations.AppName = "meltarel";

            Utility.ServiceProviderFactory.Init();

			InitializeComponent();

			_serviceProvider = Utility.ServiceProviderFactory.ServiceProvider;
            _logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger<App>>(_serviceProvider);
			_warningSystem = ActivatorUtilities.GetServiceOrCreateInstance<Views.Utility.IWarningSystem>(_serviceProvider);

            _logger.LogInformation("App Starting");

            DicomEditor.Properties.SettingsLogger.Init();

            var helper = ActivatorUtilities.GetServiceOrCreateInstance<Models.AppHelper>(_serviceProvider);

            Dispatcher.UnhandledException += helper.OnDispatcherUnhandledException;

            helper.UpdateSettings();
        }

        private void OnStartup(object sender, StartupEventArgs eventArgs)
        {
            // result is false when a mutex with this name already exists, which leads to the
            // warning branch.
            _mutex = new System.Threading.Mutex(true, "DicomEditor", out bool result);

            if (!result)
            {
                _warningSystem.ShowDialog(DicomEditor.Views.Utility.WarningWindowKind.Warning, true, "InstanceIsRunningError");
                Current.Shutdown();
                return;
            }

            // CreateInstance fills the window's constructor from the provider, even if MainWindow
            // is not registered.
            var wnd = ActivatorUtilities.CreateInstance<Views.MainWindow>(_serviceProvider);
            MainWindow = wnd;
            wnd.Show();

			_logger.LogInformation("App Started");
		}
    }
}
