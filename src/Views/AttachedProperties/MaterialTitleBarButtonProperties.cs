/*
 * Declares four attached properties for title bar buttons: two icon kinds, an icon switch flag and
 * a close-button flag. Each has a static Get/Set pair so XAML can set it on any UIElement, and
 * each is registered with AffectsRender, so changing a value invalidates the element's rendering.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;

namespace DicomEditor.Views.AttachedProperties
{
    /// <summary>
    /// Every member is static; the DependencyObject base is not used by them.
    /// </summary>
    public class MaterialTitleBarButtonProperties : DependencyObject
    {

        //TrueIconKind
        public static readonly DependencyProperty TrueIconKindProperty =
            DependencyProperty.RegisterAttached("TrueIconKind", typeof(PackIconKind), typeof(MaterialTitleBarButtonProperties),
                new FrameworkPropertyMetadata(PackIconKind.WindowMinimize, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Both icon kinds default to WindowMinimize, so an element that sets neither reports the
        /// same icon for either.
        /// </summary>
        public static PackIconKind GetTrueIconKind(UIElement target)
        {
            return (PackIconKind)target.GetValue(TrueIconKindProperty);
        }
        public static void SetTrueIconKind(UIElement target, PackIconKind value)
        {
            target.SetValue(TrueIconKindProperty, value);
        }

        //FalseIconKind
        public static readonly DependencyProperty FalseIconKindProperty =
            DependencyProperty.RegisterAttached("FalseIconKind", typeof(PackIconKind), typeof(MaterialTitleBarButtonProperties),
                new FrameworkPropertyMetadata(PackIconKind.WindowMinimize, FrameworkPropertyMetadataOptions.AffectsRender));
        public static PackIconKind GetFalseIconKind(UIElement target)
        {
            return (PackIconKind)target.GetValue(FalseIconKindProperty);
        }
        public static void SetFalseIconKind(UIElement target, PackIconKind value)
        {
            target.SetValue(FalseIconKindProperty, value);
        }

        //IconSwitch
        public static readonly DependencyProperty IconSwitchProperty =
            DependencyProperty.RegisterAttached("IconSwitch", typeof(bool), typeof(MaterialTitleBarButtonProperties),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Defaults to true when unset.
        /// </summary>
        public static bool GetIconSwitch(UIElement target)
        {
            return (bool)target.GetValue(IconSwitchProperty);
        }
        public static void SetIconSwitch(UIElement target, bool value)
        {
            target.SetValue(IconSwitchProperty, value);
        }

        //IsCloseButton
        public static readonly DependencyProperty IsCloseButtonProperty =
            DependencyProperty.RegisterAttached("IsCloseButton", typeof(bool), typeof(MaterialTitleBarButtonProperties),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Defaults to false, so buttons are not close buttons unless set explicitly.
        /// </summary>
        public static bool GetIsCloseButton(UIElement target)
        {
            return (bool)target.GetValue(IsCloseButtonProperty);
        }
        public static void SetIsCloseButton(UIElement target, bool value)
        {
            target.SetValue(IsCloseButtonProperty, value);
        }
    }
}
