/*
 * Builds a message window whose title text and icon depend on the given kind, with a cancel button
 * shown only for confirmations. The constructor fills in everything before the window is shown.
 * The two button handlers set a dialog result only when the caller waits for an answer, and the
 * title bar handler lets the window be dragged by its custom title area.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DicomEditor.Utility;
using DicomEditor.Views.Utility;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DicomEditor.Views;

/// <summary>
///     WarningDialog.xaml 的交互逻辑
/// </summary>
public partial class WarningDialog
{
    /// <summary>
    /// WPF throws if DialogResult is set on a window not opened with ShowDialog, so this
    /// caller-supplied flag gates both button handlers.
    /// </summary>
    private readonly bool _waitForResponse;

    private readonly ILogger _logger;

    public WarningDialog(WarningWindowKind kind, string message, bool waitForResponse)
    {
        _waitForResponse = waitForResponse;
        InitializeComponent();
        _logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger>(ServiceProviderFactory.ServiceProvider);
        MessageTextBlock.Text = message;
        string title;
        switch (kind)
        {
            case WarningWindowKind.Error:
                // TryFindResource returns null for a missing key, so the title stays empty when no
                // localized text exists.
                title = (string)Application.Current.TryFindResource("Error");
                DialogIcon.Kind = PackIconKind.AlertCircle;
                break;
            case WarningWindowKind.Warning:
                title = (string)Application.Current.TryFindResource("Warning");
                DialogIcon.Kind = PackIconKind.Alert;
                break;
            case WarningWindowKind.Info:
                title = (string)Application.Current.TryFindResource("Info");
                DialogIcon.Kind = PackIconKind.Information;
                break;
            case WarningWindowKind.Confirmation:
                title = (string)Application.Current.TryFindResource("Confirm");
                DialogIcon.Kind = PackIconKind.Information;
                // Confirmation reuses the information icon but tints it red to set it apart.
                DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(211, 47, 47));
                CancelButton.Visibility = Visibility.Visible;
                break;
            // Unknown kinds fall back to the error look.
            default:
                title = (string)Application.Current.TryFindResource("Error");
                DialogIcon.Kind = PackIconKind.AlertCircle;
                break;
        }

        Title = title;
        TitleTextBlock.Text = title;
    }

    private void ConfirmButtonClick(object sender, RoutedEventArgs e)
    {
        if (_waitForResponse)
        {
            DialogResult = true;
        }

        Close();
    }

    private void CancelButtonClick(object sender, RoutedEventArgs e)
    {
        if (_waitForResponse)
        {
            DialogResult = false;
        }

        Close();
    }

    private void TitleBarMouseLeftButtonDown(object sender, MouseEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException unless the left button is down; such
            // failures are logged rather than passed on.
            DragMove();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dragging window, sender = {sender},  event = {event}", sender, e);
        }
    }
}
