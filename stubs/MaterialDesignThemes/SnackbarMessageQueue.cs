// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): hands each message to its snackbar's
// dispatcher, so it may be called from any thread. The newest message replaces the one shown, and
// Clear hides it.
namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue
{
    private static readonly TimeSpan MessageDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// When set, a message equal to the one being shown is dropped.
    /// </summary>
    public bool DiscardDuplicates { get; set; }

    /// <summary>
    /// Set by the snackbar whose MessageQueue this is; messages are dropped until then.
    /// </summary>
    internal Snackbar? Snackbar { get; set; }

    public void Clear()
    {
        Post(snackbar => snackbar.Show(null, TimeSpan.Zero));
    }

    public void Enqueue(object content)
    {
        Enqueue(content, null, null, null, false, false, null);
    }

    /// <summary>
    /// No caller passes an action or promotes a message, so actionContent, actionHandler,
    /// actionArgument and promote are accepted and not used.
    /// </summary>
    public void Enqueue(object content, object? actionContent, Action<object?>? actionHandler, object? actionArgument,
        bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride)
    {
        var discardDuplicate = DiscardDuplicates && !neverConsiderToBeDuplicate;
        Post(snackbar =>
        {
            if (discardDuplicate && Equals(snackbar.Message, content))
            {
                return;
            }

            snackbar.Show(content, durationOverride ?? MessageDuration);
        });
    }

    private void Post(Action<Snackbar> action)
    {
        var snackbar = Snackbar;
        snackbar?.Dispatcher.InvokeAsync(() => action(snackbar));
    }
}
