/*
 * Checks for and installs application updates through Velopack. The constructor configures the
 * update channel from settings, then starts a 30-minute dispatcher timer and runs one check
 * immediately. Each tick calls CheckForUpdate on a thread-pool thread without user dialogs, and a
 * found update sets UpdateAvailable. UpdateApp checks again, downloads the release and restarts
 * into it, keeping Updating true while it runs.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DicomEditor.Models.Data;
using DicomEditor.Views.Utility;
using Microsoft.Extensions.Logging;
using Velopack;

namespace DicomEditor.Utility
{
    internal class VersionUpdateManager : ObservableObject, IVersionUpdateManager
    {
        private readonly ILogger _logger;
        private readonly IWarningSystem _warningSystem;
        private bool _updateAvailable;
        private bool _updating;
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            // SetProperty raises PropertyChanged only when the value differs. A background check
            // may raise it from a thread-pool thread.
            private set => SetProperty(ref _updateAvailable, value);
        }

        public bool Updating
        {
            get => _updating;
            private set => SetProperty(ref _updating, value);
        }

        private string _currentVersion = "Not Installed Version";

        public string CurrentVersion
        {
            get => _currentVersion;
            private set => SetProperty(ref _currentVersion, value);
        }

        private readonly UpdateManager _updateManager;

        public VersionUpdateManager(ILogger logger, IWarningSystem warningSystem)
        {
            _logger = logger;
            _warningSystem = warningSystem;
            // Downgrades are allowed, so switching UpdateChannel to an older channel can install a
            // lower version. The channel name is "win-" followed by the setting.
            var options = new UpdateOptions { AllowVersionDowngrade = true, ExplicitChannel = "win-" + Properties.Settings.Default.UpdateChannel };
            _updateManager = new(ServiceConfigurations.UpdateServerAddress, options);

            //创建定时器
            var timer = new DispatcherTimer();
            timer.Tick += Tick;
            timer.Interval = TimeSpan.FromMinutes(30);
            timer.Start();
            // The first tick is called directly so a check happens at startup instead of after 30
            // minutes.
            Tick(null, null);
        }

        private void Tick(object sender, EventArgs e)
        {
            Task.Run(() => CheckForUpdate(false));
        }

        public async Task CheckForUpdate(bool showResult)
        {
            // Runs that are not installed through Velopack never check, and CurrentVersion keeps
            // its placeholder text.
            if (!_updateManager.IsInstalled)
            {
                _logger.LogInformation("Not installed version");
                return;
            }

            // When the update button is hidden in settings, no check is made and no dialog is
            // shown, even with showResult true.
            if (!Properties.Settings.Default.ShowUpdateButton) return;

            CurrentVersion = _updateManager.CurrentVersion?.ToFullString() ?? CurrentVersion;

            _logger.LogInformation("Checking for update:" + CurrentVersion);

            TimeSpan timeout = TimeSpan.FromSeconds(30);
            try
            {
                // WaitAsync throws a TimeoutException after 30 seconds, which the catch below
                // handles. A null result means no newer release.
                UpdateInfo? updateInfo = await _updateManager.CheckForUpdatesAsync().WaitAsync(timeout);
                if (updateInfo == null)
                {
                    if (showResult) _warningSystem.ShowDialog(WarningWindowKind.Info, false,
                        "NoNewVersionInfoMessage");
                }
                else
                {
                    _logger.LogInformation("New Version Found: {version}", updateInfo.TargetFullRelease);
                    // Nothing in this class sets UpdateAvailable back to false, so a later check
                    // that finds nothing leaves it true.
                    UpdateAvailable = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error Checking for update");
                if(showResult)
                {
                    _warningSystem.ShowDialog(WarningWindowKind.Info, false, "CannotGetUpdateInfoMessage");
                }
            }
        }

        public async Task UpdateApp()
        {
            Updating = true;
            _logger.LogInformation("Updating app");

            TimeSpan timeout = TimeSpan.FromMinutes(10);
            try
            {
                // A new check is made rather than reusing the earlier result. It uses a 10-minute
                // limit, and the download that follows has no timeout.
                UpdateInfo? updateInfo = await _updateManager.CheckForUpdatesAsync().WaitAsync(timeout);
                if (updateInfo == null)
                {
                    _logger.LogError("updateInfo is null");
                    return;
                }
                await _updateManager.DownloadUpdatesAsync(updateInfo);

                _updateManager.ApplyUpdatesAndRestart(updateInfo); //如果后台有实例也会关闭
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error Updating app");
                _warningSystem.ShowDialog(WarningWindowKind.Info, false, "CannotGetUpdateInfoMessage");
            }
            finally
            {
                // This resets the flag after a failure or a null result. A successful apply
                // restarts the process before any later code matters.
                Updating = false;
            }
        }
    }
}
