/*
 * An attached property, set on a dialog window and bound to its view model's DialogResult: when it
 * becomes true or false, the window's DialogResult is set to it, which closes the dialog.
 */
using System.Windows;

namespace DicomEditor.Views.Utility;

public static class DialogCloser
{
    public static readonly DependencyProperty DialogResultProperty =
        DependencyProperty.RegisterAttached("DialogResult",
            typeof(bool?),
            typeof(DialogCloser),
            new PropertyMetadata(null, OnDialogResultChanged));

    public static bool? GetDialogResult(DependencyObject obj)
    {
        return (bool?)obj.GetValue(DialogResultProperty);
    }

    public static void SetDialogResult(DependencyObject obj, bool? value)
    {
        obj.SetValue(DialogResultProperty, value);
    }

    private static void OnDialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool result && d is Window window)
        {
            window.DialogResult = result;
        }
    }
}
