using System.Diagnostics;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A program running on this computer: its name and the file it was started from, when that can be read.</summary>
public sealed record RunningProcess(string Name, string? ExePath);

/// <summary>
/// Whether programs are running from inside a folder (a build, a server, an editor), so it is
/// not moved or joined from under them.
/// </summary>
public static class FolderBuildCheck
{
    /// <summary>The programs running right now.</summary>
    public static IReadOnlyList<RunningProcess> ListNow()
    {
        var list = new List<RunningProcess>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                string? exe = null;
                try { exe = p.MainModule?.FileName; } catch { }
                string name;
                try { name = p.ProcessName; } catch { continue; }
                list.Add(new RunningProcess(name, exe));
            }
        }
        return list;
    }

    /// <summary>The programs started from inside <paramref name="folder"/>.</summary>
    public static IReadOnlyList<RunningProcess> Busy(IEnumerable<RunningProcess> processes, string folder)
    {
        string root;
        try { root = Path.GetFullPath(folder).TrimEnd('\\') + "\\"; }
        catch { return Array.Empty<RunningProcess>(); }
        return processes.Where(p => !string.IsNullOrEmpty(p.ExePath)
                                    && p.ExePath!.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The names of the programs, each once, the first five.</summary>
    public static string Named(IEnumerable<RunningProcess> busy)
    {
        var names = busy.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return string.Join(", ", names.Take(5)) + (names.Count > 5 ? " and " + (names.Count - 5) + " more" : "");
    }

    /// <summary>Why the folder cannot be moved now, or null when nothing runs from it.</summary>
    public static string? Refusal(IReadOnlyList<RunningProcess> busy, string folder, string name) =>
        busy.Count == 0 ? null
            : name + " cannot be moved while programs run from it (" + Named(busy) + " in " + folder + "). Close them and try again.";
}
