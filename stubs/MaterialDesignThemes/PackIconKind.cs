// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): only the icon kinds the project names.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    Abc,
    Alert,
    AlertCircle,
    Information,
    WindowMinimize,
    WindowMaximize,
    WindowRestore,
    WindowClose,
    Cog,
    FolderOpen,
    Download,
    Plus,
    Pencil,
    Delete
}
