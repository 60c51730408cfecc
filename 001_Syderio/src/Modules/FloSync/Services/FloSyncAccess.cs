namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which folders each computer gets, held as the roots ticked for it: a root gives the
/// folder and everything inside it. Ids are kept normalised, roots canonical and minimal.
/// </summary>
public sealed class AccessList
{
    private readonly IReadOnlyDictionary<string, string[]> _roots;

    public static AccessList Empty { get; } = new(new Dictionary<string, string[]>(StringComparer.Ordinal));

    public AccessList(IReadOnlyDictionary<string, string[]> roots)
    {
        var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var (id, list) in roots)
            map[FloSyncAccess.NormalizeDevice(id)] = list ?? Array.Empty<string>();
        _roots = map;
    }

    /// <summary>Every target with at least one root, in ordinal order.</summary>
    public IReadOnlyList<string> DeviceIds =>
        _roots.Where(kv => kv.Value.Length > 0).Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>The roots ticked for one target; empty when it has none.</summary>
    public IReadOnlyList<string> Roots(string deviceId) =>
        _roots.TryGetValue(FloSyncAccess.NormalizeDevice(deviceId), out var r) ? r : Array.Empty<string>();

    /// <summary>
    /// A copy where one target's roots are replaced whole. Roots the folder list does not allow
    /// are left out, and the rest is made minimal.
    /// </summary>
    public AccessList With(string deviceId, IEnumerable<string> roots, IEnumerable<FloSyncFolder>? folders)
    {
        var list = folders?.ToList();
        var clean = FloSyncAccess.CleanSet(roots ?? Array.Empty<string>(), out _, list);
        var map = new Dictionary<string, string[]>(_roots, StringComparer.Ordinal)
        {
            [FloSyncAccess.NormalizeDevice(deviceId)] = clean.ToArray()
        };
        return new AccessList(map);
    }
}

/// <summary>A root that was narrowed: the folder given before, and the folders inside it still given.</summary>
public sealed record AccessTrim(string Path, IReadOnlyList<string> Keep);

/// <summary>How one target's roots changed: folders gained, folders lost whole, and folders narrowed.</summary>
public sealed record AccessDiff(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    IReadOnlyList<AccessTrim> Trimmed)
{
    public static AccessDiff None { get; } = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<AccessTrim>());

    public bool IsEmpty => Added.Count == 0 && Removed.Count == 0 && Trimmed.Count == 0;
}

/// <summary>The outcome of one tick: the new list when something changed, or why nothing did.</summary>
public sealed record AccessChange(bool Changed, string? Error, AccessList List);

/// <summary>
/// The rules of the access list: how ids and folder paths are written, which folder covers
/// which, and what a tick does to one computer's roots.
/// </summary>
public static class FloSyncAccess
{
    /// <summary>A target id as it is compared and stored: trimmed and upper case.</summary>
    public static string NormalizeDevice(string? id) => (id ?? "").Trim().ToUpperInvariant();

    /// <summary>True for a well-formed device id with valid check characters.</summary>
    public static bool IsValidDevice(string? id) => FloSyncRegistry.IsValidDeviceId(NormalizeDevice(id));

