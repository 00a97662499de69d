/*
 * Tests copy mode of DicomBatchProcessor: a sample DICOM file is loaded, then the tags listed in
 * Config are written from it onto the DICOM files of a target folder. The copied tree lands in a
 * new folder whose name starts with "copy_", created inside the target and holding a mirror of the
 * target folder, non-DICOM files included. The second test checks that a text file is refused both
 * as the sample to show and as the source of the copy.
 */
using DicomEditor.Models.Data;
using DicomEditor.Utility;
using FellowOakDicom;
using Xunit;

namespace DicomEditor.Tests;

public class CopyTests
{
    private readonly DicomBatchProcessor _processor = new();
    private readonly string _sample = Path.Combine(TestSetup.ImportFolder, "p1", "first.dcm");

    public CopyTests() => TestSetup.NewFolder();

    /// <summary>
    /// Three tags are copied: patient name, patient ID and (0008,0008), which the first test gives
    /// two values.
    /// </summary>
    private static readonly EditTagConfigJson Config = new()
    {
        ConfigNo = "5", ConfigName = "copy",
        TagsConfig = [new EditTagModel { Value = "(0010,0010)" }, new EditTagModel { Value = "(0010,0020)" }, new EditTagModel { Value = "(0008,0008)" }]
    };

    [Fact]
    public async Task Copy_mode_shows_the_sample_and_writes_its_tags_onto_a_folder_of_files()
    {
        var sample = Path.Combine(TestSetup.NewFolder(), "sample.dcm");
        await TestSetup.CopyWithAsync(_sample, sample, d => d.AddOrUpdate(DicomTag.Parse("(0008,0008)"), "ORIGINAL", "PRIMARY"));
        var root = await _processor.ProcessImportCopySourceFile(sample);
        // The loaded sample's node shows the patient name and keeps the sample's path.
        Assert.Equal(("Li^Lei", sample), (root!.DisplayName, root.FilePath));

        var target = TestSetup.NewFolder();
        // The target holds a subfolder with one DICOM file and one text file, so both the nested
        // path and non-DICOM files are covered.
        Directory.CreateDirectory(Path.Combine(target, "sub"));
        File.Copy(Path.Combine(TestSetup.ImportFolder, "p2", "frames.dcm"), Path.Combine(target, "sub", "frames.dcm"));
        File.WriteAllText(Path.Combine(target, "sub", "note.txt"), "text");

        await _processor.ProcessCopyOutputFileAsync(Config, sample, target, new CancellationTokenSource());

        // The result is the only folder in the target besides "sub", so the copy creates exactly
        // one new folder.
        var result = Directory.GetDirectories(target).Single(d => Path.GetFileName(d) != "sub");
        Assert.StartsWith("copy_", Path.GetFileName(result));
        // Inside the result the target's own folder name is repeated before "sub".
        var copied = Path.Combine(result, Path.GetFileName(target), "sub");
        var data = (await DicomFile.OpenAsync(Path.Combine(copied, "frames.dcm"))).Dataset;
        // The study description is not one of the copied tags, so it checks that values outside
        // Config come through too.
        Assert.Equal(("Li^Lei", "P1", "头部"), (data.GetSingleValueOrDefault(DicomTag.PatientName, ""),
            data.GetSingleValueOrDefault(DicomTag.PatientID, ""), data.GetSingleValueOrDefault(DicomTag.StudyDescription, "")));
        // A tag of several values is copied whole.
        Assert.True(data.TryGetString(DicomTag.Parse("(0008,0008)"), out var imageType));
        Assert.Equal("ORIGINAL\\PRIMARY", imageType);
        // The text file is copied unchanged alongside the DICOM file.
        Assert.Equal("text", File.ReadAllText(Path.Combine(copied, "note.txt")));
    }

    [Fact]
    public async Task Copy_mode_refuses_a_sample_that_is_not_a_dicom_image()
    {
        var text = Path.Combine(TestSetup.ImportFolder, "notes", "readme.txt");

        // The text file gives null as a sample rather than throwing, while the copy itself throws
        // a plain Exception.
        Assert.Null(await _processor.ProcessImportCopySourceFile(text));
        var error = await Assert.ThrowsAsync<Exception>(() =>
            _processor.ProcessCopyOutputFileAsync(Config, text, TestSetup.NewFolder(), new CancellationTokenSource()));
        Assert.Equal("请选择有效DICOM文件数据源", error.Message);
    }
}
