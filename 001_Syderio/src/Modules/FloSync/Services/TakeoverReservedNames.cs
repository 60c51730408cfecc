namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Names a folder may not hold before it moves to FloSync: names Windows reserves or cannot
/// open, which the sync engine refuses too.
/// </summary>
public static class TakeoverReservedNames
{
    /// <summary>What a look through a folder found: whether it is clear, how many names it refuses, and the first of them.</summary>
    public sealed record ScanResult(bool Clear, int Count, IReadOnlyList<string> Found);

    private static readonly HashSet<string> Devices = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>True for a name Windows reserves or cannot keep.</summary>
    public static bool IsRefused(string name)
    {
        if (name.Length == 0) return false;
        var stem = name.Split('.')[0].TrimEnd();
        return Devices.Contains(stem) || name.EndsWith('.') || name.EndsWith(' ')
            || name.Any(c => c < ' ' || c is '<' or '>' or ':' or '"' or '|' or '?' or '*');
    }

    /// <summary>
    /// Looks at every name under <paramref name="folder"/>, at most <paramref name="maxEntries"/>
    /// of them, and keeps the first <paramref name="maxFound"/> refused ones as paths relative to it.
    /// </summary>
    public static ScanResult Scan(string folder, int maxFound, int maxEntries)
    {
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/');
        var found = new List<string>();
        var count = 0;
        var seen = 0;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0 && seen < maxEntries)
        {
            var dir = pending.Pop();
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir).ToList(); }
            catch { continue; }
            foreach (var e in entries)
            {
                if (++seen > maxEntries) break;
                if (IsRefused(Path.GetFileName(e)))
                {
                    count++;
                    if (found.Count < maxFound) found.Add(e[(root.Length + 1)..].Replace('/', '\\'));
                }
                try
                {
                    var a = File.GetAttributes(e);
                    if ((a & FileAttributes.Directory) != 0 && (a & FileAttributes.ReparsePoint) == 0) pending.Push(e);
                }
                catch { }
            }
        }
        return new ScanResult(count == 0, count, found);
    }

    /// <summary>The refusal for a folder holding such names, or null when it holds none.</summary>
    public static string? Refusal(string name, ScanResult result) =>
        result.Clear ? null
            : name + " holds " + result.Count + " name(s) that Windows and FloSync refuse (such as "
              + string.Join(", ", result.Found.Take(3)) + "). Rename them first, then move the folder.";
}