    /// <summary>
    /// A relative folder path in one form: backslashes, no empty parts, no surrounding spaces or
    /// separators. Null gives "". The case is kept; paths compare ignoring case.
    /// </summary>
    public static string CanonPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var parts = path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0);
        return string.Join("\\", parts);
    }

    /// <summary>True when <paramref name="root"/> is <paramref name="path"/> or holds it.</summary>
    public static bool Covers(string? root, string? path)
    {
        var r = CanonPath(root);
        var p = CanonPath(path);
        if (r.Length == 0 || p.Length == 0) return false;
        return string.Equals(r, p, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="path"/> lies below <paramref name="root"/>, not at it.</summary>
    public static bool StrictlyInside(string? root, string? path)
    {
        var r = CanonPath(root);
        var p = CanonPath(path);
        return r.Length > 0 && p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The folder holding <paramref name="rel"/>, or "" for a top folder.</summary>
    public static string ParentOf(string? rel)
    {
        var c = CanonPath(rel);
        var i = c.LastIndexOf('\\');
        return i < 0 ? "" : c[..i];
    }

    /// <summary>A child's path under a folder; an empty folder gives the child alone.</summary>
    public static string Join(string? rel, string? name)
    {
        var r = CanonPath(rel);
        var n = CanonPath(name);
        return r.Length == 0 ? n : n.Length == 0 ? r : r + "\\" + n;
    }

    /// <summary>The drive root a site's folders lie under, ending with a backslash.</summary>
    public static string RootOf(FloSyncSite site) => site.RootFolder.TrimEnd('\\') + "\\";

    /// <summary>
    /// The fewest roots that give the same folders: repeats and folders inside another root are
    /// dropped. Sorted ignoring case.
    /// </summary>
    public static List<string> Minimal(IEnumerable<string> roots)
    {
        var all = roots.Select(CanonPath).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return all.Where(p => !all.Any(o => StrictlyInside(o, p)))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The folders both lists give, made minimal.</summary>
    public static List<string> Intersect(IEnumerable<string> a, IEnumerable<string> b)
    {
        var left = Minimal(a);
        var right = Minimal(b);
        var both = left.Where(x => right.Any(y => Covers(y, x)))
            .Concat(right.Where(y => left.Any(x => Covers(x, y))));
        return Minimal(both);
    }

    /// <summary>
    /// A folder path a target may be given, made canonical, or null with the reason in
    /// <paramref name="why"/>. The same rules as a folder of the list.
    /// </summary>
    public static string? NormalizePath(string? path, out string why, IEnumerable<FloSyncFolder>? folders) =>
        FloSyncFolders.NormalizeRelativePath(path, out why, folders);

    /// <summary>
    /// The usable paths of a list, minimal. Each one that cannot be used is named in
    /// <paramref name="dropped"/> with the reason.
    /// </summary>
    public static List<string> CleanSet(IEnumerable<string> paths, out List<string> dropped, IEnumerable<FloSyncFolder>? folders)
    {
        dropped = new List<string>();
        var list = folders?.ToList();
        var kept = new List<string>();
        foreach (var p in paths)
        {
            var clean = NormalizePath(p, out var why, list);
            if (clean is null) dropped.Add($"\"{p}\": {why}");
            else kept.Add(clean);
        }
        return Minimal(kept);
    }

    /// <summary>The root that gives <paramref name="path"/>, or null when none does.</summary>
    public static string? CoveringRoot(IEnumerable<string> roots, string path) =>
        roots.Where(r => Covers(r, path)).OrderBy(r => CanonPath(r).Length).FirstOrDefault();

    /// <summary>
    /// Ticked when a root gives the folder, Partly when only folders inside it are given,
    /// None otherwise.
    /// </summary>
    public static AccessState StateOf(IEnumerable<string> roots, string path)
    {
        var list = roots.ToList();
        if (list.Any(r => Covers(r, path))) return AccessState.Ticked;
        return list.Any(r => StrictlyInside(path, r)) ? AccessState.Partly : AccessState.None;
    }

    /// <summary>Whether the target gets the folder, through itself or a folder holding it.</summary>
    public static bool IsTicked(AccessList list, string deviceId, string path) =>
        StateOf(list.Roots(deviceId), path) == AccessState.Ticked;

    /// <summary>
    /// One tick on a folder for one target. A folder not given, or given only in part, becomes a
    /// root of its own. A folder given is taken away: its own root goes, and a root holding it is
    /// split into the folders beside the way down to it, read from <paramref name="tree"/>.
    /// </summary>
    public static AccessChange Toggle(AccessList list, string deviceId, string path, IFolderTree? tree,
        IEnumerable<FloSyncFolder> folders, IReadOnlyList<FloSyncRemovedPc>? removed)
    {
        var id = NormalizeDevice(deviceId);
        if (RemovedPcs.IsRemoved(removed, id))
            return new AccessChange(false, "This computer was removed from the network. Add it back first.", list);
        var all = folders?.ToList();
        var rel = NormalizePath(path, out var why, all);
        if (rel is null) return new AccessChange(false, why, list);

        var roots = list.Roots(id).ToList();
        var holder = CoveringRoot(roots, rel);
        if (holder is null)
        {
            // Not given, or only in part: the folder itself becomes the root.
            roots.Add(rel);
            return new AccessChange(true, null, list.With(id, roots, all));
        }

        roots.RemoveAll(r => string.Equals(CanonPath(r), CanonPath(holder), StringComparison.OrdinalIgnoreCase));
        var top = CanonPath(holder);
        if (!string.Equals(top, rel, StringComparison.OrdinalIgnoreCase))
        {
            if (tree is null)
                return new AccessChange(false, "The folders beside this one could not be read, so it was not changed.", list);
            // Each folder on the way down keeps its other children.
            var at = top;
            foreach (var part in rel[(top.Length + 1)..].Split('\\'))
            {
                IReadOnlyList<string> children;
                try { children = tree.Children(at); }
                catch (Exception ex) { return new AccessChange(false, "The folders in " + at + " could not be read: " + ex.Message, list); }
                var next = Join(at, part);
                roots.AddRange(children.Select(CanonPath)
                    .Where(c => !string.Equals(c, next, StringComparison.OrdinalIgnoreCase)));
                at = next;
            }
        }
        return new AccessChange(true, null, list.With(id, roots, all));
    }

    /// <summary>How a target's roots changed from <paramref name="before"/> to <paramref name="after"/>.</summary>
    public static AccessDiff DiffRoots(IEnumerable<string> before, IEnumerable<string> after)
    {
        var b = Minimal(before);
        var a = Minimal(after);
        var added = a.Where(x => !b.Any(y => Covers(y, x))).ToList();
        var removed = new List<string>();
        var trimmed = new List<AccessTrim>();
        foreach (var y in b)
        {
            if (a.Any(x => Covers(x, y))) continue;
            var keep = a.Where(x => StrictlyInside(y, x)).ToList();
            if (keep.Count == 0) removed.Add(y);
            else trimmed.Add(new AccessTrim(y, keep));
        }
        return added.Count == 0 && removed.Count == 0 && trimmed.Count == 0
            ? AccessDiff.None
            : new AccessDiff(added, removed, trimmed);
    }

    /// <summary>
    /// Every target whose roots changed between two reads, keyed by id. A read that gives no list
    /// counts as empty, and nothing here throws.
    /// </summary>
    public static IReadOnlyDictionary<string, AccessDiff> DiffSafe(AccessRead? before, AccessRead? after)
    {
        var diffs = new Dictionary<string, AccessDiff>(StringComparer.Ordinal);
        try
        {
            var b = before?.List ?? AccessList.Empty;
            var a = after?.List ?? AccessList.Empty;
            foreach (var id in b.DeviceIds.Concat(a.DeviceIds).Distinct(StringComparer.Ordinal))
            {
                var d = DiffRoots(b.Roots(id), a.Roots(id));
                if (!d.IsEmpty) diffs[id] = d;
            }
        }
        catch { }
        return diffs;
    }

    /// <summary>Only a manager changes who gets what.</summary>
    public static bool CanEdit(bool manager) => manager;

    /// <summary>A manager opens any computer's access; anyone else only this PC's own.</summary>
    public static bool CanOpen(bool manager, string? deviceId, string? thisPcId) =>
        manager || (!string.IsNullOrWhiteSpace(deviceId)
                    && string.Equals(NormalizeDevice(deviceId), NormalizeDevice(thisPcId), StringComparison.Ordinal));
}
