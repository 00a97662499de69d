/*
 * Mutable tree used while gathering files: patients hold studies and studies hold series in
 * concurrent dictionaries keyed by five-string tuples. Series hold instances in a ConcurrentBag,
 * so parallel adds are allowed but the order of instances is not fixed.
 */
using System.Collections.Concurrent;

namespace DicomEditor.Models;

public class PatientNode : DicomNode
{
    public ConcurrentDictionary<(string, string, string, string, string), StudyNode> Studies { get; set; } = [];
}

public class StudyNode : DicomNode
{
    public ConcurrentDictionary<(string, string, string, string, string), SeriesNode> Series { get; set; } = [];
}

public class SeriesNode : DicomNode
{
    public ConcurrentBag<InstanceNode> Instances { get; set; } = [];
}

public class InstanceNode : DicomNode
{
    public int InstanceNumber { get; set; }

    public string FilePath { get; set; }
}

public class DicomNode
{
    public string DisplayName { get; set; } = "";
    public string Uid { get; set; } = "";
}
