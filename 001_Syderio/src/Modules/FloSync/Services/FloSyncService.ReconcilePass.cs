namespace Syderio.Modules.FloSync.Services;

using System.Text.Json.Nodes;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    private sealed partial class ReconcilePass
    {
        /// <summary>A trial folder is left out while files on demand are blocked.</summary>
        public bool IncludesPlan(FolderPutPlan plan) => !(trialBlocked && plan.Entry.IsTrial);

        /// <summary>A folder the take-over holds is not set up or changed this pass.</summary>
        public bool AllowsPlan(FolderPutPlan plan) => takeover is null || !takeover.Held.Contains(plan.Entry.Id);

        /// <summary>A folder the take-over keeps receive-only is planned so.</summary>
        public FolderPutPlan AdjustPlan(FolderPutPlan plan)
        {
            if (takeover is null) return plan;
            var existing = folders?.OfType<JsonObject>().FirstOrDefault(f => f["id"]?.GetValue<string>() == plan.Entry.Id);
            return TakeoverEngine.Adjust(plan, takeover, existing);
        }

        /// <summary>
        /// The move of Syderio's own files waits for every counted computer; a computer removed
        /// from the network is not waited for.
        /// </summary>
        public bool AllowsSystemFolder(string deviceId) => removedPcs is not null && RemovedPcs.Find(removedPcs, deviceId) != null;

        /// <summary>The conflict copies of a folder this computer no longer syncs are forgotten.</summary>
        public bool DropsConflictCopies(string folderId) => round is null || !round.Wanted.Has(folderId);
    }

    /// <summary>
    /// Folders that stop syncing for everyone leave the folder list as tombstones without a time,
    /// once the owner's computer has read the list well: every computer keeps its files.
    /// </summary>
    private void UnlistStoppedFolders(AccessRound round, IReadOnlyList<FloSyncDeviceEntry> others)
    {
        try
        {
            foreach (var stop in round.Stops.Where(s => s.Target == AccessStops.Everyone))
            {
                var listed = round.Company.FirstOrDefault(f => string.Equals(FloSyncAccess.CanonPath(f.RelativePath),
                    FloSyncAccess.CanonPath(stop.Path), StringComparison.OrdinalIgnoreCase));
                if (listed == null) continue;
                if (_folderStore.Unlist(listed.Id, true).Ok)
                    FloSyncLog.WriteInfo($"[FloSync] {listed.Name} stops syncing everywhere: it stands in the folder list as no longer synced.");
            }
        }
        catch (Exception ex)
        {
            LogOnce($"folders that stop syncing could not be taken off the list: {ex.Message}");
        }
    }

    /// <summary>
    /// The local flags of a file record from Syncthing, given as a number or as text; null when the
    /// record has none that can be read.
    /// </summary>
    public static int? ReadLocalFlags(JsonNode? record)
    {
        try
        {
            var text = record?["localFlags"]?.ToString();
            return int.TryParse(text, out var flags) ? flags : null;
        }
        catch { return null; }
    }

    /// <summary>A conflict copy as the page shows it: its path in Windows form.</summary>
    public static FloSyncConflictCopy DisplayCopy(FloSyncConflictCopy copy) =>
        copy with { RelPath = InPlaceNames.Normalize(copy.RelPath) };

    /// <summary>
    /// Whether a folder the old sync program's log named as a file is still a folder here or in
    /// its share's archive; null when that cannot be looked at now.
    /// </summary>
    private bool? ReportedFolderStillEmptyFolder(EmptyFolderFileFinding finding)
    {
        try
        {
            var root = TakeoverRoot;
            if (Directory.Exists(EmptyFolderFiles.FullPath(root, finding))) return true;
            return EmptyFolderFiles.ArchiveHasFolder(root + @"\" + finding.Share, finding.RelativePath);
        }
        catch { return null; }
    }
}
