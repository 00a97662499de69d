/*
 * Loads its XAML content, then registers this window with WindowProvider under the
 * DicomTagDictionaryPatchSelect type.
 */
using DicomEditor.Utility;
using DicomEditor.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace DicomEditor.Views;

/// <summary>
/// 编辑顺序表
/// </summary>
public partial class EditTagConfigView : Window
{
    public EditTagConfigView()
    {
        InitializeComponent();
        // Registration follows InitializeComponent, so the window passed in is fully built.
        WindowProvider.Register<DicomTagDictionaryPatchSelect>("", this);
    }
}
