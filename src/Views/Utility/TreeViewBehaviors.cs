/*
 * Declares an attached property that stores a selected tree item on any element and binds two ways
 * by default, so a binding to it passes changes back to its source without setting Mode.
 */
using System.Windows;
using System.Windows.Controls;

namespace DicomEditor.Views.Utility;

public static class TreeViewBehaviors
{
    public static readonly DependencyProperty SelectedTreeItemProperty =
        DependencyProperty.RegisterAttached("SelectedTreeItem",
            typeof(object),
            typeof(TreeViewBehaviors),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static object GetSelectedTreeItem(DependencyObject obj)
    {
        return obj.GetValue(SelectedTreeItemProperty);
    }

    public static void SetSelectedTreeItem(DependencyObject obj, object value)
    {
        obj.SetValue(SelectedTreeItemProperty, value);
    }
}
