/*
 * Declares an inheritable attached icon kind that defaults to Abc. A value set on a container
 * flows down to descendant elements unless they set their own.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;

namespace DicomEditor.Views.AttachedProperties;

public class IconKindProperties : DependencyObject
{
    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.RegisterAttached("IconKind", typeof(PackIconKind), typeof(IconKindProperties),
            new FrameworkPropertyMetadata(PackIconKind.Abc,
                FrameworkPropertyMetadataOptions.Inherits));

    public static PackIconKind GetIconKind(UIElement target)
    {
        return (PackIconKind)target.GetValue(IconKindProperty);
    }

    public static void SetIconKind(UIElement target, PackIconKind value)
    {
        target.SetValue(IconKindProperty, value);
    }
}
