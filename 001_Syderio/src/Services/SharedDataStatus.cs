namespace Syderio.Services;

/// <summary>
/// Point-in-time snapshot of the state of the three shared data files: Projects,
/// Employees, and Assignments.
/// </summary>
public sealed record SharedDataStatus(
    SharedDataFileStatus Projects,
    SharedDataFileStatus Employees,
    SharedDataFileStatus Assignments,
    int SharedProjectCount,
    int AssignedProjectCount,
    DateTime? LastLoadUtc,
    string LastReloadReason)
{
    /// <summary>
    /// The three per-file statuses as a list.
    /// </summary>
    public IReadOnlyList<SharedDataFileStatus> All => [Projects, Employees, Assignments];

    /// <summary>
    /// File names whose status is stale, in the order of <see cref="All"/>. See
    /// <see cref="Syderio.Services.SharedDataFileStatus.IsStale"/>.
    /// </summary>
    public IReadOnlyList<string> StaleFileNames
    {
        get
        {
            // A fresh list on every read, so callers may keep or change it without affecting later
            // reads; empty when no file is stale, which Build turns into null.
            var stale = new List<string>();
            foreach (var file in All)
            {
                // Stale files are named whether or not their load succeeded.
                if (file.IsStale)
                    stale.Add(file.FileName);
            }
            return stale;
        }
    }
}
