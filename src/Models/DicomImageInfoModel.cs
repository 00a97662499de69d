/*
 * Display state for one DICOM image, bound to the UI. The patient, study and series text and the
 * frame counters go through ObservableObject.SetProperty, which raises PropertyChanged only when
 * the new value differs. Rotation, HorizontalFlip, the single-frame pair and Image are plain
 * auto-properties, so changing them raises no notification. DicomItemsModel is a separate row type
 * with a level, description, header and content.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FellowOakDicom.Imaging;

namespace DicomEditor.Models;

public class DicomImageInfoModel : ObservableObject
{
    /// <summary>
    /// A new model shows frame 1 of 1 until the counters are set.
    /// </summary>
    private int _currentFrame = 1;
    /// <summary>
    /// The text fields start empty rather than null, so bound labels show nothing instead of
    /// failing.
    /// </summary>
    private string _patientName = string.Empty;
    private string _patientId = string.Empty;
    private string _patientSex = string.Empty;
    private string _patientBirthDate = string.Empty;
    private string _studyDesc = string.Empty;
    private string _seriesDesc = string.Empty;
    private string _manufacturerModelName = string.Empty;
    private string _institutionName = string.Empty;
    private string _seriesNum = string.Empty;
    private int _totalFrame = 1;

    public string PatientName
    {
        get => _patientName;
        set => this.SetProperty(ref _patientName, value);
    }

    public string PatientId
    {
        get => _patientId;
        set => this.SetProperty(ref _patientId, value);
    }

    public string StudyDesc
    {
        get => _studyDesc;
        set => this.SetProperty(ref _studyDesc, value);
    }

    public string SeriesDesc
    {
        get => _seriesDesc;
        set => this.SetProperty(ref _seriesDesc, value);
    }

    public string ManufacturerModelName
    {
        get => _manufacturerModelName;
        set => this.SetProperty(ref _manufacturerModelName, value);
    }

    public string InstitutionName
    {
        get => _institutionName;
        set => this.SetProperty(ref _institutionName, value);
    }

    public string SeriesNum
    {
        get => _seriesNum;
        set => this.SetProperty(ref _seriesNum, value);
    }

    public int TotalFrame
    {
        get => _totalFrame;
        set => this.SetProperty(ref _totalFrame, value);
    }

    /// <summary>
    /// Has no change notification, so a bound view does not see later changes.
    /// </summary>
    public int Rotation { get; set; }

    public string HorizontalFlip { get; set; } = "";

    public int CurrentFrame
    {
        get => _currentFrame;
        set => this.SetProperty(ref _currentFrame, value);
    }

    public bool IsSingeFrame { get; set; }

    public int SingeFrame { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public DicomImage Image { get; set; }

    public string PatientBirthDate
    {
        get => _patientBirthDate;
        set => this.SetProperty(ref _patientBirthDate, value);
    }

    public string PatientSex
    {
        get => _patientSex;
        set => this.SetProperty(ref _patientSex, value);
    }
}

/// <summary>
/// All text members start empty, and Level defaults to 0.
/// </summary>
public class DicomItemsModel
{
    public int Level { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Header { get; set; } = string.Empty;

    public string Content { get; set; } = "";
}
