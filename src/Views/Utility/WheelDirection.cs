namespace DicomEditor.Views.Utility;

/// <summary>
/// Gives a mouse wheel direction; None is the default, value zero.
/// </summary>
public enum WheelDirection
{
    None,
    Up,
    Down
}
