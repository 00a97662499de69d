/*
 * Collects DICOM instances, possibly from many threads at once, into patient, study, series and
 * instance dictionaries, then turns each patient into a RootNode tree for display. AddFile is
 * meant to be called for every file first, because tree building reads whatever the dictionaries
 * hold at that moment. CompleteBuilding then writes one tree per patient to an unbounded channel
 * and completes it, and GetNodesStreamAsync reads the channel. CompleteSingeBuilding returns the
 * tree directly when there is exactly one patient. Building any tree also records each instance's
 * file path in a shared bag.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;

namespace DicomEditor.Models;

public class ConcurrentHierarchyBuilder
{
    // 输出通道，用于逐个输出生成的根节点
    private readonly Channel<RootNode> _outputChannel = Channel.CreateUnbounded<RootNode>();

    /// <summary>
    /// Starts true and is set false once the first series has been built, so only the first
    /// patient, study and series created are expanded. Because it is a field, later calls never
    /// expand anything.
    /// </summary>
    private bool _isExpander = true;

    // 所有文件的完整路径集合
    private readonly ConcurrentBag<string> _pathBag = [];

    // 线程安全的字典，用于存储最终树结构，以UID为键
    private readonly ConcurrentDictionary<(string, string, string, string, string), PatientNode> _patients = [];

    /// <summary>
    /// The display names come from fixed tuple items: Item1 of the patient key, Item3 of the study
    /// key and Item1 of the series key.
    /// </summary>
    public void AddFile(
        (string, string, string, string, string) patientKey,
        (string, string, string, string, string) studyKey,
        (string, string, string, string, string) seriesKey,
        string sopInstanceUid,
        string instanceNumber,
        string filePath
    )
    {
        // GetOrAdd lets parallel callers share one node per key. The first key added sets the
        // display name, and later files with an equal tuple join that node.
        var patient = _patients.GetOrAdd(patientKey, _ => new PatientNode { DisplayName = patientKey.Item1 });

        var study = patient.Studies.GetOrAdd(studyKey, _ => new StudyNode { DisplayName = studyKey.Item3 });

        var series = study.Series.GetOrAdd(seriesKey, _ => new SeriesNode { DisplayName = seriesKey.Item1 });

        // Text that is empty, null or not a whole number gives 0.
        series.Instances.Add(new InstanceNode
        {
            Uid = sopInstanceUid, FilePath = filePath,
            InstanceNumber = int.TryParse(instanceNumber, out var number) ? number : 0, DisplayName = Path.GetFileName(filePath)
        });
    }

    /// <summary>
    /// Patients come out in dictionary enumeration order, which is not defined. Once the writer is
    /// completed, later TryWrite calls return false and a second Complete throws, so this is a
    /// one-shot step.
    /// </summary>
    public void CompleteBuilding()
    {
        // 处理每个实例(需确保ViewModel已构建所有字典项)
        foreach (var patient in _patients.Values)
        {
            var rn = InitRootNode(patient);

            // 将根节点输出到Channel
            _outputChannel.Writer.TryWrite(rn);
        }

        // 标记Channel完成
        _outputChannel.Writer.Complete();
    }

    /// <summary>
    /// Returns null for zero or several patients and does not write to or complete the channel.
    /// </summary>
    public RootNode? CompleteSingeBuilding()
    {
        if (_patients.Values.Count != 1)
        {
            return null;
        }

        return InitRootNode(_patients.Values.First());
    }
    
    /// <summary>
    /// Flattens the typed nodes into RootNodes at levels 0 to 3 (patient, study, series, instance),
    /// with each level's children in Instances.
    /// </summary>
    private RootNode InitRootNode(PatientNode node)
    {
        // 首层节点：Patient
        var rn = new RootNode
        {
            DisplayName = node.DisplayName,
            Uid = node.Uid,
            Level = 0,
            IsExpanded = _isExpander
        };

        foreach (var study in node.Studies.Values)
        {
            var studyNode = new RootNode
            {
                DisplayName = study.DisplayName,
                Uid = study.Uid,
                Level = 1,
                IsExpanded = _isExpander
            };

            foreach (var series in study.Series.Values)
            {
                var seriesNode = new RootNode
                {
                    DisplayName = series.DisplayName,
                    Uid = series.Uid,
                    Level = 2,
                    IsExpanded = _isExpander
                };

                // 暂存实例
                var instanceList = new List<RootNode>();

                // 实例节点
                foreach (var instance in series.Instances)
                {
                    instanceList.Add(new RootNode
                    {
                        DisplayName = instance.DisplayName,
                        Uid = instance.Uid,
                        FilePath = instance.FilePath,
                        Level = 3,
                        InstanceNumber = instance.InstanceNumber
                    });
                    
                    _pathBag.Add(instance.FilePath);
                }

                // The bag gives no fixed order, so instances are sorted by number. Those parsed as
                // 0 come first, and ties keep the bag's order.
                seriesNode.Instances.AddRange(instanceList.OrderBy(n => n.InstanceNumber));

                if (seriesNode.Instances.Count > 0)
                {
                    seriesNode.Instances[0].IsSelected = true;
                    foreach (var instanceNode in seriesNode.Instances)
                    {
                        instanceNode.TotalFrame = seriesNode.InstanceCount;
                        // Uses the instance number unless it exceeds the series size, and then
                        // uses the 1-based position instead. Example: numbers 2 and 5 in a
                        // 2-instance series give 2 and 2, and numbers 10, 11, 12 in a 3-instance
                        // series give 1, 2, 3.
                        instanceNode.CurrentFrame = instanceNode.InstanceNumber > instanceNode.TotalFrame ? seriesNode.Instances.IndexOf(instanceNode) + 1 : instanceNode.InstanceNumber;
                    }
                }

                studyNode.Instances.Add(seriesNode);

                if (_isExpander)
                {
                    // 展开列表的Tree，第一个选择节点设置FilePath显示到右侧
                    rn.FilePath = seriesNode.Instances.FirstOrDefault()?.FilePath;
                }
                
                // Runs after every series, so only the first series built can set the patient's
                // FilePath above.
                _isExpander = false;
            }

            rn.Instances.Add(studyNode);
        }

        return rn;
    }

    // 流式消费接口：将生成的RootNode逐个通过Channel输出
    public async IAsyncEnumerable<RootNode> GetNodesStreamAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Ends only after the writer is completed. The EnumeratorCancellation attribute lets a
        // token passed through WithCancellation reach ReadAllAsync.
        await foreach (var rootNode in _outputChannel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return rootNode;
        }
    }

    /// <summary>
    /// Returns the live bag, not a copy. It stays empty until a completion method has built trees,
    /// and it grows each time one does.
    /// </summary>
    public ConcurrentBag<string> GetPathBag() => _pathBag;
}

public class DicomImageAndItemsInfo(
    DicomImageInfoModel imageInfo,
    List<DicomItemsModel> dicomItems)
{
    public DicomImageInfoModel ImageInfo { get; } = imageInfo;

    public List<DicomItemsModel> DicomItems { get; } = dicomItems;
}
