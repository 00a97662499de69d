/*
 * Provides a custom title bar that minimizes, maximizes, restores and closes the window that
 * contains it. Maximizing stretches the window to the screen work area instead of setting
 * WindowState. For the main window it saves size, position and state in view settings so that
 * restore can put them back. Other windows are centered at their desired size.
 * TryManuallyExitMaximizedMode, called from a size change, clears the flag once the window leaves
 * the work-area size.
 */
using System.Windows;
using System.Windows.Controls;
using DicomEditor.Properties;
using DicomEditor.Utility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DicomEditor.Views.Controls;

/// <summary>
///     Interaction logic for MaterialTitleBar.xaml
/// </summary>
public partial class MaterialTitleBar
{
    /// <summary>
    /// The maximize button toggles on this flag, not on WindowState, since maximizing here never
    /// changes WindowState.
    /// </summary>
    public static readonly DependencyProperty WindowIsMaximizedProperty =
        DependencyProperty.Register("WindowIsMaximized", typeof(bool), typeof(MaterialTitleBar));

    /// <summary>
    /// These plain properties raise no change notification, so bindings see only values set before
    /// they first read them.
    /// </summary>
    public Visibility MinimizeButtonVisibility { get; set; }

    public Visibility MaximizeButtonVisibility { get; set; }

    public bool WindowIsMaximized
    {
        get => (bool)GetValue(WindowIsMaximizedProperty);
        set => SetValue(WindowIsMaximizedProperty, value);
    }

    private readonly ILogger _logger;

    public MaterialTitleBar()
    {
        InitializeComponent();
        // The control is its own data context so its XAML binds to its own properties; any data
        // context inherited from the window is replaced for this control.
        DataContext = this;
        _logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger>(ServiceProviderFactory.ServiceProvider);
    }

    private void MinimizeButtonClick(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Minimizing window");
        var window = Window.GetWindow(this);
        if (window == null)
        {
            return;
        }

        window.WindowState = WindowState.Minimized;
    }

    private void MaximizeButtonClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window == null)
        {
            return;
        }

        if (WindowIsMaximized)
        {
            RestoreWindow(window);
        }
        else
        {
            MaximizeWindow(window);
        }
    }

    private void MaximizeWindow(Window window)
    {
        WindowIsMaximized = true;
        if (window is MainWindow)
        {
            ViewSettings.Default.MainWindowIsMaximized = true;
            // Size and position are saved before stretching, so they describe the layout to
            // restore.
            ViewSettings.Default.MainWindowRestoreHeight = window.Height;
            ViewSettings.Default.MainWindowRestoreWidth = window.Width;
            ViewSettings.Default.MainWindowRestoreTop = window.Top;
            ViewSettings.Default.MainWindowRestoreLeft = window.Left;
        }

        // For example, a 1920x1040 work area below a 40-pixel top taskbar makes the window
        // 1920x1040 at (0,40).
        window.Width = SystemParameters.WorkArea.Width;
        window.Height = SystemParameters.WorkArea.Height;
        window.Left = SystemParameters.WorkArea.Left;
        window.Top = SystemParameters.WorkArea.Top;
    }

    private void RestoreWindow(Window window)
    {
        WindowIsMaximized = false;
        // Setting Normal also covers a window maximized through WindowState rather than by
        // resizing.
        window.WindowState = WindowState.Normal;
        if (window is MainWindow)
        {
            ViewSettings.Default.MainWindowIsMaximized = false;
            window.Width = ViewSettings.Default.MainWindowRestoreWidth;
            window.Height = ViewSettings.Default.MainWindowRestoreHeight;
            window.Left = ViewSettings.Default.MainWindowRestoreLeft;
            window.Top = ViewSettings.Default.MainWindowRestoreTop;
            return;
        }

        // Other windows take their last measured size and are centered; 400x200 in a 1920x1040
        // work area goes to left 760, top 420.
        window.Width = window.DesiredSize.Width;
        window.Height = window.DesiredSize.Height;
        window.Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - window.DesiredSize.Width) / 2;
        window.Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - window.DesiredSize.Height) / 2;
    }

    public void TryManuallyExitMaximizedMode(Window window, SizeChangedEventArgs e)
    {
        // Only a change away from exactly the work-area size clears the flag, for example resizing
        // a 1920x1040 window to 1200x800.
        if (e.PreviousSize != SystemParameters.WorkArea.Size)
        {
            return;
        }

        WindowIsMaximized = false;
        if (window is MainWindow)
        {
            ViewSettings.Default.MainWindowIsMaximized = false;
        }
    }

    private void CloseButtonClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window?.Close();
    }
}
