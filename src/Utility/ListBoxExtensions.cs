/*
 * Attached properties that run a ListBox's LoadMoreCommand as the user scrolls near the bottom.
 * Setting the command hooks the ListBox's Loaded event, which finds the first ScrollViewer in its
 * visual tree and subscribes to ScrollChanged. Each scroll change walks back up to the ListBox to
 * read the command and LoadThreshold, measured in the ScrollViewer's own units.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DicomEditor.Utility;

public static class ListBoxExtensions
{
    public static readonly DependencyProperty LoadMoreCommandProperty =
        DependencyProperty.RegisterAttached("LoadMoreCommand", typeof(ICommand), typeof(ListBoxExtensions),
            new PropertyMetadata(null, OnLoadMoreCommandChanged));

    /// <summary>
    /// Default distance of 50 units from the bottom.
    /// </summary>
    public static readonly DependencyProperty LoadThresholdProperty =
        DependencyProperty.RegisterAttached("LoadThreshold", typeof(double), typeof(ListBoxExtensions),
            new PropertyMetadata(50.0));

    public static void SetLoadMoreCommand(DependencyObject obj, ICommand value)
    {
        obj.SetValue(LoadMoreCommandProperty, value);
    }

    public static ICommand GetLoadMoreCommand(DependencyObject obj)
    {
        return (ICommand)obj.GetValue(LoadMoreCommandProperty);
    }

    public static void SetLoadThreshold(DependencyObject obj, double value)
    {
        obj.SetValue(LoadThresholdProperty, value);
    }

    public static double GetLoadThreshold(DependencyObject obj)
    {
        return (double)obj.GetValue(LoadThresholdProperty);
    }

    /// <summary>
    /// Removing before adding keeps one handler when the command is set again; a ListBox that is
    /// already loaded is hooked at once, since its Loaded event has already fired.
    /// </summary>
    private static void OnLoadMoreCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ListBox listBox)
        {
            listBox.Loaded -= OnListBoxLoaded;
            listBox.Loaded += OnListBoxLoaded;

            if (listBox.IsLoaded)
            {
                OnListBoxLoaded(listBox, null);
            }
        }
    }

    private static void OnListBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ListBox listBox)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(listBox);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged -= OnScrollChanged;
                scrollViewer.ScrollChanged += OnScrollChanged;
            }
        }
    }

    private static void OnScrollChanged(object? sender, ScrollChangedEventArgs? e)
    {
        var scrollViewer = (ScrollViewer?)sender;
        var listBox = FindVisualParent<ListBox>(scrollViewer);
        
        if (listBox != null)
        {
            var threshold = GetLoadThreshold(listBox);
            var loadMoreCommand = GetLoadMoreCommand(listBox);

            // Example: with ScrollableHeight 1000, offset 960 and threshold 50, the 40 remaining
            // runs the command. A list too short to scroll, or one still at the top, never fires.
            // Every further scroll change inside the threshold runs it again whenever CanExecute
            // allows.
            if (scrollViewer.ScrollableHeight > 0 &&
                scrollViewer.VerticalOffset > 0 &&
                scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= threshold)
            {
                if (loadMoreCommand?.CanExecute(null) == true)
                {
                    loadMoreCommand.Execute(null);
                }
            }
        }
    }

    /// <summary>
    /// Depth-first: a child's descendants are searched before its later siblings, and the first
    /// match is returned.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            if (child is T result)
                return result;

            var descendant = FindVisualChild<T>(child);
            if (descendant != null)
                return descendant;
        }
        return null;
    }

    /// <summary>
    /// Walks up from the ScrollViewer to the nearest ListBox ancestor, or returns null at the root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        if (parent is null)
            return null;

        if (parent is not T result)
            return FindVisualParent<T>(parent);

        return result;
    }
}
