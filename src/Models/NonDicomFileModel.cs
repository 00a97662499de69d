using CommunityToolkit.Mvvm.ComponentModel;

namespace DicomEditor.Models;

/// <summary>
/// Holds a file's name, relative folder and full path. The constructor sets them, and afterward
/// they can be changed only in an object initializer.
/// </summary>
public class NonDicomFileModel(string filename, string fileRelativeFolder, string fileFullPath)
{
    public string FileName { get; init; } = filename;
    
    public string FileRelativeFolder { get; init; } = fileRelativeFolder;
    
    public string FileFullPath { get; init; } = fileFullPath;
}
