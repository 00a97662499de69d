using System;
using MaterialDesignThemes.Wpf;

namespace DicomEditor.Views.Utility;

/// <summary>
/// Shows modal dialogs chosen by WarningWindowKind and queues snackbar messages; most methods take
/// an index plus params arguments rather than finished text.
/// </summary>
public interface IWarningSystem
{
    /// <summary>
    /// Takes the final message text directly, unlike ShowDialog, which takes an index and format
    /// arguments.
    /// </summary>
    bool? ShowDialogString(
        WarningWindowKind kind,
        bool waitForResponse,
        string message);

    bool? ShowDialog(
        WarningWindowKind kind,
        bool waitForResponse,
        string index,
        params object[] args);

    void AddSnackbarMessage(
        string index,
        params object[] args);

    /// <summary>
    /// Supplies the Snackbar control that the AddSnackbarMessage overloads post to.
    /// </summary>
    void SetSnackbar(Snackbar snackbar);

    void AddSnackbarMessage(
        TimeSpan duration,
        string index,
        params object[] args);
}
