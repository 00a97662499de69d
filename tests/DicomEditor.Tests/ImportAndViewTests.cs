/*
 * Tests import and viewing through DicomBatchProcessor: streaming a folder into a patient, study,
 * series and instance tree of RootNode, with selection, expansion, frame numbering and progress
 * events, then reading one instance into display details and a flat tag row list. Empty folders
 * and deleted files surface as an error event or an IOException carrying a message.
 */
using DicomEditor.Models;
using DicomEditor.Utility;
using FellowOakDicom;
using Xunit;

namespace DicomEditor.Tests;

public class ImportAndViewTests
{
    private readonly DicomBatchProcessor _processor = new();

    /// <summary>
    /// The folder is discarded; the call only gives ConfigUtil a fresh config folder.
    /// </summary>
    public ImportAndViewTests() => TestSetup.NewFolder();

    [Fact]
    public async Task Import_builds_the_tree_in_instance_order_and_reports_progress()
    {
        var progress = new List<(int Processed, int Total)>();
        // List is not thread-safe, so the handler locks it in case the event is raised from more
        // than one thread.
        _processor.FilesProcessed += (processed, total) => { lock (progress) progress.Add((processed, total)); };

        var roots = await TestSetup.ImportAsync(_processor, TestSetup.ImportFolder);

        Assert.Equal(["Li^Lei", "张三"], roots.Select(r => r.DisplayName).Order());
        var li = roots.Single(r => r.DisplayName == "Li^Lei");
        var series = li.Instances.Single().Instances.Single();
        // The study and series levels sit under the patient; the series is at level 2, and
        // instances (level 3) sit below it.
        Assert.Equal(("Head", "Axial", 2u), (li.Instances[0].DisplayName, series.DisplayName, series.Level));
        Assert.Equal(["first.dcm", "second.dcm"], series.Instances.Select(i => i.DisplayName));
        // Only the first instance of the series starts selected.
        Assert.Equal([true, false], series.Instances.Select(i => i.IsSelected));
        // Each single-frame file counts as one frame of its series: frames 1 and 2 of 2.
        Assert.Equal([(1, 2), (2, 2)], series.Instances.Select(i => (i.CurrentFrame, i.TotalFrame)));

        // Only the first patient, study and series start expanded, and that root names the series'
        // first instance, the image shown after an import.
        var first = roots.Single(r => r.IsExpanded);
        var firstInstance = first.Instances[0].Instances[0].Instances[0];
        Assert.Equal(firstInstance.FilePath, first.FilePath);
        Assert.True(first.Instances[0].IsExpanded && first.Instances[0].Instances[0].IsExpanded);
        Assert.DoesNotContain(roots.Where(r => r != first).SelectMany(TestSetup.Flatten), n => n.IsExpanded);

        // Three images of four files: the text file is set aside, not counted as processed.
        Assert.Equal(3, progress.Max(p => p.Processed));
        Assert.All(progress, p => Assert.Equal(4, p.Total));
    }

    [Fact]
    public async Task An_instance_number_beyond_16_bits_is_imported()
    {
        var folder = TestSetup.NewFolder();
        // 40000 is above Int16.MaxValue (32767) and must read back unchanged.
        await TestSetup.CopyWithAsync(Path.Combine(TestSetup.ImportFolder, "p1", "first.dcm"), Path.Combine(folder, "big.dcm"),
            d => d.AddOrUpdate(DicomTag.InstanceNumber, "40000"));

        var roots = await TestSetup.ImportAsync(_processor, folder);

        // Level 3 picks out the single instance node.
        Assert.Equal(40000, roots.SelectMany(TestSetup.Flatten).Single(n => n.Level == 3).InstanceNumber);
    }

    [Fact]
    public async Task Importing_an_empty_folder_reports_an_error_and_yields_nothing()
    {
        var errors = new List<string>();
        _processor.ErrorOccurred += errors.Add;

        var roots = await TestSetup.ImportAsync(_processor, TestSetup.NewFolder());

        Assert.Empty(roots);
        // Exactly one error is raised, with the processor's message.
        Assert.Equal(["没有可导入的DICOM文件"], errors);
    }

    [Fact]
    public async Task Viewing_an_instance_gives_its_details_and_flat_tag_list()
    {
        var roots = await TestSetup.ImportAsync(_processor, TestSetup.ImportFolder);
        var first = roots.SelectMany(TestSetup.Flatten).Single(n => n.DisplayName == "first.dcm");

        var info = await _processor.GetImageInfoByPathAsync(first);

        var image = info.ImageInfo;
        Assert.Equal(("Li^Lei", "P1", "M", "19800101"), (image.PatientName, image.PatientId, image.PatientSex, image.PatientBirthDate));
        Assert.Equal(("Head", "Axial", "1", "Model-1", "City Hospital"),
            (image.StudyDesc, image.SeriesDesc, image.SeriesNum, image.ManufacturerModelName, image.InstitutionName));
        // A single-frame file takes its place in the series as its frame.
        Assert.Equal((true, 1, 2), (image.IsSingeFrame, image.SingeFrame, image.TotalFrame));
        Assert.NotNull(image.Image);

        var rows = info.DicomItems;
        // The file meta header rows, here the transfer syntax, are listed at level 0 with the
        // dataset.
        Assert.Contains(rows, r => r is { Header: "(0002,0010)", Level: 0, Content: "1.2.840.10008.1.2.1" });
        var sequence = rows.FindIndex(r => r.Header == "(0008,1140)");
        // A sequence row has no content. Its item follows at level 1, and the item's elements at
        // level 2.
        Assert.Equal((0, ""), (rows[sequence].Level, rows[sequence].Content));
        Assert.Equal(("(FFFE,E000)", 1), (rows[sequence + 1].Header, rows[sequence + 1].Level));
        Assert.Contains(rows.Skip(sequence + 2).TakeWhile(r => r.Level == 2),
            r => r is { Header: "(0008,1155)", Content: "1.2.3.1.1.2" });
        // Pixel data is shown as a placeholder, not as its bytes.
        Assert.Equal("[Binary Pixel Data]", rows.Single(r => r.Header == "(7FE0,0010)").Content);
    }

    [Fact]
    public async Task Viewing_a_multiframe_gb18030_instance_decodes_its_text_and_counts_its_frames()
    {
        var roots = await TestSetup.ImportAsync(_processor, TestSetup.ImportFolder);
        var frames = roots.SelectMany(TestSetup.Flatten).Single(n => n.DisplayName == "frames.dcm");

        var image = (await _processor.GetImageInfoByPathAsync(frames)).ImageInfo;

        Assert.Equal(("张三", "头部", "冠状"), (image.PatientName, image.StudyDesc, image.SeriesDesc));
        // A multiframe file reports its own frame count, 2, and is not single-frame.
        Assert.Equal((false, 2), (image.IsSingeFrame, image.TotalFrame));
    }

    [Fact]
    public async Task Viewing_an_instance_whose_file_is_gone_throws_an_io_error()
    {
        // The node is built by hand at instance level and points into an empty folder, so its file
        // does not exist.
        var missing = new RootNode { FilePath = Path.Combine(TestSetup.NewFolder(), "gone.dcm"), Level = 3 };

        var error = await Assert.ThrowsAsync<IOException>(() => _processor.GetImageInfoByPathAsync(missing));

        Assert.Equal("数据源缺失，请检查数据存放目录后重新上传", error.Message);
    }
}
