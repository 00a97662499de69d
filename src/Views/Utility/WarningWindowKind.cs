namespace DicomEditor.Views.Utility;

/// <summary>
/// Names four dialog kinds that IWarningSystem methods accept to choose a dialog.
/// </summary>
public enum WarningWindowKind
{
    Error,
    Warning,
    Confirmation,
    Info
}
