/*
 * Declares an attached ItemName string that XAML can set on any UIElement and read back through
 * the static accessors.
 */
using System.Windows;

namespace DicomEditor.Views.AttachedProperties
{
    public class StringItemProperties : DependencyObject
    {

        public static readonly DependencyProperty ItemNameProperty =
            DependencyProperty.RegisterAttached("ItemName", typeof(string), typeof(StringItemProperties),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Unset elements return an empty string rather than null.
        /// </summary>
        public static string GetItemName(UIElement target)
        {
            return (string)target.GetValue(ItemNameProperty);
        }
        public static void SetItemName(UIElement target, string value)
        {
            target.SetValue(ItemNameProperty, value);
        }
    }
}
