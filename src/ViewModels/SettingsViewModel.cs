using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DicomEditor.Utility;

namespace DicomEditor.ViewModels;

/// <summary>
/// The settings window binds the settings themselves; this gives it the version and the manual
/// update check.
/// </summary>
public class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(IVersionUpdateManager versionUpdateManager)
    {
        VersionUpdateManager = versionUpdateManager;
        CheckForUpdateCommand = new AsyncRelayCommand(() => versionUpdateManager.CheckForUpdate(true));
    }

    public IVersionUpdateManager VersionUpdateManager { get; }

    public ICommand CheckForUpdateCommand { get; }
}
