/*
 * Tests export end to end: each test sets the shared Settings.Default flags, imports a folder of
 * sample DICOM files into a fresh DicomBatchProcessor, exports into an empty folder with a chosen
 * config, then reopens the output to check tag values, UIDs, character sets, file names and folder
 * layout. Two tests call TagActionHelper directly to check UID masking and the sensitive tag
 * check. Settings and ConfigUtil are static, so each test sets every flag it depends on.
 */
using DicomEditor.Models.Data;
using DicomEditor.Properties;
using DicomEditor.Utility;
using FellowOakDicom;
using Xunit;

namespace DicomEditor.Tests;

public class ExportTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own processor with
    /// nothing imported.
    /// </summary>
    private readonly DicomBatchProcessor _processor = new();
    private readonly string _output;

    /// <summary>
    /// NewFolder also points ConfigUtil at a new config folder, so configs start from their
    /// defaults.
    /// </summary>
    public ExportTests() => _output = TestSetup.NewFolder();

    /// <summary>
    /// Settings.Default keeps its values between tests in the process, so every test sets all four
    /// flags.
    /// </summary>
    private static void UseSettings(bool characterSet, bool rename, bool group, bool copyNonDicom)
    {
        Settings.Default.CharacterSet = characterSet;
        Settings.Default.DicomFileIsReName = rename;
        Settings.Default.CopyGroupBySeriesAndStudy = group;
        Settings.Default.CopyNonDicomFiles = copyNonDicom;
    }

    /// <summary>
    /// Single fails unless the export made exactly one top folder, and its name must begin with the
    /// config name and an underscore.
    /// </summary>
    private async Task<string> ExportAsync(EditTagConfigJson config, bool isShowConfigButtons = true)
    {
        await TestSetup.ImportAsync(_processor, TestSetup.ImportFolder);
        await _processor.ProcessOutputFileAsync(config, isShowConfigButtons, _output, new CancellationTokenSource());
        var root = Directory.GetDirectories(_output).Single();
        Assert.StartsWith(config.ConfigName + "_", Path.GetFileName(root));
        return root;
    }

    /// <summary>
    /// Searches the whole export tree, and Single fails if the name is missing or appears more than
    /// once, so the sample file names must be unique.
    /// </summary>
    private static async Task<DicomFile> OpenSingleAsync(string root, string name) =>
        await DicomFile.OpenAsync(Directory.GetFiles(root, name, SearchOption.AllDirectories).Single());

    [Fact]
    public async Task Default_masking_replaces_the_identifying_tags_and_groups_the_files()
    {
        // UTF-8 stamping, grouping and copying non-DICOM files are on; renaming is off, so the
        // original file names can still be found.
        UseSettings(characterSet: true, rename: false, group: true, copyNonDicom: true);
        Settings.Default.PatientNamePrefix = "Anon";

        var root = await ExportAsync(ConfigUtil.GetConfigInfoByNo("0"));

        var first = await OpenSingleAsync(root, "first.dcm");
        var second = await OpenSingleAsync(root, "second.dcm");
        var frames = await OpenSingleAsync(root, "frames.dcm");
        var data = first.Dataset;
        var name = data.GetSingleValueOrDefault(DicomTag.PatientName, "");
        // The prefix is followed by ten capital letters or digits, for example "Anon" plus ten
        // such characters.
        Assert.Matches("^Anon[A-Z0-9]{10}$", name);
        Assert.Equal(("O", "Anonymous"), (data.GetSingleValueOrDefault(DicomTag.PatientSex, ""),
            data.GetSingleValueOrDefault(DicomTag.InstitutionName, "")));
        // Birth date stays as an empty element: Contains is true but no single value can be read.
        Assert.True(data.Contains(DicomTag.PatientBirthDate));
        Assert.False(data.TryGetSingleValue(DicomTag.PatientBirthDate, out string _));
        // (0010,1000) is removed entirely, not emptied.
        Assert.False(data.Contains(DicomTag.Parse("(0010,1000)")));
        // One patient keeps one new name and ID, one series one new UID; each instance gets its own.
        Assert.Equal(name, second.Dataset.GetSingleValueOrDefault(DicomTag.PatientName, ""));
        Assert.Equal(data.GetSingleValueOrDefault(DicomTag.PatientID, ""), second.Dataset.GetSingleValueOrDefault(DicomTag.PatientID, ""));
        Assert.NotEqual("P1", data.GetSingleValueOrDefault(DicomTag.PatientID, ""));
        var series = data.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, "");
        Assert.NotEqual("1.2.3.1.1", series);
        Assert.Equal(series, second.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, ""));
        var sop = data.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "");
        Assert.NotEqual("1.2.3.1.1.1", sop);
        Assert.NotEqual(sop, second.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, ""));
        // The file's header follows the new UID, so no old UID stays in the copy.
        Assert.Equal(sop, first.FileMetaInfo.GetSingleValueOrDefault(DicomTag.Parse("(0002,0003)"), ""));

        // Stamped UTF-8: the GB18030 file's Chinese text survives the new character set.
        Assert.Equal(("ISO_IR 192", "头部"), (frames.Dataset.GetSingleValueOrDefault(DicomTag.SpecificCharacterSet, ""),
            frames.Dataset.GetSingleValueOrDefault(DicomTag.StudyDescription, "")));

        // Path of the folder holding first.dcm, relative to the export root.
        var folders = Path.GetRelativePath(root, Path.GetDirectoryName(Directory.GetFiles(root, "first.dcm", SearchOption.AllDirectories)[0])!);
        // Either separator is accepted so the check works on both Windows and Unix. The masked
        // name goes into the regex unescaped, which works because it matched only capitals and
        // digits above.
        Assert.Matches($"^DicomFiles[/\\\\]{name}_\\.2\\.3\\.1[/\\\\]S1[/\\\\]Axial$", folders);
        // The text file keeps its relative path from the import folder under NoneDicomFiles.
        Assert.True(File.Exists(Path.Combine(root, "NoneDicomFiles", "import", "notes", "readme.txt")));
    }

    [Fact]
    public async Task A_user_config_sets_and_removes_tags_and_renames_the_files()
    {
        // Renaming is on and grouping is off, so every file lands directly in the export root.
        UseSettings(characterSet: false, rename: true, group: false, copyNonDicom: false);
        var config = new EditTagConfigJson
        {
            ConfigNo = "5", ConfigName = "mine", TagsConfig =
            [
                new EditTagModel { Value = "(0010,0010)", ActionCode = "U", NewValue = "Wang^Wu" },
                new EditTagModel { Value = "(0008,1030)", ActionCode = "U", NewValue = "胸部" },
                new EditTagModel { Value = "(0010,1000)", ActionCode = "X" }
            ]
        };

        var root = await ExportAsync(config);

        var files = Directory.GetFiles(root);
        // The three DICOM samples give three files. Copying non-DICOM files is off, so the text
        // file is not among them.
        Assert.Equal(3, files.Length);
        // Renamed files are six digits plus .dcm.
        Assert.All(files, f => Assert.Matches(@"^\d{6}\.dcm$", Path.GetFileName(f)));
        // Going by the assertions, "U" with NewValue sets the tag and "X" removes it.
        var datasets = files.Select(f => DicomFile.OpenAsync(f).Result.Dataset).ToList();
        Assert.All(datasets, d => Assert.Equal("Wang^Wu", d.GetSingleValueOrDefault(DicomTag.PatientName, "")));
        Assert.All(datasets, d => Assert.False(d.Contains(DicomTag.Parse("(0010,1000)"))));

        // Without the UTF-8 stamp the GB18030 file keeps its own character set for the new text.
        var frames = datasets.Single(d => d.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "") == "1.2.3.2.1.1");
        // The new Chinese text reads back correctly under GB18030.
        Assert.Equal(("GB18030", "胸部"), (frames.GetSingleValueOrDefault(DicomTag.SpecificCharacterSet, ""),
            frames.GetSingleValueOrDefault(DicomTag.StudyDescription, "")));
    }

    [Fact]
    public async Task A_user_config_is_not_applied_while_the_config_buttons_are_hidden()
    {
        // With isShowConfigButtons false, the user config is passed in but its tag changes do not
        // show in the output.
        UseSettings(characterSet: false, rename: false, group: false, copyNonDicom: false);
        var config = new EditTagConfigJson
        {
            ConfigNo = "5", ConfigName = "mine",
            TagsConfig = [new EditTagModel { Value = "(0010,0010)", ActionCode = "U", NewValue = "Wang^Wu" }]
        };

        var root = await ExportAsync(config, isShowConfigButtons: false);

        var first = await OpenSingleAsync(root, "first.dcm");
        // The name is still the one from the sample file.
        Assert.Equal("Li^Lei", first.Dataset.GetSingleValueOrDefault(DicomTag.PatientName, ""));
    }

    [Fact]
    public async Task Grouping_numbers_a_taken_series_folder_and_reports_the_files_it_cannot_classify()
    {
        // Grouping is on with config "1". The import folder holds the series sample files plus
        // dots.dcm.
        UseSettings(characterSet: false, rename: false, group: true, copyNonDicom: false);
        var errors = new List<string>();
        _processor.ErrorOccurred += errors.Add;
        var import = TestSetup.NewFolder();
        var series = Path.Combine(AppContext.BaseDirectory, "Data", "series");
        foreach (var file in Directory.GetFiles(series))
            File.Copy(file, Path.Combine(import, Path.GetFileName(file)));
        // Folder names of dots alone would climb out of the export's folder.
        await TestSetup.CopyWithAsync(Path.Combine(series, "a.dcm"), Path.Combine(import, "dots.dcm"), d => d
            .AddOrUpdate(DicomTag.StudyID, "..").AddOrUpdate(DicomTag.SeriesDescription, "..")
            .AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.3.6"));
        await TestSetup.ImportAsync(_processor, import);

        await _processor.ProcessOutputFileAsync(ConfigUtil.GetConfigInfoByNo("1"), true, _output, new CancellationTokenSource());

        // Single over a recursive search: exactly one study folder named S5 exists anywhere in the
        // export.
        var study = Directory.GetDirectories(_output, "S5", SearchOption.AllDirectories).Single();
        // Both series are named Axial, so the second folder gets the suffix _1 instead of sharing
        // or overwriting the first.
        Assert.Equal(["Axial", "Axial_1"], Directory.GetDirectories(study).Select(Path.GetFileName).Order());
        // Exactly two errors: one for c.dcm and one for dots.dcm.
        Assert.Equal(2, errors.Count);
        Assert.EndsWith("Series description is missing in the DICOM dataset.", errors.Single(e => e.Contains("c.dcm")));
        Assert.EndsWith("The folder name is invalid after sanitization.", errors.Single(e => e.Contains("dots.dcm")));
        // Only two .dcm files are written, so neither reported file is exported.
        Assert.Equal(2, Directory.GetFiles(_output, "*.dcm", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task Without_renaming_or_grouping_same_named_files_of_two_folders_are_both_kept()
    {
        // Renaming and grouping are off, so both files keep the name same.dcm.
        UseSettings(characterSet: false, rename: false, group: false, copyNonDicom: false);
        var import = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(import, "x"));
        Directory.CreateDirectory(Path.Combine(import, "y"));
        File.Copy(Path.Combine(TestSetup.ImportFolder, "p1", "first.dcm"), Path.Combine(import, "x", "same.dcm"));
        File.Copy(Path.Combine(TestSetup.ImportFolder, "p2", "frames.dcm"), Path.Combine(import, "y", "same.dcm"));
        await TestSetup.ImportAsync(_processor, import);

        await _processor.ProcessOutputFileAsync(ConfigUtil.GetConfigInfoByNo("1"), true, _output, new CancellationTokenSource());

        // The recursive search must find both copies. Their SOP Instance UIDs show that one does
        // not overwrite the other.
        var files = Directory.GetFiles(_output, "same.dcm", SearchOption.AllDirectories);
        Assert.Equal(["1.2.3.1.1.1", "1.2.3.2.1.1"], files
            .Select(f => DicomFile.OpenAsync(f).Result.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "")).Order());
    }

    [Fact]
    public void Masking_the_study_uid_keeps_two_studies_of_one_patient_apart()
    {
        // The same helper masks all three datasets, so one mapping is used across the calls.
        var helper = new TagActionHelper();
        // Three copies of one patient's file carry study UIDs A, B, A.
        var datasets = new[] { "1.2.3.1", "1.2.3.9", "1.2.3.1" }.Select(uid =>
            DicomFile.OpenAsync(Path.Combine(TestSetup.ImportFolder, "p1", "first.dcm")).Result.Dataset
                .AddOrUpdate(DicomTag.StudyInstanceUID, uid)).ToList();

        foreach (var dataset in datasets)
            helper.ApplyDataMasking([new EditTagModel { Value = "(0020,000D)", ActionCode = "U" }], dataset);

        var uids = datasets.Select(d => d.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "")).ToList();
        Assert.DoesNotContain("1.2.3.1", uids);
        // The same original UID gets the same new UID, and different originals get different new
        // UIDs.
        Assert.Equal(uids[0], uids[2]);
        Assert.NotEqual(uids[0], uids[1]);
    }

    [Fact]
    public async Task Exporting_before_any_import_is_refused()
    {
        // ThrowsAsync matches the exact type, so the processor must throw Exception itself, not a
        // subclass.
        var error = await Assert.ThrowsAsync<Exception>(() =>
            _processor.ProcessOutputFileAsync(ConfigUtil.GetConfigInfoByNo("0"), true, _output, new CancellationTokenSource()));

        Assert.Equal("没有导入可处理的dicom文件夹", error.Message);
        // Nothing is created in the output folder before the refusal.
        Assert.Empty(Directory.GetDirectories(_output));
    }

    [Fact]
    public void Sensitive_tags_of_a_config_are_listed_for_confirmation()
    {
        var helper = new TagActionHelper();

        // (0010,0010) counts as sensitive and (0010,1000) does not.
        var text = helper.CheckForSensitiveTags([new EditTagModel { Value = "(0010,0010)" }, new EditTagModel { Value = "(0010,1000)" }]);

        Assert.StartsWith("配置中存在以下会影响dicom分类的敏感标签", text);
        Assert.Contains("(0010,0010)   Patient Name", text);
        Assert.DoesNotContain("(0010,1000)", text);
        // With no sensitive tag the result is an empty string, not a heading with no rows.
        Assert.Equal("", helper.CheckForSensitiveTags([new EditTagModel { Value = "(0010,1000)" }]));
    }
}
