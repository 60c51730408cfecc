namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A folder's skip list: the names and places its files are left out by, written as the sync
/// engine's ignore lines, and the folders inside it that are kept all the same.
/// </summary>
public static class FloSyncSkipList
{
    public const int MaxPatterns = 100;
    public const int MaxLineLength = 200;

    /// <summary>The lines every folder skips unless its skip list says otherwise.</summary>
    public static IReadOnlyList<string> Defaults => FloSyncService.IgnorePatterns;

    /// <summary>Files Windows makes in every folder: skipped at any depth, whatever is kept.</summary>
    public static IReadOnlyList<string> Locked { get; } = new[] { "(?d)Thumbs.db", "(?d)desktop.ini" };

    /// <summary>What a code folder's build leaves behind, kept on each computer when the owner says so.</summary>
    public static IReadOnlyList<string> BuildOutputPreset { get; } =
        new[] { "bin", "obj", "node_modules", ".vs", "packages", "__pycache__" };

    private static readonly string[] CodeMarkers =
        { ".sln", ".csproj", ".vbproj", ".vcxproj", ".fsproj" };

    private static readonly string[] CodeFiles =
        { "package.json", "pom.xml", "build.gradle", "Cargo.toml", "go.mod", "CMakeLists.txt", "pyproject.toml" };

