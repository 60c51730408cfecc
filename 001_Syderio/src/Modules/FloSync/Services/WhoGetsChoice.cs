namespace Syderio.Modules.FloSync.Services;

public static class WhoGetsText
{
    public const string Help =
        "Tick the computers and the clouds that should get this folder. The server always gets it. " +
        "Nothing moves and nothing is shared before you press Start.";
    public const string ServerFixed = "always gets it";
    public const string SourceFixed = "the files come from here";
    public const string ServerSource = "always gets it, the files come from here";
    public const string ThisPcJoins = "gets it, checked against the server's files";
    public const string FilesFromThisPc = "The files come from this PC";
    public const string FilesFromServerPrefix = "The files come from the server";
    public const string SensitiveWarning = "Only tick people who may see salaries and HR files.";
    public const string Everyone = "Everyone";
    public const string Nobody = "Nobody";
    public const string SameAsPrefix = "Same as ";
    public const string NotReadyText =
        "FloSync does not know the computers yet, so it cannot ask who gets this folder. Try again in a minute.";
    public const string ResilioHas = "has it in Resilio now";
    public const string ResilioHasNot = "not in Resilio";
    public const string ResilioUnknown = "did not say (older Syderio)";

    /// <summary>
    /// A folder is sensitive when the first part of its path is "Sensitive", in any case.
    /// A scan root starts with a drive, so the drive is removed first.
    /// </summary>
    public static bool IsSensitive(string relativePathOrName)
    {
        // Null counts as an empty path, so the result is false rather than a throw. Forward
        // slashes become backslashes so both separator styles split the same way.
        var name = (relativePathOrName ?? "").Trim().Replace('/', '\\').TrimStart('\\');
        // Only a ":\" at index 1 marks a drive, so "C:\Sensitive\x" is reduced to "Sensitive\x"
        // while a colon anywhere else is left alone.
        if (name.IndexOf(":\\", StringComparison.Ordinal) == 1)
        {
            name = name[3..];
        }
        // Split always yields at least one element, so an empty name gives "" and is not
        // sensitive.
        var first = name.Split('\\')[0].Trim();
        return string.Equals(first, "Sensitive", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"a", "a and b", "a, b and c".</summary>
    public static string JoinWords(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
    };
}

/// <summary>
/// The set of computers and clouds that should get one folder, plus the small rules applied to
/// it. The server is always ticked and cannot be unticked; so is this PC when the files come
/// from it.
/// </summary>
public sealed class WhoGetsChoice
{
    /// <param name="targets">the server first, the computers, then the clouds</param>
    /// <param name="preTicked">
    /// targets already known to hold the folder: they are ticked from the start
    /// </param>
    /// <param name="sameAs">other folders' choices for the "Same as" shortcut</param>
    public WhoGetsChoice(
        IEnumerable<BringInTarget> targets, IEnumerable<string>? preTicked = null,
        IReadOnlyList<WhoSameAsOption>? sameAs = null, bool sourceIsThisPc = true)
    {
        // Ids are normalized and duplicates collapse to the first target, which keeps its place in
        // row order and takes the normalized id. Every later lookup compares against these
        // normalized ids with ordinal equality.
        _targets = (targets ?? Array.Empty<BringInTarget>())
            .Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Id))
            .GroupBy(t => AccessTargets.Normalize(t.Id))
            .Select(g => g.First() with { Id = g.Key })
            .ToList();

        // Fixed targets are worked out once, at construction. Changing the source later does not
        // free or fix this PC here.
        foreach (var t in _targets)
        {
            // the server always holds it; this PC too when the files come from it
            if (t.Kind == AccessTargetKind.Server || (sourceIsThisPc && t.IsThisPc))
            {
                _fixed.Add(t.Id);
            }
        }
        // A pre-ticked id that matches no target is dropped, so Reset can never tick an unknown
        // id.
        foreach (var id in preTicked ?? Array.Empty<string>())
        {
            var key = AccessTargets.Normalize(id);
            if (_targets.Any(t => t.Id == key))
            {
                _preTicked.Add(key);
            }
        }
        SameAsOptions = (sameAs ?? Array.Empty<WhoSameAsOption>())
            .Where(o => o is not null && !string.IsNullOrWhiteSpace(o.Name))
            .ToList();
        // The starting state is the fixed targets plus the pre-ticked ones, the same as a later
        // Reset.
        Reset();
    }

    /// <summary>the server and the computers, in row order, clouds last</summary>
    public IReadOnlyList<BringInTarget> Targets => _targets;

    /// <summary>ticked from the start because they are known to hold the folder</summary>
    public IReadOnlyCollection<string> PreTicked => _preTicked;

    private readonly List<BringInTarget> _targets;
    private readonly HashSet<string> _chosen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _fixed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _preTicked = new(StringComparer.Ordinal);

