// Stand-in for Microsoft.Xaml.Behaviors.Wpf: the Interaction.Behaviors attached collection. A
// behavior is attached to the element when it is added and detached when it is removed.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
    // Registered under another name so that XAML fills the collection through GetBehaviors, which
    // creates it, instead of reading the still unset property.
    private static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(FreezableCollection<Behavior>), typeof(Interaction));

    public static FreezableCollection<Behavior> GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorsProperty) is FreezableCollection<Behavior> behaviors)
        {
            return behaviors;
        }

        behaviors = new FreezableCollection<Behavior>();
        ((INotifyCollectionChanged)behaviors).CollectionChanged += (_, e) =>
        {
            foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
            {
                behavior.Detach();
            }

            foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
            {
                behavior.Attach(obj);
            }
        };
        // Set as the element's value, the collection and its behaviors inherit the element's context.
        obj.SetValue(BehaviorsProperty, behaviors);
        return behaviors;
    }
}
