using CommunityToolkit.Mvvm.ComponentModel;

namespace DicomEditor.Models.Data;

/// <summary>
/// Holds one editable tag row: Value is set through an object initializer because it is required,
/// and only NewValue raises change notifications.
/// </summary>
public class EditTagDictionary : ObservableObject
{
    private string? _newValue;

    public EditTagDictionary(ComboDataModel actionCode)
    {
        ActionCode = actionCode;
    }

    public required string Value { get; set; }
    public string? Description { get; set; }
    public string? NewValue
    {
        get => _newValue;
        // SetProperty assigns and raises PropertyChanging and PropertyChanged only when the new
        // value differs, so bound views refresh on edits.
        set => SetProperty(ref _newValue, value);
    }

    public ComboDataModel ActionCode { get; set; }
}
