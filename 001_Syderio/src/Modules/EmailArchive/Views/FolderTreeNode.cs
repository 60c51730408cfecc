using System.Collections.ObjectModel;

namespace Syderio.Modules.EmailArchive.Views;

/// <summary>
/// One node of the Outlook folder tree. A node made from a folder path carries that path;
/// a grouping node (a mailbox, or a folder on the way down) has none.
/// </summary>
public sealed class FolderTreeNode
{
    public string Name { get; init; } = "";
    public string? OutlookPath { get; set; }
    public ObservableCollection<FolderTreeNode> Children { get; } = new();
}
