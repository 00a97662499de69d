/*
 * Renames an existing per-user settings folder so the app can reuse it, and reports unhandled
 * UI-thread exceptions. UpdateSettings takes the path of the roaming-and-local user config file
 * and derives three things from its backslash-separated segments: the settings folder, a name tag,
 * and the parent folder. If the settings folder is missing, it renames the first sibling folder
 * whose name starts with the tag. OnDispatcherUnhandledException logs the crash and shows an error
 * dialog.
 */
using Microsoft.Extensions.Logging;
using System.Configuration;
using System.IO;
using System.Windows.Threading;
using DicomEditor.Views.Utility;

namespace DicomEditor.Models;

public class AppHelper(ILogger logger, IWarningSystem warningSystem)
{
    #region SetSubFolderBySearching

    private ILogger _logger = logger;
    private IWarningSystem _warningSystem = warningSystem;
    
    /// <summary>
    /// Does nothing if the derived settings folder already exists or its parent is missing, and
    /// logs then rethrows any error from the configuration or file-system calls.
    /// </summary>
    public void UpdateSettings()
    {
        try
        {
            var userConfigPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            if (userConfigPath == null)
            {
                return;
            }

            var pathParts = userConfigPath.Split('\\');
            // Dropping the last two segments gives "...\Top\A_B_C" in the example, the folder that
            // holds the version subfolder and config file.
            var settingsDirectory = string.Join(@"\", pathParts.Take(pathParts.Length - 2));

            // Keeps the first two underscore-separated pieces of that folder name, "A_B" in the
            // example, so siblings that differ only in later pieces still match.
            var appDirectoryTag = string.Join('_', pathParts[^3].Split('_').Take(2));
            _logger.LogInformation("Settings directory is {path}", settingsDirectory);

            if (Directory.Exists(settingsDirectory))
            {
                _logger.LogInformation("Settings directory already exists, move on");
                return;
            }

            // 尝试找到另一个带有相同 AppName 的配置目录
            _logger.LogInformation("Settings directory does not exist. Finding another one");
            
            // Dropping three segments gives "...\Top", the folder whose direct children are
            // searched.
            var topDirectory = string.Join(@"\", pathParts.Take(pathParts.Length - 3));
            if (Directory.Exists(topDirectory))
            {
                var directories = Directory.GetDirectories(topDirectory, "*", SearchOption.TopDirectoryOnly);
                foreach (var directory in directories)
                {
                    var directoryName = Path.GetRelativePath(topDirectory, directory);
                    if (directoryName.StartsWith(appDirectoryTag))
                    {
                        _logger.LogInformation("Found {directory}", directoryName);
                        // Moves the whole folder under the new name, so any version subfolders
                        // inside it come along; only the first match is used.
                        Directory.Move(directory, settingsDirectory); 
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating settings");
            // Rethrows after logging, so the caller still sees the failure.
            throw;
        }
    }

    #endregion

    #region ErrorHandling

    /// <summary>
    /// Leaves e.Handled unchanged, so WPF's default handling of the exception still follows the
    /// logged entry and the dialog.
    /// </summary>
    public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "System crashing");
        _warningSystem.ShowDialog(WarningWindowKind.Error, true, "SystemCrashing");
    }

    #endregion
}
