namespace Syderio.Modules.FloSync.Services;

// What deleting a folder will do: its kind, path, name and folder, the devices it is ticked for,
// and why deleting or stopping syncing is refused, if it is.
public sealed record FloSyncDeletePlan(
    FloSyncDeleteKind Kind, string Path, string Name, FloSyncFolder Folder, IReadOnlyList<string> TickedFor, string? Refusal,
    string? StopRefusal = null)
{
    /// <summary>
    /// A deletion is allowed only when no refusal reason is set.
    /// </summary>
    public bool CanDelete => Refusal is null;
    /// <summary>
    /// Stopping syncing is refused whenever deleting is refused, and it can also be refused on its
    /// own.
    /// </summary>
    public bool CanStopSyncing => Refusal is null && StopRefusal is null;
}
