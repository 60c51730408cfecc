using System.Collections.ObjectModel;

namespace Syderio.Models;

/// <summary>
/// One folder in the Outlook folder tree. Intermediate folders have no OutlookPath of their own.
/// </summary>
public class FolderTreeNode
{
    public string Name { get; set; } = "";
    public string? OutlookPath { get; set; }
    public ObservableCollection<FolderTreeNode> Children { get; } = new();
}
