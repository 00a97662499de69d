/*
 * Its static constructor registers a GotFocus handler for every FrameworkElement, handled events
 * included, that clears the focus visual style; calling the empty Init triggers it.
 */
using System.Windows;

namespace DicomEditor.Utility;

public class FocusVisualStyleClear
{

    static FocusVisualStyleClear()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.GotFocusEvent, new RoutedEventHandler(RemoveFocusVisualStyle), true);
    }

    public static void Init()
    {
        
    }

    private static void RemoveFocusVisualStyle(object sender, RoutedEventArgs e)
    {
        (sender as FrameworkElement).FocusVisualStyle = null;
    }
}
