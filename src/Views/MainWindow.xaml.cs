/*
 * Code-behind for the main window: it builds a MainWindowViewModel from the injected warning
 * system, logger and update manager, binds to it, and forwards button clicks, grid selection and
 * cancel requests to it. The mouse wheel over the image steps through frames or, for single-frame
 * images, moves the grid selection one row, passing over level-2 rows. Closing the window disposes
 * the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DicomEditor.Models;
using DicomEditor.Utility;
using DicomEditor.ViewModels;
using Microsoft.Extensions.Logging;


namespace DicomEditor.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{

    public bool WindowIsMaximized
    {
        get => (bool)GetValue(WindowIsMaximizedProperty);
        set => SetValue(WindowIsMaximizedProperty, value);
    }

    /// <summary>
    /// Registered with no metadata, so the flag is false until set.
    /// </summary>
    public static readonly DependencyProperty WindowIsMaximizedProperty = DependencyProperty.Register("WindowIsMaximized", typeof(bool), typeof(MainWindow));

    private readonly ILogger _logger;
    private readonly MainWindowViewModel _mainWindowViewModel;

    /// <summary>
    /// InitializeComponent must run first because it creates MainWindowSnackbar, which goes to the
    /// warning system before that system reaches the view model.
    /// </summary>
    public MainWindow(Utility.IWarningSystem warningSystem, ILogger logger, IVersionUpdateManager versionUpdateManager)
    {
        InitializeComponent();
        warningSystem.SetSnackbar(MainWindowSnackbar);
        _logger = logger;
        // Created here rather than resolved, so this window disposes it on close.
        _mainWindowViewModel = new MainWindowViewModel(warningSystem, logger, versionUpdateManager);
        WindowProvider.Register<EditTagConfigView>("", this);
        DataContext = _mainWindowViewModel;
        Closed += MainWindow_Closed;
        FocusVisualStyleClear.Init();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _mainWindowViewModel.Dispose();
    }

    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        TitleBar.TryManuallyExitMaximizedMode(this, e);
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window has no system title bar, so it is dragged by the custom one.
        DragMove();
    }

    private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        // With one frame there is nothing to step through, so the wheel moves the grid selection
        // instead.
        if (_mainWindowViewModel.DicomImageInfo.IsSingeFrame)
        {
            DataGridPreviewMouseWheel(e.Delta);
            return;
        }

        // Passes true for a negative delta, the wheel turning toward the user.
        _mainWindowViewModel.ShowPrevOrNextFrame(e.Delta < 0);
    }

    private void Setting_Button_Click(object sender, RoutedEventArgs e)
    {
        new SettingsView().ShowDialog();
    }

    private void Add_Button_OnClick(object sender, RoutedEventArgs e)
    {
        _mainWindowViewModel.EditTagConfig("add");
    }

    private void Edit_Button_OnClick(object sender, RoutedEventArgs e)
    {
        _mainWindowViewModel.EditTagConfig("edit");
    }

    private void Delete_Button_OnClick(object sender, RoutedEventArgs e)
    {
        _mainWindowViewModel.EditTagConfig("del");
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        _mainWindowViewModel.CancelImporting();
    }

    private void DataGridOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first newly selected item counts, and only if it is a RootNode; pure
        // deselection changes nothing.
        if (e.AddedItems.Count <= 0 || e.AddedItems[0] is not RootNode node) return;

        _mainWindowViewModel.SelectedDicomItem = _mainWindowViewModel.GetInstance(node);
    }

    private void DataGridPreviewMouseWheel(int delta)
    {
        try
        {
            if (DataGrid.Items.Count == 0)
            {
                return;
            }

            int currentIndex = DataGrid.SelectedIndex;
            // With no row selected the index is -1: scrolling down gives Min(count-1, 0) = 0 and
            // scrolling up gives Max(0, -2) = 0.
            int newIndex = CalculateNewIndex(currentIndex, delta);

            // At an end the index is unchanged, e.g. the last of 5 rows scrolling down gives
            // Min(4, 5) = 4, so nothing is reselected.
            if (newIndex == currentIndex)
            {
                return;
            }

            DataGrid.SelectedIndex = newIndex;
            DataGrid.ScrollIntoView(DataGrid.Items[newIndex]);
        }
        catch (Exception exception)
        {
            _logger.LogError("DataGridPreviewMouseWheel:" + exception.Message);
        }
    }

    private int CalculateNewIndex(int currentIndex, int delta)
    {
        // A positive delta moves up one row, a negative one down one row.
        var newIndex = delta > 0
            ? Math.Max(0, currentIndex - 1)
            : Math.Min(DataGrid.Items.Count - 1, currentIndex + 1);

        // 如果newIndex是level=2的节点，则循环继续滚动直到不是level=2的节点
        if(DataGrid.Items[newIndex] is RootNode { Level: 2})
        {
            newIndex = SkipLevel2Node(newIndex, delta > 0);
        }

        return newIndex;
    }

    /// <summary>
    /// Goes on in the scroll direction, up when scrolling up and down when scrolling down, to the
    /// nearest row that is not level 2. If none is found, the index stays unchanged.
    /// </summary>
    private int SkipLevel2Node(int currentIndex, bool isScrollingUp)
    {
        // Starting from the level-2 row means that if every row in that direction is level 2, the
        // result is still that row.
        int newIndex = currentIndex;

        if (isScrollingUp)
        {
            // The search begins one row past the start, which is already known to be level 2.
            for (int i = currentIndex - 1; i >= 0; i--)
            {
                if (DataGrid.Items[i] is not RootNode { Level: 2 })
                {
                    newIndex = i;
                    break;
                }
            }
        }
        else
        {
            for (int i = currentIndex + 1; i < DataGrid.Items.Count; i++)
            {
                if (DataGrid.Items[i] is not RootNode { Level: 2 })
                {
                    newIndex = i;
                    break;
                }
            }
        }

        return Math.Clamp(newIndex, 0, DataGrid.Items.Count - 1);
    }
}
