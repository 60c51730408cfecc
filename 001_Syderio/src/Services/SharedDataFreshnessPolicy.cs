/*
 * Takes snapshots of three CSV files in a shared folder and compares two snapshots to decide
 * whether the shown data should be reloaded. Each file state records existence, last write time
 * and length, plus whether a companion file with the .rsls suffix exists while the file itself is
 * absent. Comparison pairs the files by position in All and reports appearances and changes. Files
 * missing now are left to CollectMissing.
 */
using System.IO;

namespace Syderio.Services;

public sealed record SharedFileState(
    string FileName,
    bool Exists,
    bool PlaceholderExists,
    DateTime? LastWriteUtc,
    long Length)
{
    public static SharedFileState Read(string globalFolder, string fileName)
    {
        try
        {
            string path = Path.Combine(globalFolder, fileName);
            var info = new FileInfo(path);
            if (info.Exists)
                return new SharedFileState(fileName, true, false, info.LastWriteTimeUtc, info.Length);

            return new SharedFileState(
                fileName,
                false,
                File.Exists(path + ".rsls"),
                null,
                0);
        }
        catch
        {
            // Any failure, such as an invalid path or denied access, yields an absent state, so
            // the file counts as missing rather than changed.
            return new SharedFileState(fileName, false, false, null, 0);
        }
    }
}

public sealed record SharedDataFileSnapshot(
    SharedFileState Projects,
    SharedFileState Employees,
    SharedFileState Assignments)
{
    /// <summary>
    /// CollectChanges pairs the entries by index, so both snapshots must list the files in this
    /// same order.
    /// </summary>
    public IReadOnlyList<SharedFileState> All => [Projects, Employees, Assignments];

    public static SharedDataFileSnapshot Read(string globalFolder) =>
        new(SharedFileState.Read(globalFolder, "projects.csv"),
            SharedFileState.Read(globalFolder, "employees.csv"),
            SharedFileState.Read(globalFolder, "assignments.csv"));
}

/// <summary>Decides whether current shared files should replace the visible model.</summary>
public static class SharedDataFreshnessPolicy
{
    public static bool ShouldReload(SharedDataFileSnapshot? previous, SharedDataFileSnapshot? current)
        => CollectChanges(previous, current).Count > 0;

    public static string DescribeChanges(SharedDataFileSnapshot? previous, SharedDataFileSnapshot? current)
        => string.Join("; ", CollectChanges(previous, current));

    public static IReadOnlyList<string> CollectChanges(
        SharedDataFileSnapshot? previous,
        SharedDataFileSnapshot? current)
    {
        var changes = new List<string>();
        // With no earlier snapshot there is nothing to compare, so the first snapshot never
        // triggers a reload.
        if (previous is null || current is null)
            return changes;

        var oldStates = previous.All;
        var newStates = current.All;
        for (int i = 0; i < oldStates.Count && i < newStates.Count; i++)
        {
            var old = oldStates[i];
            var now = newStates[i];

            // A file that vanished is not reported as a change and causes no reload;
            // CollectMissing reports it instead.
            if (!now.Exists)
                continue;
            if (!old.Exists)
            {
                // If the previous snapshot saw only the .rsls companion, the new file is reported
                // as having finished downloading.
                changes.Add(old.PlaceholderExists
                    ? now.FileName + " finished downloading"
                    : now.FileName + " appeared");
                continue;
            }
            // Either a new write time or a new length counts. For example, projects.csv growing
            // from 100 to 120 bytes adds "projects.csv changed", and DescribeChanges joins the
            // entries with "; ".
            if (old.LastWriteUtc != now.LastWriteUtc || old.Length != now.Length)
                changes.Add(now.FileName + " changed");
        }
        return changes;
    }

    /// <summary>Files absent from the snapshot.</summary>
    public static IReadOnlyList<string> CollectMissing(SharedDataFileSnapshot? current)
    {
        var missing = new List<string>();
        if (current is null)
            return missing;
        foreach (var state in current.All)
        {
            if (!state.Exists)
                missing.Add(state.FileName);
        }
        return missing;
    }
}
