using System.ComponentModel;
using System.Threading.Tasks;

namespace DicomEditor.Utility;

public interface IVersionUpdateManager : INotifyPropertyChanging, INotifyPropertyChanged
{
    /// <summary>
    /// Extends the change-notification interfaces so views can bind to UpdateAvailable, Updating
    /// and CurrentVersion as checks and updates run asynchronously.
    /// </summary>
    bool UpdateAvailable { get; }
    bool Updating { get; }
    string CurrentVersion { get; }

    Task CheckForUpdate(bool showResult);
    Task UpdateApp();
}
