/*
 * Models the project-choosing step: ScanTree records scanned folders both under their parents and
 * indexed by depth, and ProjectsStepModel turns either pasted text or one depth of that tree into
 * rows through ProjectCandidatePolicy. Loading a tree switches to folder mode, picks a suggested
 * level and rebuilds the rows. Typing switches to typed mode but keeps Tree and Level, so
 * UseFolderMode can rebuild the folder rows without a new scan. Ticking is limited by each
 * candidate's CanTick, and the ticked rows become import items.
 */
namespace Syderio.Services.OwnerSetup;

public sealed record LevelSummary(int Level, int Count, IReadOnlyList<string> Examples);

public sealed class ScanTree
{
    private readonly List<ScanNode> _top = new();
    private readonly Dictionary<int, List<ScanNode>> _levels = new();

    public ScanTree(string root) => Root = root;

    public string Root { get; }
    public IReadOnlyList<ScanNode> TopLevel => _top;

    public bool Truncated { get; internal set; }
    public string? TruncatedReason { get; internal set; }
    public int Unreadable { get; internal set; }
    public int FolderCount { get; private set; }

    /// <summary>
    /// Returns 0 when no folder has been added.
    /// </summary>
    public int MaxLevel => _levels.Count == 0 ? 0 : _levels.Keys.Max();

    internal ScanNode Add(string name, string fullPath, ScanNode? parent)
    {
        // Top-level folders are depth 1, so a child of a depth-2 node gets depth 3.
        var depth = parent is null ? 1 : parent.Depth + 1;
        var node = new ScanNode(name, fullPath, depth, parent);
        if (parent is null) _top.Add(node); else parent.Children.Add(node);
        // The depth list is created on first use. Each node goes both into its parent's children
        // and into this index, so Level() needs no tree walk.
        if (!_levels.TryGetValue(depth, out var list)) _levels[depth] = list = new List<ScanNode>();
        list.Add(node);
        FolderCount++;
        return node;
    }

    public IReadOnlyList<ScanNode> Level(int level) =>
        _levels.TryGetValue(level, out var list) ? list : Array.Empty<ScanNode>();

    // The shape, level by level.
    public IReadOnlyList<LevelSummary> Levels()
    {
        var summaries = new List<LevelSummary>();
        // Walks depths from 1 to the deepest and summarises only levels that have nodes, each with
        // its count and up to three names in the order they were added.
        for (var level = 1; level <= MaxLevel; level++)
        {
            var nodes = Level(level);
            if (nodes.Count > 0)
                summaries.Add(new LevelSummary(level, nodes.Count,
                    nodes.Take(3).Select(n => n.Name).ToList()));
        }
        return summaries;
    }
}

// One row of the choose-a-level list: a name, and what the policy may say about ticking it.
public sealed class ProjectsRow
{
    public ProjectsRow(ProjectCandidate candidate)
    {
        Candidate = candidate;
        // A candidate the policy marks as untickable starts unticked even if it was suggested.
        Ticked = candidate.Ticked && candidate.CanTick;
    }

    public ProjectCandidate Candidate { get; }
    public bool Ticked { get; internal set; }
}

// The projects step. It holds the pasted rows and the folder tree at once, switches between them
// without losing either, and never restarts the scan to show a different level.
public sealed class ProjectsStepModel
{
    private readonly Func<IEnumerable<string>> _existingNames;
    /// <summary>
    /// Replaced as a whole on every rebuild or typed edit, so ticks are lost when the level or mode
    /// changes.
    /// </summary>
    private List<ProjectsRow> _rows = new();

    public ProjectsStepModel(Func<IEnumerable<string>>? existingNames = null)
        => _existingNames = existingNames ?? (() => Array.Empty<string>());

    public ProjectsInputMode Mode { get; private set; }
    public string TypedText { get; private set; } = "";

    public string? ScanRoot { get; private set; }
    public ScanTree? Tree { get; private set; }
    public int Level { get; private set; }

    public IReadOnlyList<ProjectsRow> Rows => _rows;
    public int TickedCount => _rows.Count(r => r.Ticked);

    public void LoadTree(string root, ScanTree tree)
    {
        Mode = ProjectsInputMode.Folder;
        ScanRoot = root;
        Tree = tree;
        Level = ProjectLevelAdvisor.Suggest(tree);
        Rebuild();
    }

    // Switching level is local: it re-reads the tree the scan already read.
    public void SelectLevel(int level)
    {
        // Out-of-range levels and calls made before LoadTree are ignored: with MaxLevel 3, level 4
        // leaves Level and the rows unchanged.
        if (Tree is null || level < 1 || level > Tree.MaxLevel) return;
        Level = level;
        Rebuild();
    }

    public void SetTyped(string text)
    {
        Mode = ProjectsInputMode.Typed;
        TypedText = text ?? "";
        // The existing names are read afresh on each call, so the policy sees them as they are
        // now.
        _rows = ProjectCandidatePolicy.FromTypedNames(TypedText, _existingNames())
            .Select(c => new ProjectsRow(c)).ToList();
    }

    public void UseFolderMode()
    {
        Mode = ProjectsInputMode.Folder;
        // Uses the Tree and Level kept from before typed mode; with no tree loaded, the rows end
        // up empty.
        Rebuild();
    }

    private void Rebuild()
        => _rows = Tree is null || Level < 1
            ? new List<ProjectsRow>()
            : ProjectCandidatePolicy.FromLevel(Tree, Level, _existingNames())
                .Select(c => new ProjectsRow(c)).ToList();

    public void SetTicked(int index, bool ticked)
    {
        // The index refers to the current Rows, and out-of-range indexes are ignored.
        if (index < 0 || index >= _rows.Count) return;
        var row = _rows[index];
        row.Ticked = ticked && row.Candidate.CanTick;
    }

    public void TickAll() { foreach (var r in _rows) r.Ticked = r.Candidate.CanTick; }
    public void UntickAll() { foreach (var r in _rows) r.Ticked = false; }

    /// <summary>
    /// Counts ticked rows against tickable rows, not against all rows.
    /// </summary>
    public string Counter => OwnerSetupText.TickedCounter(TickedCount, _rows.Count(r => r.Candidate.CanTick));

    public IReadOnlyList<ImportItem> ImportItems()
        => _rows.Where(r => r.Ticked)
            .Select(r => new ImportItem(r.Candidate.Name, ImportKind.Project))
            .ToList();

    // The parent folders of the ticked projects, in folder mode only.
    public IReadOnlyList<string> ProjectRootFolders()
        => Mode == ProjectsInputMode.Folder && ScanRoot is not null
            ? ProjectCandidatePolicy.ParentFoldersOf(_rows.Where(r => r.Ticked).Select(r => r.Candidate), ScanRoot, 40)
            : Array.Empty<string>();

    // The folder a Bring-in has to start from, or null for pasted rows.
    public string? FolderForBringIn
        => Mode == ProjectsInputMode.Folder ? ScanRoot : null;
}
