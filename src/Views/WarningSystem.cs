/*
 * Shows dialogs and snackbar messages for the rest of the app. ShowDialog looks up a message by
 * resource key, formats it and hands it to ShowDialogString. ShowDialogString builds the dialog on
 * the UI thread and either blocks for the user's answer or shows the window modeless. Snackbar
 * messages are looked up and formatted the same way, do nothing until SetSnackbar supplies a
 * control, and each new message clears the queued ones.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DicomEditor.Utility;
using DicomEditor.Views.Utility;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;

namespace DicomEditor.Views;

public class WarningSystem : IWarningSystem
{
    private ILogger _logger;

    private Snackbar _snackbar;

    public WarningSystem(ILogger logger)
    {
        _logger = logger;
    }

    public bool? ShowDialogString(WarningWindowKind kind, bool waitForResponse, string message)
    {
        // Dispatcher.Invoke runs on the UI thread and waits, so callers on worker threads get the
        // result synchronously.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                var warningWindow = new WarningDialog(kind, message, waitForResponse);
                if (waitForResponse)
                {
                    // Returns true for confirm, and false for cancel or any other close.
                    return warningWindow.ShowDialog();
                }

                warningWindow.Show();
                warningWindow.Activate();
            }
            catch (Exception e)
            {
                _logger.LogError("Error showing warning dialog, error = {e}", e);
            }

            // Modeless windows and failures both report false, so false cannot tell a refusal from
            // an error.
            return false;
        });
    }

    public bool? ShowDialog(WarningWindowKind kind, bool waitForResponse, string index, params object[] args)
    {
        _logger.LogInformation("Showing dialog {index}", index);
        return ShowDialogString(kind, waitForResponse, FormatMessage(index, args));
    }

    public void AddSnackbarMessage(TimeSpan duration, string index, params object[] args)
    {
        try
        {
            _snackbar?.MessageQueue?.Clear();
            // Clearing first means only the newest message is shown; duration sets how long it
            // stays.
            _snackbar?.MessageQueue?.Enqueue(FormatMessage(index, args), null, null, null, false, false, duration);
        }
        catch (Exception e)
        {
            _logger.LogError("Error AddSnackbarMessage, error = {e}", e);
        }
    }

    public void AddSnackbarMessage(string index, params object[] args)
    {
        try
        {
            _snackbar?.MessageQueue?.Clear();
            _snackbar?.MessageQueue?.Enqueue(FormatMessage(index, args));
        }
        catch (Exception e)
        {
            _logger.LogError("Error AddSnackbarMessage, error = {e}", e);
        }
    }

    /// <summary>
    /// The resource text for the key, else the key itself, formatted with args. A mismatch such as
    /// "{1}" with one argument throws, and the unformatted text is used.
    /// </summary>
    private static string FormatMessage(string index, object[] args)
    {
        var message = $"{Application.Current.TryFindResource(index) ?? index}";
        try
        {
            return string.Format(message, args);
        }
        catch
        {
            return message;
        }
    }

    public void SetSnackbar(Snackbar snackbar)
    {
        // A null snackbar is ignored, keeping any earlier one.
        if (snackbar == null)
        {
            return;
        }

        _snackbar = snackbar;
        if (_snackbar?.MessageQueue != null)
        {
            _snackbar.MessageQueue.DiscardDuplicates = true;
        }
    }
}
