/*
 * Attached to a WPF element, it turns on dropping and, when files are dropped, puts their paths
 * into the Data dependency property so a view model can bind to them; drops with no file list
 * leave Data unchanged.
 */
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace DicomEditor.Utility;

public class DropFileBehavior : Behavior<FrameworkElement>
{
    public string[] Data
    {
        get => (string[])GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(string[]), typeof(DropFileBehavior), new UIPropertyMetadata(null));

    protected override void OnAttached()
    {
        AssociatedObject.AllowDrop = true;
        AssociatedObject.Drop += DropHandler;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Drop -= DropHandler;
    }

    private void DropHandler(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data != null)
        {
            Data = e.Data.GetData(DataFormats.FileDrop) as string[];
        }
    }
}
