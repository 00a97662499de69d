// Stand-in for Microsoft.Xaml.Behaviors.Wpf: a behavior attached to an element of type T.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject { get; private set; } = null!;

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    internal override void Attach(DependencyObject associatedObject)
    {
        AssociatedObject = (T)associatedObject;
        OnAttached();
    }

    internal override void Detach()
    {
        OnDetaching();
        AssociatedObject = null!;
    }
}
