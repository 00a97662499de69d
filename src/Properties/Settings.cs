using System.Configuration;

namespace DicomEditor.Properties;

/// <summary>
/// The user's program settings, kept per user by the settings provider; written by hand in place of
/// the designer file.
/// </summary>
public sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CharacterSet
    {
        get => (bool)this[nameof(CharacterSet)];
        set => this[nameof(CharacterSet)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool DicomFileIsReName
    {
        get => (bool)this[nameof(DicomFileIsReName)];
        set => this[nameof(DicomFileIsReName)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CopyGroupBySeriesAndStudy
    {
        get => (bool)this[nameof(CopyGroupBySeriesAndStudy)];
        set => this[nameof(CopyGroupBySeriesAndStudy)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CopyNonDicomFiles
    {
        get => (bool)this[nameof(CopyNonDicomFiles)];
        set => this[nameof(CopyNonDicomFiles)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool ShowUpdateButton
    {
        get => (bool)this[nameof(ShowUpdateButton)];
        set => this[nameof(ShowUpdateButton)] = value;
    }

    [UserScopedSetting]
    public string PatientNamePrefix
    {
        get => (string)this[nameof(PatientNamePrefix)];
        set => this[nameof(PatientNamePrefix)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("stable")]
    public string UpdateChannel
    {
        get => (string)this[nameof(UpdateChannel)];
        set => this[nameof(UpdateChannel)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("")]
    public string CultureInfo
    {
        get => (string)this[nameof(CultureInfo)];
        set => this[nameof(CultureInfo)] = value;
    }
}
