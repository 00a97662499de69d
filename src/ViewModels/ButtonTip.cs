namespace DicomEditor.ViewModels;

/// <summary>
/// Lists three button tip values; ToString returns the member names as written.
/// </summary>
public enum ButtonTip
{
    开始输出,
    打开输出目录,
    输出中
}
