// Stand-in for Microsoft.Xaml.Behaviors.Wpf: the Freezable base of every behavior, so that a
// behavior in Interaction.Behaviors takes the inheritance context (and DataContext) of its element.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior : Freezable
{
    internal abstract void Attach(DependencyObject associatedObject);

    internal abstract void Detach();

    protected override Freezable CreateInstanceCore()
    {
        return (Freezable)Activator.CreateInstance(GetType())!;
    }
}
