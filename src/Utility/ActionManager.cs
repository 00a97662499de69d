namespace DicomEditor.Utility;

/// <summary>
/// Callbacks kept under a key; Invoke calls those of the key whose parameter type fits the argument.
/// </summary>
public static class ActionManager
{
    private static readonly Dictionary<string, List<Action<object>>> Actions = [];

    public static void Register<T>(Action<T> action, string key)
    {
        if (!Actions.TryGetValue(key, out var actions))
            Actions[key] = actions = [];

        actions.Add(arg =>
        {
            if (arg is T value)
                action(value);
        });
    }

    public static void Unregister(string key)
    {
        Actions.Remove(key);
    }

    public static void Invoke(string key, object arg)
    {
        if (!Actions.TryGetValue(key, out var actions))
            return;

        // A copy, so a callback may register or unregister while the others run.
        foreach (var action in actions.ToList())
            action(arg);
    }
}
