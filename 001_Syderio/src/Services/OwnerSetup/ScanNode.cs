namespace Syderio.Services.OwnerSetup;

/// <summary>
/// One folder in the scan. Parents are kept because repetition is the whole
/// test: an employee name like "Jane" is filed under every client, while a
/// project name is close to unique.
/// </summary>
public sealed class ScanNode
{
    public ScanNode(string name, string fullPath, int depth, ScanNode? parent)
    {
        Name = name;
        FullPath = fullPath;
        Depth = depth;
        Parent = parent;
    }

    public string Name { get; }
    /// <summary>Full path of the folder.</summary>
    public string FullPath { get; }
    public int Depth { get; }
    /// <summary>
    /// Null for the top folders of the scan. ProjectLevelAdvisor counts distinct Parent nodes, so
    /// two folders with the same name under one parent count once.
    /// </summary>
    public ScanNode? Parent { get; }
    /// <summary>
    /// Filled after construction; nothing here adds to it.
    /// </summary>
    public List<ScanNode> Children { get; } = new();
}
