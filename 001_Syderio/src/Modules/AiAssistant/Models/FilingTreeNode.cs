using System.Text;

namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// One folder of a scanned sample project: its name, how many files it holds and its subfolders.
/// No file names or contents are kept.
/// </summary>
public class FilingTreeNode
{
    public string Name { get; set; } = "";
    public int FileCount { get; set; }
    public List<FilingTreeNode> Children { get; } = new();

    /// <summary>
    /// The folder and its subfolders as indented lines, two spaces per level, for example
    /// "Admin/ (3 files)" with "  Letters/" beneath it.
    /// </summary>
    public string ToOutline(int depth)
    {
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(Name).Append('/');
        if (FileCount > 0) sb.Append(" (").Append(FileCount).Append(FileCount == 1 ? " file)" : " files)");
        sb.Append('\n');
        foreach (var child in Children) sb.Append(child.ToOutline(depth + 1));
        return sb.ToString();
    }
}
