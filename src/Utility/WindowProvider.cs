/*
 * Keeps a static registry of window types and owners by key, so modal dialogs can be opened
 * without referencing the window classes. Register and Unregister edit the registry. ShowDialog
 * creates a new window of the registered type, sets its owner and data context, and blocks until
 * it closes.
 */
using System.Windows;

namespace DicomEditor.Utility
{

    public class WindowProvider
    {
        private static readonly Dictionary<string, WindowInfo> Types = [];

        /// <summary>
        /// The key defaults to the type name. Registering an existing key replaces its entry
        /// instead of throwing.
        /// </summary>
        public static void Register<T>(string key = "", Window owner = null)
        {
            if (string.IsNullOrEmpty(key))
                key = typeof(T).Name;

            if (Types.ContainsKey(key))
                Types.Remove(key);

            Types.Add(key, new WindowInfo() { WinType = typeof(T), Owner = owner });
        }

        public static void Unregister(string key)
        {
            if (Types.ContainsKey(key))
                Types.Remove(key);
        }

        /// <summary>
        /// Each call creates a new window through the parameterless constructor. A null
        /// DialogResult returns false.
        /// </summary>
        public static bool ShowDialog(string key, object dataContext)
        {
            Type type = null;
            if (Types.TryGetValue(key, out WindowInfo value))
                type = value.WinType;
            if (type != null)
            {
                var window = Activator.CreateInstance(type) as Window;
                window.Owner = Types[key].Owner;
                window.DataContext = dataContext;
                return window.ShowDialog().GetValueOrDefault();
            }
            else
            {
                // An unregistered key throws instead of returning false.
                throw new Exception("没有找到对应的弹窗对象");
            }
        }
    }

    internal class WindowInfo
    {
        public Type WinType { get; set; }
        public Window Owner { get; set; }
    }

}