    public IReadOnlyList<WhoSameAsOption> SameAsOptions { get; }

    /// <summary>back to the fixed and the pre-ticked targets</summary>
    public void Reset()
    {
        _chosen.Clear();
        foreach (var id in _fixed)
        {
            _chosen.Add(id);
        }
        foreach (var id in _preTicked)
        {
            _chosen.Add(id);
        }
    }

    public bool IsFixed(string id) => _fixed.Contains(AccessTargets.Normalize(id));

    public bool IsChosen(string id) => _chosen.Contains(AccessTargets.Normalize(id));

    public void SetChosen(string id, bool chosen)
    {
        var key = AccessTargets.Normalize(id);
        // An unknown id is ignored without an error, so no id outside Targets can ever enter the
        // chosen set.
        if (!_targets.Any(t => t.Id == key))
        {
            return;
        }
        // Unticking a fixed target does nothing. Ticking one again is harmless because the set
        // ignores duplicates.
        if (!chosen && _fixed.Contains(key))
        {
            return;
        }
        if (chosen)
        {
            _chosen.Add(key);
        }
        else
        {
            _chosen.Remove(key);
        }
    }

    /// <summary>Everyone: the server and every computer get it</summary>
    public void Everyone()
    {
        // Clouds are left as they are: Everyone adds the server and the computers but never ticks
        // or unticks a cloud.
        foreach (var t in _targets.Where(t => t.Kind is AccessTargetKind.Server or AccessTargetKind.Pc))
        {
            _chosen.Add(t.Id);
        }
    }

    /// <summary>Nobody: only the fixed targets stay ticked</summary>
    public void Nobody()
    {
        // Pre-ticked targets are dropped too; only Reset brings them back.
        _chosen.Clear();
        foreach (var id in _fixed)
        {
            _chosen.Add(id);
        }
    }

    /// <summary>
    /// Copies another folder's choice; the fixed targets stay ticked. False when that folder is
    /// not one of the options.
    /// </summary>
    public bool SameAs(string folderId)
    {
        // Folder ids are compared ordinally and without normalizing, unlike target ids.
        var option = SameAsOptions.FirstOrDefault(o => string.Equals(o.FolderId, folderId, StringComparison.Ordinal));
        if (option is null)
        {
            return false;
        }
        // Only ids that match a known target are copied. The other folder's ids for computers not
        // listed here are ignored, and the fixed targets are added back on top.
        var ids = new HashSet<string>(option.TargetIds.Select(AccessTargets.Normalize), StringComparer.Ordinal);
        _chosen.Clear();
        foreach (var t in _targets)
        {
            if (ids.Contains(t.Id) || _fixed.Contains(t.Id))
            {
                _chosen.Add(t.Id);
            }
        }
        return true;
    }

    /// <summary>The ticked targets, in the same order as <see cref="Targets" /></summary>
    public IReadOnlyList<BringInTarget> Chosen => _targets.Where(t => _chosen.Contains(t.Id)).ToList();

    /// <summary>
    /// This always equals Chosen.Count, because only known target ids are ever added.
    /// </summary>
    public int ChosenCount => _chosen.Count;

    /// <summary>one line for the window</summary>
    public string SummaryLine()
    {
        var chosen = Chosen;
        var server = chosen.Any(t => t.Kind == AccessTargetKind.Server);
        var pcs = chosen.Where(t => t.Kind == AccessTargetKind.Pc).Select(t => t.IsThisPc ? t.Name + " (this PC)" : t.Name).ToList();
        var providers = chosen.Where(t => t.Kind == AccessTargetKind.Cloud).Select(t => t.Name).ToList();
        // This can only happen when there is no server target and nothing else is fixed.
        if (chosen.Count == 0)
        {
            return "Gets it: nobody yet.";
        }
        if (pcs.Count == 0 && providers.Count == 0)
        {
            return "Gets it: only the server. No computer and no cloud.";
        }

        var parts = new List<string>();
        if (server)
        {
            parts.Add("the server");
        }
        if (pcs.Count == 1)
        {
            parts.Add(pcs[0]);
        }
        else if (pcs.Count > 1)
        {
            parts.Add(pcs.Count + " computers (" + string.Join(", ", pcs) + ")");
        }
        parts.AddRange(providers);
        // This counts unticked computers, including this PC when it is not ticked. For example, 5
        // computers with 2 ticked gives " 3 computers do not.".
        var left = _targets.Count(t => t.Kind == AccessTargetKind.Pc) - pcs.Count;
        var notList = left > 0 ? " " + left + (left == 1 ? " computer does not." : " computers do not.") : "";
        return "Gets it: " + WhoGetsText.JoinWords(parts) + "." + notList;
    }
}
