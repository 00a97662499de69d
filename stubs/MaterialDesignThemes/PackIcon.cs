// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): a blank placeholder that carries an
// icon kind and draws no art.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
