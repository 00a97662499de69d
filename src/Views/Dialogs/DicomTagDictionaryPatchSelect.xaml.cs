using System.Windows;

namespace DicomEditor.Views.Dialogs;

/// <summary>
/// 选择标签
/// </summary>
public partial class DicomTagDictionaryPatchSelect : Window
{
    public DicomTagDictionaryPatchSelect()
    {
        InitializeComponent();
    }
}
