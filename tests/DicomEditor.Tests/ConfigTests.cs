/*
 * Exercises the tag-config store and its edit dialog end to end: the defaults on first use,
 * adding, replacing and deleting a config, refusing bad input, and the patient-name prefix that a
 * later export applies. Each test builds an EditTagConfigViewModel through NewDialog, runs its
 * SaveCommand, and then checks the outcome through ConfigUtil, the recorded warnings or a fresh
 * read of the saved file. ConfigUtil and Settings are static, so the counts asserted (2 after a
 * refused save, 3 after an add) depend on the folder set for each test holding only the two
 * defaults.
 */
using DicomEditor.Models.Data;
using DicomEditor.Properties;
using DicomEditor.Utility;
using DicomEditor.ViewModels;
using FellowOakDicom;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DicomEditor.Tests;

public class ConfigTests
{
    private readonly string _configFolder;
    private readonly RecordingWarningSystem _warnings = new();

    /// <summary>
    /// The folder name comes from a new test folder plus ".config", so what one test saves is not
    /// read back by another.
    /// </summary>
    public ConfigTests() => _configFolder = TestSetup.NewFolder() + ".config";

    /// <summary>
    /// Each row's operation type is looked up with Single on its code, so a code missing from
    /// OperationTypeList (X, U, Z or D by the first test) throws before the dialog is used.
    /// </summary>
    private EditTagConfigViewModel NewDialog(string name, params (string Tag, string Code, string? NewValue)[] rows)
    {
        var dialog = new EditTagConfigViewModel(NullLogger.Instance, _warnings) { ConfigName = name };
        foreach (var row in rows)
        {
            dialog.EditTags.Add(new EditTagDictionary(dialog.OperationTypeList.Single(o => o.Value == row.Code))
            {
                Value = row.Tag, NewValue = row.NewValue
            });
        }

        return dialog;
    }

    /// <summary>
    /// Reads the user's file again, as the next start of the program does.
    /// </summary>
    private TagConfigJson ReadBack()
    {
        ConfigUtil.ConfigFolder = _configFolder;
        return ConfigUtil.TagConfig;
    }

    [Fact]
    public void The_defaults_are_loaded_on_first_use()
    {
        // On first use exactly two defaults exist, numbered "0" and "1", and config "0" lists its
        // seven tags in this order.
        Assert.Equal([("0", "默认脱敏"), ("1", "患者姓名脱敏")], ConfigUtil.TagConfig.Configs.Select(c => (c.ConfigNo, c.ConfigName)));
        Assert.Equal(["(0010,0010)", "(0010,0040)", "(0010,0030)", "(0010,1000)", "(0008,0080)", "(0008,0018)", "(0020,000E)"],
            ConfigUtil.GetConfigInfoByNo("0").TagsConfig.Select(t => t.Value));
        Assert.True(ConfigUtil.IsShowConfigButtons);
        // Only "0" and "1" count as defaults; a user config such as "5" and null both give false.
        Assert.Equal([true, true, false, false], new[] { "0", "1", "5", null }.Select(ConfigUtil.IsDefaultConfig));
        Assert.Equal(["X", "U", "Z", "D"], ConfigUtil.OperationTypeList.Select(o => o.Value));
    }

