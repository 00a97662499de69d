using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DicomEditor.Models.Data;
using DicomEditor.Utility;
using FellowOakDicom;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DicomEditor.ViewModels.Dialogs;

/// <summary>
/// Lists the DICOM dictionary a page at a time; confirming sends the checked rows on "patch".
/// </summary>
public class DicomTagDictionaryPatchSelectViewModel : ObservableObject
{
    private const int PageSize = 100;

    private readonly List<TagDictionary> _allTags;

    public DicomTagDictionaryPatchSelectViewModel()
    {
        _allTags = DicomDictionary.Default
            .Select(entry => new TagDictionary { Value = entry.Tag.ToString(), Description = entry.Name })
            .ToList();

        LoadMoreCommand = new RelayCommand(LoadMore, () => Tags.Count < _allTags.Count);
        ConfirmCommand = new RelayCommand(DoConfirm);
        LoadMore();
    }

    private bool? _dialogResult;
    public bool? DialogResult
    {
        get { return _dialogResult; }
        set { SetProperty(ref _dialogResult, value); }
    }

    public ObservableCollection<TagDictionary> Tags { get; } = new ObservableCollection<TagDictionary>();
    public ICommand LoadMoreCommand { private set; get; }
    public ICommand ConfirmCommand { private set; get; }

    private void LoadMore()
    {
        foreach (var tag in _allTags.Skip(Tags.Count).Take(PageSize).ToList())
        {
            Tags.Add(tag);
        }
    }

    private void DoConfirm()
    {
        // Rows not yet shown cannot be checked, so the shown ones are enough.
        ActionManager.Invoke("patch", Tags.Where(t => t.IsChecked).ToList());
        DialogResult = true;
    }
}
