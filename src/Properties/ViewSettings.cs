using System.Configuration;

namespace DicomEditor.Properties;

/// <summary>
/// The user's window settings, kept per user by the settings provider; written by hand in place of
/// the designer file.
/// </summary>
public sealed class ViewSettings : ApplicationSettingsBase
{
    public static ViewSettings Default { get; } = (ViewSettings)Synchronized(new ViewSettings());

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool MainWindowIsMaximized
    {
        get => (bool)this[nameof(MainWindowIsMaximized)];
        set => this[nameof(MainWindowIsMaximized)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("720")]
    public double MainWindowRestoreHeight
    {
        get => (double)this[nameof(MainWindowRestoreHeight)];
        set => this[nameof(MainWindowRestoreHeight)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("1280")]
    public double MainWindowRestoreWidth
    {
        get => (double)this[nameof(MainWindowRestoreWidth)];
        set => this[nameof(MainWindowRestoreWidth)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public double MainWindowRestoreTop
    {
        get => (double)this[nameof(MainWindowRestoreTop)];
        set => this[nameof(MainWindowRestoreTop)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public double MainWindowRestoreLeft
    {
        get => (double)this[nameof(MainWindowRestoreLeft)];
        set => this[nameof(MainWindowRestoreLeft)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("Source Han Sans SC VF")]
    public string FontFamily
    {
        get => (string)this[nameof(FontFamily)];
        set => this[nameof(FontFamily)] = value;
    }
}
