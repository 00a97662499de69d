using DicomEditor.Models;
using DicomEditor.Utility;
using DicomEditor.Views.Utility;
using FellowOakDicom;
using MaterialDesignThemes.Wpf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DicomEditor.Tests;

/// <summary>
/// Points the log and the user's configs at temporary folders and builds the service provider once,
/// as App does at start.
/// </summary>
internal static class TestSetup
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "DicomEditorTests", Guid.NewGuid().ToString("N"));

    static TestSetup()
    {
        ServiceProviderFactory.LogFolder = Path.Combine(Root, "Log");
        ServiceProviderFactory.Init();
    }

    public static string ImportFolder => Path.Combine(AppContext.BaseDirectory, "Data", "import");

    /// <summary>
    /// A new empty folder; also gives ConfigUtil a fresh config folder, so each test starts from the
    /// defaults.
    /// </summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        ConfigUtil.ConfigFolder = folder + ".config";
        return folder;
    }

    public static async Task<List<RootNode>> ImportAsync(DicomBatchProcessor processor, string folder)
    {
        var roots = new List<RootNode>();
        await foreach (var root in processor.ProcessFilesStreamingAsync(folder, new CancellationTokenSource()))
        {
            roots.Add(root);
        }

        return roots;
    }

    /// <summary>
    /// Saves a copy of a DICOM file with the changes applied to its dataset.
    /// </summary>
    public static async Task CopyWithAsync(string source, string target, Action<DicomDataset> change)
    {
        var file = await DicomFile.OpenAsync(source);
        change(file.Dataset);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await file.SaveAsync(target);
    }

    public static IEnumerable<RootNode> Flatten(RootNode node) => node.Instances.SelectMany(Flatten).Prepend(node);
}

/// <summary>
/// Records what would be shown and answers confirmations with Answer.
/// </summary>
internal sealed class RecordingWarningSystem : IWarningSystem
{
    public List<string> Messages { get; } = [];

    public bool? Answer { get; set; } = true;

    public bool? ShowDialogString(WarningWindowKind kind, bool waitForResponse, string message)
    {
        Messages.Add(message);
        return Answer;
    }

    public bool? ShowDialog(WarningWindowKind kind, bool waitForResponse, string index, params object[] args) =>
        ShowDialogString(kind, waitForResponse, index);

    public void AddSnackbarMessage(string index, params object[] args) => Messages.Add(index);

    public void SetSnackbar(Snackbar snackbar)
    {
    }

    public void AddSnackbarMessage(TimeSpan duration, string index, params object[] args) => Messages.Add(index);
}