    /// <summary>A file name that marks the folder it is in as a code project.</summary>
    public static bool IsCodeMarker(string name) =>
        CodeFiles.Contains(name, StringComparer.OrdinalIgnoreCase)
        || CodeMarkers.Any(m => name.EndsWith(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>The ignore line that names exactly one place, from the folder's top.</summary>
    public static string PathLine(string? rel)
    {
        var sb = new System.Text.StringBuilder("/");
        foreach (var ch in FloSyncAccess.CanonPath(rel).Replace('\\', '/'))
        {
            // The sync engine on Windows takes '|' as its escape character.
            if (ch is '*' or '?' or '[' or ']' or '{' or '}' or '|') sb.Append('|');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>The lines a skip list adds to the ignore file: its kept places first, as exceptions, then its patterns.</summary>
    public static IReadOnlyList<string> LinesFor(FolderSkip? skip)
    {
        if (skip is null) return Array.Empty<string>();
        return skip.Keep.Select(k => "!" + PathLine(k)).Concat(skip.Patterns).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>True when a name of the path is one of the <see cref="Locked"/> ones.</summary>
    public static bool IsSkippedAnywhere(string? rel) =>
        InPlaceNames.IsSiteIgnored(FloSyncAccess.CanonPath(rel), Locked.Select(l => l.Replace("(?d)", "")).ToList());

    /// <summary>True when the path is left out, by the locked names or by the skip list.</summary>
    public static bool IsSkippedAnywhere(string? rel, FolderSkip? skip) => IsSkippedAnywhere(rel) || IsSkipped(rel, skip);

    /// <summary>
    /// True when the skip list leaves the path out: a pattern names it or a folder above it, and
    /// no kept place holds it.
    /// </summary>
    public static bool IsSkipped(string? rel, FolderSkip? skip)
    {
        if (skip is null || skip.Patterns.Count == 0) return false;
        var r = FloSyncAccess.CanonPath(rel);
        if (r.Length == 0) return false;
        if (skip.Keep.Any(k => FloSyncAccess.Covers(k, r))) return false;
        return InPlaceNames.IsSiteIgnored(r, skip.Patterns.Select(p => p.Replace("(?d)", "")).ToList());
    }

    /// <summary>The patterns of a skip list, each once, or null with the reason in <paramref name="error"/>.</summary>
    public static List<string>? CleanPatterns(IEnumerable<string>? lines, out string error)
    {
        error = "";
        var list = new List<string>();
        foreach (var raw in lines ?? Array.Empty<string>())
        {
            var line = (raw ?? "").Trim();
            if (line.Length == 0) continue;
            if (line.Length > MaxLineLength || line.Any(char.IsControl)) { error = $"the line \"{line}\" cannot be used"; return null; }
            if (line.StartsWith('!') || line.StartsWith('#')) { error = $"the line \"{line}\" is not a skip pattern"; return null; }
            if (line.Replace("(?d)", "").Replace("(?i)", "").Trim('/').All(c => c is '*' or '/'))
            {
                error = $"the line \"{line}\" would skip everything";
                return null;
            }
            if (!list.Contains(line, StringComparer.Ordinal)) list.Add(line);
        }
        if (list.Count > MaxPatterns) { error = $"more than {MaxPatterns} lines"; return null; }
        return list;
    }

    /// <summary>The kept places of a skip list, canonical and each once, or null with the reason.</summary>
    public static List<string>? CleanKeep(IEnumerable<string>? paths, out string error)
    {
        error = "";
        var list = new List<string>();
        foreach (var raw in paths ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var p = FolderKeepList.NormalizePath(raw);
            if (p is null) { error = $"\"{raw}\" is not a place inside the folder"; return null; }
            if (!list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
        }
        if (list.Count > MaxPatterns) { error = $"more than {MaxPatterns} kept folders"; return null; }
        return list;
    }

    /// <summary>A skip list from its parts, or null with the reason in <paramref name="why"/>.</summary>
    public static FolderSkip? Clean(IEnumerable<string>? patterns, IEnumerable<string>? keep, bool confirmed, out string why)
    {
        var p = CleanPatterns(patterns, out why);
        if (p is null) return null;
        var k = CleanKeep(keep, out why);
        if (k is null) return null;
        return new FolderSkip(p, k, confirmed);
    }

    /// <summary>
    /// Whether a folder holds a code project, looking at most <paramref name="maxEntries"/>
    /// entries deep and <paramref name="maxDepth"/> folders down.
    /// </summary>
    public static bool HasCodeProjects(string folder, int maxEntries, int maxDepth)
    {
        var seen = 0;
        var pending = new Queue<(string Dir, int Depth)>();
        pending.Enqueue((folder, 0));
        while (pending.Count > 0)
        {
            var (dir, depth) = pending.Dequeue();
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir).ToList(); }
            catch { continue; }
            foreach (var e in entries)
            {
                if (++seen > maxEntries) return false;
                var name = Path.GetFileName(e);
                if (name == ".git" || IsCodeMarker(name))
                    return true;
                try
                {
                    var attrs = File.GetAttributes(e);
                    if ((attrs & FileAttributes.Directory) != 0 && (attrs & FileAttributes.ReparsePoint) == 0 && depth + 1 < maxDepth)
                        pending.Enqueue((e, depth + 1));
                }
                catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// The files under a folder, relative to it, at most <paramref name="max"/>; the second part
    /// is false when the walk stopped at the limit. Links are not followed.
    /// </summary>
    public static (List<string> Files, bool Complete) FilesOnDisk(string folder, int max)
    {
        var files = new List<string>();
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/');
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    if (files.Count >= max) return (files, false);
                    files.Add(f[(root.Length + 1)..].Replace('/', '\\'));
                }
                foreach (var d in Directory.EnumerateDirectories(dir))
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) pending.Push(d);
            }
            catch { }
        }
        return (files, true);
    }

    /// <summary>How many of the files the skip list leaves out, and how many it keeps.</summary>
    public static (int Skipped, int Kept) Count(IEnumerable<string> files, FolderSkip? skip)
    {
        int skipped = 0, kept = 0;
        foreach (var f in files)
        {
            if (IsSkippedAnywhere(f, skip)) skipped++;
            else kept++;
        }
        return (skipped, kept);
    }

    /// <summary>
    /// The refusal for a skip list that leaves out much of a folder, a thousand files or more than
    /// a quarter of them, until the owner confirms it; null otherwise.
    /// </summary>
    public static string? TooMuch(int skipped, int kept, bool confirmed)
    {
        if (confirmed) return null;
        var total = skipped + kept;
        if (skipped >= 1000 || (total > 0 && skipped * 4 > total))
            return $"The skip list leaves {skipped:N0} of {total:N0} files out. Confirm the large skip list to go ahead.";
        return null;
    }
}
