/*
 * RootNode stands for every tree level, with Level telling the levels apart and children held in
 * Instances. NodeItem adds expansion and selection state with change notification, and raises
 * IsExpandedChanged whenever the expanded state actually changes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DicomEditor.Models;

public class RootNode : NodeItem
{
    public string FilePath { get; set; }

    public int TotalFrame { get; set; }
    public int CurrentFrame { get; set; }
    
    public int InstanceNumber { get; set; }

    /// <summary>
    /// Computed from a plain List, so adding children raises no notification for InstanceCount or
    /// HasChildren.
    /// </summary>
    public int InstanceCount => Instances.Count;

    public bool HasChildren => InstanceCount > 0;

    public List<RootNode> Instances { get; set; } = [];
}

public class NodeItem : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;
    public string DisplayName { get; set; } = string.Empty;

    public uint Level { get; set; }
    public string Uid { get; set; } = "";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Without this early return, SetProperty would skip the notification but
            // IsExpandedChanged would still fire on an unchanged value.
            if (_isExpanded == value)
            {
                return;
            }

            SetProperty(ref _isExpanded, value);

            // 发布属性变化通知，让ViewModel层处理业务逻辑
            IsExpandedChanged?.Invoke(this, value);
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    // 事件用于通知IsExpanded变化
    public event EventHandler<bool> IsExpandedChanged;
}
