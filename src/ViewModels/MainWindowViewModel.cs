using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DicomEditor.Models;
using DicomEditor.Models.Data;
using DicomEditor.Properties;
using DicomEditor.Utility;
using DicomEditor.Views.Utility;
using FellowOakDicom;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DicomEditor.ViewModels;

public class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly IWarningSystem _warningSystem;
    private readonly ILogger _logger;
    private readonly DicomBatchProcessor _processor = new();

    private CancellationTokenSource? _importCts;
    private CancellationTokenSource? _outputCts;
    // The file whose tags are copied in copy mode; set only by a copy-mode import.
    private string? _copySourceFile;

    private DicomImageInfoModel _dicomImageInfo = new();
    private List<DicomItemsModel> _dicomItems = [];
    private BitmapSource? _frameImage;
    private RootNode? _selectedDicomItem;
    private bool _isImporting;
    private bool _isCopyMode;
    private string _progressText = "";
    private int _progressValue;
    private int _progressMaximum = 1;
    private string _inputFolder;
    private string _outputFolder;
    private ButtonTip _outputButtonTip = ButtonTip.开始输出;
    private List<EditTagConfigJson> _configs = [];
    private EditTagConfigJson? _currentConfig;
    private string[]? _dropFiles;

    public MainWindowViewModel(IWarningSystem warningSystem, ILogger logger, IVersionUpdateManager versionUpdateManager)
    {
        _warningSystem = warningSystem;
        _logger = logger;
        VersionUpdateManager = versionUpdateManager;

        // The processor raises its events from worker threads.
        _processor.ProgressUpdated += text => OnUi(() => ProgressText = text);
        _processor.FilesProcessed += (processed, total) => OnUi(() =>
        {
            ProgressMaximum = total;
            ProgressValue = processed;
        });
        _processor.ErrorOccurred += message => OnUi(() =>
        {
            _logger.LogError(message);
            _warningSystem.AddSnackbarMessage(message);
        });

        _inputFolder = ConfigUtil.TagConfig.InputFolder ?? "";
        _outputFolder = ConfigUtil.TagConfig.OutputFolder ?? "";
        ReloadConfigs(ConfigUtil.TagConfig.CurrentUse);

        ImportCommand = new AsyncRelayCommand(ImportAsync);
        SelectOutputFolderCommand = new RelayCommand(SelectOutputFolder);
        OutputCommand = new AsyncRelayCommand(OutputAsync);
        UpdateCommand = new AsyncRelayCommand(() => VersionUpdateManager.UpdateApp());

        ActionManager.Register<object>(arg =>
        {
            if (arg is EditTagConfigJson config)
            {
                ReloadConfigs(config.ConfigNo);
            }
        }, "config");
    }

    /// <summary>
    /// The tree rows shown flat; expanding or collapsing a node inserts or removes its rows.
    /// </summary>
    public ObservableCollection<RootNode> DicomNodes { get; } = [];

    public DicomImageInfoModel DicomImageInfo
    {
        get => _dicomImageInfo;
        private set => SetProperty(ref _dicomImageInfo, value);
    }

    public List<DicomItemsModel> DicomItems
    {
        get => _dicomItems;
        private set => SetProperty(ref _dicomItems, value);
    }

    public BitmapSource? FrameImage
    {
        get => _frameImage;
        private set => SetProperty(ref _frameImage, value);
    }

    public RootNode? SelectedDicomItem
    {
        get => _selectedDicomItem;
        set
        {
            if (SetProperty(ref _selectedDicomItem, value) && value is not null)
            {
                _ = ShowInstanceAsync(value);
            }
        }
    }

    public bool IsImporting
    {
        get => _isImporting;
        private set => SetProperty(ref _isImporting, value);
    }

    public bool IsCopyMode
    {
        get => _isCopyMode;
        set => SetProperty(ref _isCopyMode, value);
    }

    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    public int ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public int ProgressMaximum
    {
        get => _progressMaximum;
        private set => SetProperty(ref _progressMaximum, value);
    }

    public string InputFolder
    {
        get => _inputFolder;
        private set
        {
            SetProperty(ref _inputFolder, value);
            ConfigUtil.TagConfig.InputFolder = value;
        }
    }

    public string OutputFolder
    {
        get => _outputFolder;
        private set
        {
            SetProperty(ref _outputFolder, value);
            ConfigUtil.TagConfig.OutputFolder = value;
            OutputButtonTip = ButtonTip.开始输出;
        }
    }

    public ButtonTip OutputButtonTip
    {
        get => _outputButtonTip;
        private set => SetProperty(ref _outputButtonTip, value);
    }

    public List<EditTagConfigJson> Configs
    {
        get => _configs;
        private set => SetProperty(ref _configs, value);
    }

    public EditTagConfigJson? CurrentConfig
    {
        get => _currentConfig;
        set
        {
            if (!SetProperty(ref _currentConfig, value)) return;
            ConfigUtil.TagConfig.CurrentUse = value?.ConfigNo;
            OutputButtonTip = ButtonTip.开始输出;
        }
    }

    public bool IsShowConfigButtons => ConfigUtil.IsShowConfigButtons;

    public IVersionUpdateManager VersionUpdateManager { get; }

    /// <summary>
    /// Paths dropped on the window: a folder is imported, or in copy mode a file is the copy source.
    /// </summary>
    public string[]? DropFiles
    {
        get => _dropFiles;
        set
        {
            _dropFiles = value;
            var path = value?.FirstOrDefault();
            if (path is null) return;
            if (IsCopyMode)
            {
                if (File.Exists(path)) _ = ImportCopySourceAsync(path);
            }
            else if (Directory.Exists(path))
            {
                _ = ImportFolderAsync(path);
            }
        }
    }

    public ICommand ImportCommand { get; }
    public ICommand SelectOutputFolderCommand { get; }
    public ICommand OutputCommand { get; }
    public ICommand UpdateCommand { get; }

    public void CancelImporting()
    {
        _importCts?.Cancel();
    }

    /// <summary>
    /// The node itself for an instance, otherwise the instance marked selected beneath it.
    /// </summary>
    public RootNode? GetInstance(RootNode node)
    {
        return node.Level == 3 ? node : Descendants(node).FirstOrDefault(n => n.Level == 3 && n.IsSelected);
    }

    public void ShowPrevOrNextFrame(bool next)
    {
        var frame = DicomImageInfo.CurrentFrame + (next ? 1 : -1);
        if (frame < 1 || frame > DicomImageInfo.TotalFrame) return;

        DicomImageInfo.CurrentFrame = frame;
        RenderFrame();
    }

    public void EditTagConfig(string type)
    {
        switch (type)
        {
            case "add":
                WindowProvider.ShowDialog("EditTagConfigView", new EditTagConfigViewModel(_logger, _warningSystem));
                break;
            case "edit":
                if (CurrentConfig is null) return;
                var viewModel = new EditTagConfigViewModel(_logger, _warningSystem)
                {
                    IsEdit = true,
                    ConfigNo = CurrentConfig.ConfigNo,
                    ConfigName = CurrentConfig.ConfigName,
                    IsPatientNameMask = CurrentConfig.ConfigNo == "1"
                };
                foreach (var tag in CurrentConfig.TagsConfig ?? [])
                {
                    viewModel.EditTags.Add(new EditTagDictionary(viewModel.OperationTypeList.First(n => n.Value == tag.ActionCode))
                    {
                        Value = tag.Value,
                        Description = DicomTag.Parse(tag.Value).DictionaryEntry.Name,
                        NewValue = viewModel.IsPatientNameMask ? Settings.Default.PatientNamePrefix : tag.NewValue
                    });
                }

                WindowProvider.ShowDialog("EditTagConfigView", viewModel);
                break;
            case "del":
                if (CurrentConfig is null) return;
                if (_warningSystem.ShowDialog(WarningWindowKind.Confirmation, true, $"确定删除配置“{CurrentConfig.ConfigName}”吗？") != true) return;
                ConfigUtil.SaveConfigInfo(CurrentConfig, 2);
                ReloadConfigs(null);
                break;
        }
    }

    private void ReloadConfigs(string? selectConfigNo)
    {
        Configs = ConfigUtil.TagConfig.Configs.ToList();
        CurrentConfig = Configs.FirstOrDefault(n => n.ConfigNo == selectConfigNo) ?? Configs.FirstOrDefault();
    }

    private async Task ImportAsync()
    {
        if (IsCopyMode)
        {
            var fileDialog = new OpenFileDialog { Title = "选择复制源DICOM文件" };
            if (fileDialog.ShowDialog() == true) await ImportCopySourceAsync(fileDialog.FileName);
            return;
        }

        var folderDialog = new OpenFolderDialog { Title = "选择导入文件夹", InitialDirectory = InputFolder };
        if (folderDialog.ShowDialog() == true) await ImportFolderAsync(folderDialog.FolderName);
    }

    private async Task ImportFolderAsync(string folder)
    {
        if (IsImporting) return;

        IsImporting = true;
        InputFolder = folder;
        ClearView();
        _importCts = new CancellationTokenSource();
        try
        {
            await foreach (var root in _processor.ProcessFilesStreamingAsync(folder, _importCts))
            {
                AddRoot(root);
            }

            ShowFirstImage();
        }
        catch (OperationCanceledException)
        {
            // 取消导入不提示
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _warningSystem.AddSnackbarMessage(ex.Message);
        }
        finally
        {
            IsImporting = false;
        }
    }

    private async Task ImportCopySourceAsync(string path)
    {
        if (IsImporting) return;

        try
        {
            var root = await _processor.ProcessImportCopySourceFile(path);
            if (root is null)
            {
                _warningSystem.ShowDialog(WarningWindowKind.Warning, false, "所选文件不是可用的DICOM图像");
                return;
            }

            ClearView();
            _copySourceFile = path;
            AddRoot(root);
            ShowFirstImage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _warningSystem.ShowDialogString(WarningWindowKind.Warning, false, ex.Message);
        }
    }

    private void ClearView()
    {
        _processor.Clear();
        DicomNodes.Clear();
        _copySourceFile = null;
        SelectedDicomItem = null;
        DicomImageInfo = new DicomImageInfoModel();
        DicomItems = [];
        FrameImage = null;
        ProgressText = "";
        ProgressValue = 0;
        OutputButtonTip = ButtonTip.开始输出;
    }

    private void ShowFirstImage()
    {
        var first = DicomNodes.FirstOrDefault();
        if (first?.FilePath is null) return;

        SelectedDicomItem = Descendants(first).FirstOrDefault(n => n.Level == 3 && n.FilePath == first.FilePath);
    }

    private void AddRoot(RootNode root)
    {
        var index = DicomNodes.Count;
        InsertRows(root, ref index);
        Subscribe(root);
    }

    private void Subscribe(RootNode node)
    {
        node.IsExpandedChanged += OnNodeExpandedChanged;
        foreach (var child in node.Instances)
        {
            Subscribe(child);
        }
    }

    /// <summary>
    /// Inserts the node and, when it is expanded, its children's rows beneath it.
    /// </summary>
    private void InsertRows(RootNode node, ref int index)
    {
        DicomNodes.Insert(index++, node);
        if (!node.IsExpanded) return;

        foreach (var child in node.Instances)
        {
            InsertRows(child, ref index);
        }
    }

    private void OnNodeExpandedChanged(object? sender, bool isExpanded)
    {
        if (sender is not RootNode node) return;

        var index = DicomNodes.IndexOf(node);
        if (index < 0) return;

        if (isExpanded)
        {
            var insertIndex = index + 1;
            foreach (var child in node.Instances)
            {
                InsertRows(child, ref insertIndex);
            }

            return;
        }

        // The rows below with a deeper level are this node's descendants.
        while (index + 1 < DicomNodes.Count && DicomNodes[index + 1].Level > node.Level)
        {
            DicomNodes.RemoveAt(index + 1);
        }
    }

    private async Task ShowInstanceAsync(RootNode instance)
    {
        try
        {
            var info = await _processor.GetImageInfoByPathAsync(instance);
            // A later selection may have finished first.
            if (SelectedDicomItem != instance) return;

            DicomImageInfo = info.ImageInfo;
            DicomItems = info.DicomItems;
            RenderFrame();
        }
        catch (IOException ex)
        {
            _warningSystem.ShowDialogString(WarningWindowKind.Warning, false, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _warningSystem.AddSnackbarMessage(ex.Message);
        }
    }

    private void RenderFrame()
    {
        try
        {
            var frame = DicomImageInfo.IsSingeFrame ? 0 : DicomImageInfo.CurrentFrame - 1;
            FrameImage = DicomImageInfo.Image?.RenderImage(frame).As<WriteableBitmap>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RenderFrame:" + ex.Message);
            FrameImage = null;
        }
    }

    private void SelectOutputFolder()
    {
        var dialog = new OpenFolderDialog { Title = "选择输出目录", InitialDirectory = OutputFolder };
        if (dialog.ShowDialog() == true) OutputFolder = dialog.FolderName;
    }

    private async Task OutputAsync()
    {
        if (OutputButtonTip == ButtonTip.打开输出目录)
        {
            Process.Start(new ProcessStartInfo(OutputFolder) { UseShellExecute = true });
            return;
        }

        if (string.IsNullOrEmpty(OutputFolder))
        {
            _warningSystem.ShowDialog(WarningWindowKind.Warning, false, "请先选择输出目录");
            return;
        }

        if (!ConfigUtil.IsDefaultConfig(CurrentConfig?.ConfigNo))
        {
            var sensitiveText = new TagActionHelper().CheckForSensitiveTags(CurrentConfig?.TagsConfig);
            if (!string.IsNullOrEmpty(sensitiveText) &&
                _warningSystem.ShowDialogString(WarningWindowKind.Confirmation, true, sensitiveText) != true)
            {
                return;
            }
        }

        OutputButtonTip = ButtonTip.输出中;
        _outputCts = new CancellationTokenSource();
        try
        {
            if (IsCopyMode)
            {
                await _processor.ProcessCopyOutputFileAsync(CurrentConfig, _copySourceFile ?? "", OutputFolder, _outputCts);
            }
            else
            {
                await _processor.ProcessOutputFileAsync(CurrentConfig, ConfigUtil.IsShowConfigButtons, OutputFolder, _outputCts);
            }

            OutputButtonTip = ButtonTip.打开输出目录;
        }
        catch (OperationCanceledException)
        {
            OutputButtonTip = ButtonTip.开始输出;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            _warningSystem.ShowDialogString(WarningWindowKind.Warning, false, ex.Message);
            OutputButtonTip = ButtonTip.开始输出;
        }
    }

    private static IEnumerable<RootNode> Descendants(RootNode node)
    {
        foreach (var child in node.Instances)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    private static void OnUi(Action action)
    {
        Application.Current.Dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        _importCts?.Cancel();
        _outputCts?.Cancel();
        ActionManager.Unregister("config");
        _processor.Dispose();
        ConfigUtil.SaveTagConfig();
    }
}