    [Fact]
    public void A_config_is_added_edited_and_deleted_through_the_dialog_and_kept_in_the_file()
    {
        var saved = new List<EditTagConfigJson>();
        // Unregistering first keeps a handler left under "config" from also being called; saved
        // then collects what the dialog sends on a successful save.
        ActionManager.Unregister("config");
        ActionManager.Register<EditTagConfigJson>(saved.Add, "config");

        var add = NewDialog("我的配置", ("(0010,0010)", "U", "Wang^Wu"), ("(0010,1000)", "X", null));
        add.SaveCommand.Execute(null);

        Assert.True(add.DialogResult);
        // The first user config is numbered "5", not "2", even though only "0" and "1" exist.
        Assert.Equal("5", saved.Single().ConfigNo);
        var added = ReadBack().Configs.Single(c => c.ConfigNo == "5");
        // The saved tags keep the dialog's row order: the name row with its new value first, the X
        // row second.
        Assert.Equal(("我的配置", "Wang^Wu", "X"), (added.ConfigName, added.TagsConfig[0].NewValue, added.TagsConfig[1].ActionCode));

        // With IsEdit and ConfigNo "5" the save replaces the whole config, name and tag list, so
        // only the one new row is left.
        var edit = NewDialog("改名", ("(0008,0080)", "D", "Other"));
        edit.IsEdit = true;
        edit.ConfigNo = "5";
        edit.SaveCommand.Execute(null);

        var edited = ReadBack().Configs.Single(c => c.ConfigNo == "5");
        Assert.Equal(("改名", "(0008,0080)", "D"), (edited.ConfigName, edited.TagsConfig.Single().Value, edited.TagsConfig[0].ActionCode));
        // Three configs remain, so editing did not add a fourth.
        Assert.Equal(3, ConfigUtil.TagConfig.Configs.Count);

        // Called directly rather than through the dialog; the mode 2 removes config "5" from the
        // file.
        ConfigUtil.SaveConfigInfo(edited, 2);

        Assert.DoesNotContain(ReadBack().Configs, c => c.ConfigNo == "5");
        Assert.Empty(_warnings.Messages);
        ActionManager.Unregister("config");
    }

    [Fact]
    public void A_value_that_its_tag_does_not_allow_is_refused_and_nothing_is_saved()
    {
        // A date written with dashes is refused for (0010,0030); DialogResult stays null rather
        // than becoming false.
        var dialog = NewDialog("坏日期", ("(0010,0030)", "U", "2024-01-02"));
        dialog.SaveCommand.Execute(null);

        Assert.Null(dialog.DialogResult);
        Assert.StartsWith("处理标签 (0010,0030) 时出错", _warnings.Messages.Single());
        // The file still holds just the two defaults, so the refused save wrote nothing.
        Assert.Equal(2, ReadBack().Configs.Count);

        NewDialog("", ("(0010,0010)", "U", "A")).SaveCommand.Execute(null);
        NewDialog("空", []).SaveCommand.Execute(null);
        // Skip(1) passes over the date warning; an empty name and an empty tag list each add one
        // warning, in that order.
        Assert.Equal(["配置名称不能为空!", "请配置标签!"], _warnings.Messages.Skip(1));
    }

    [Fact]
    public async Task The_patient_name_prefix_is_kept_and_used_by_the_export()
    {
        var mask = NewDialog("患者姓名脱敏", ("(0010,0010)", "U", "PFX"));
        mask.IsEdit = true;
        mask.ConfigNo = "1";
        // Saving config "1" as the patient-name mask stores the new value as the prefix; Reload
        // below re-reads Settings so the check proves it was persisted.
        mask.IsPatientNameMask = true;
        mask.SaveCommand.Execute(null);

        Assert.True(mask.DialogResult);
        Settings.Default.Reload();
        Assert.Equal("PFX", Settings.Default.PatientNamePrefix);

        // A prefix of Chinese characters is refused, and the stored prefix stays "PFX".
        var chinese = NewDialog("患者姓名脱敏", ("(0010,0010)", "U", "前缀"));
        chinese.IsPatientNameMask = true;
        chinese.SaveCommand.Execute(null);
        Assert.Null(chinese.DialogResult);
        Assert.Equal("PFX", Settings.Default.PatientNamePrefix);

        Settings.Default.CopyGroupBySeriesAndStudy = false;
        var processor = new DicomBatchProcessor();
        await TestSetup.ImportAsync(processor, TestSetup.ImportFolder);
        var output = TestSetup.NewFolder();
        await processor.ProcessOutputFileAsync(ConfigUtil.GetConfigInfoByNo("1"), true, output, new CancellationTokenSource());

        foreach (var file in Directory.GetFiles(output, "*.dcm", SearchOption.AllDirectories))
        {
            var name = (await DicomFile.OpenAsync(file)).Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "");
            // The exported name must be "PFX" followed by exactly ten upper-case letters or
            // digits, for example "PFXA1B2C3D4E5".
            Assert.Matches("^PFX[A-Z0-9]{10}$", name);
        }
    }
}
