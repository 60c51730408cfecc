namespace Syderio.Modules.FloSync.Services;

/// <summary>Brings a folder back from the server's Deleted Items box, one folder at a time. The access is
/// written first, then the folder goes back in the folder list.
/// <list type="number">
///   <item><description>the pure plan (<see cref="AccessNewFolderTicks"/>) — no files, no dialogs;</description></item>
///   <item><description><see cref="Prepare"/> — check the place is free and write the access;</description></item>
///   <item><description><see cref="Register"/> — put the folder back in the FloSync folder list.</description></item>
/// </list></summary>
public sealed class DeletedBoxRegistrar
{
    private readonly string _listFile;
    private readonly string _sharedFolder;
    private readonly string _root;   // the folders on disk, for splitting ticks
    private readonly Func<AccessRead, IEnumerable<string>> _known;
    /// <summary>
    /// Read on each Prepare, so a server id set later is picked up without a new registrar.
    /// </summary>
    private readonly Func<string?> _serverId;                        // null when there is no server id
    private readonly Func<DateTime> _now;

    public DeletedBoxRegistrar(string listFile, string sharedFolder, string root,
        Func<AccessRead, IEnumerable<string>> knownTargets, Func<string?> serverId,
        Func<DateTime>? now = null)
    {
        _listFile = listFile;
        _sharedFolder = sharedFolder;
        _root = root;
        _known = knownTargets;
        _serverId = serverId;
        // Injectable clock; the default is UTC, and Register converts to UTC again in case an
        // injected clock is not.
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>The folders and the removed folders together, or null when the list cannot be read.</summary>
    private IReadOnlyList<FloSyncFolder>? ListNow()
    {
        var list = FloSyncFolders.Read(_listFile);
        return list.Status == FolderListStatus.Ok ? [.. list.Folders.Concat(list.Removed)] : null;
    }

    /// <summary>Check the place is free and write the access, BEFORE the folder goes back.
    /// null = fine to register; a refusal sentence otherwise.
    ///
    /// saved = (before, after, rowsWritten, company) when the access changed; saved is null when nothing
    /// changed at all.</summary>
    public string? Prepare(DeletedBoxEntry e, string? changedBy,
                           out (AccessRead Before, AccessRead After, IReadOnlyList<string> Rows,
                                IReadOnlyList<FloSyncFolder> Company)? saved)
    {
        saved = null;
        if (!FloSyncFolders.IsAllowedFile(_listFile, _sharedFolder))
            return "The folder list file is not in the FloSync folder.";
        var list = FloSyncFolders.Read(_listFile);
        if (list.Status != FolderListStatus.Ok)
            return "The folder list could not be read right now, so nothing was restored. Try again in a minute.";
        var listNow = list.Folders.Concat(list.Removed).ToList();
        var rel = FloSyncFolders.NormalizeRelativePath(e.RelativePath, out var where, listNow);
        if (rel == null) return $"Its old place is not a place FloSync can use any more: {where}";
        // An exact match means the folder is already back, so Prepare succeeds without touching
        // the access and Register reports it as already there.
        if (list.Folders.Any(f => !f.IsDeviceEntry && string.Equals(FloSyncAccess.CanonPath(f.RelativePath),
                                                                     rel, StringComparison.OrdinalIgnoreCase)))
            return null;   // already in the list - nothing to ask
        // Checks both directions: a listed folder above the old place, or one inside it, both
        // block the restore.
        var taken = list.Folders.Where(f => !f.IsDeviceEntry).FirstOrDefault(f =>
            FloSyncAccess.Covers(FloSyncAccess.CanonPath(f.RelativePath), rel)
            || FloSyncAccess.Covers(rel, FloSyncAccess.CanonPath(f.RelativePath)));
        if (taken != null)
            return $"“{e.Name}” cannot come back at {rel}: the FloSync folder “{taken.Name}” " +
                   $"({taken.RelativePath}) is there now.";
        // A removed folder strictly around the old place is still being deleted, so restoring
        // inside it now would put the folder back into a deletion in progress.
        var going = list.Removed.FirstOrDefault(t =>
            FloSyncAccess.StrictlyInside(FloSyncAccess.CanonPath(t.RelativePath), rel));
        if (going != null)
            return $"“{going.Name}”, the folder around it, is still being deleted for everyone. Restore it once that is done.";

        var company = FloSyncFolders.CompanyFolders(list.Folders);
        var store = new FileAccessStore(_sharedFolder, isWriter: true, folders: () => listNow);
        var before = store.Read();
        if (before.Status == AccessStatus.Unreadable)
            return "The access list could not be read right now, so nothing was restored. Try again in a minute.";

        var server = _serverId();
        // With no server id there are no wanted machines, so the plan only turns the folder off
        // for machines that would inherit it.
        var servers = server == null ? Array.Empty<string>() : new[] { server };
        // Invalid and phone targets are left out of the plan, so their rows are never rewritten
        // here.
        var known = _known(before).Where(t => AccessTargets.IsValid(t) && !AccessTargets.IsPhone(t)).ToList();
        IFolderTree? folders = null;
        // Without a folder tree the plan can still tick rows but cannot split a parent tick.
        try { folders = new DiskFolderTree(_root); } catch { }   // a broken root only costs the splits
        Func<string, bool>? isServer = server == null ? null
            : t => string.Equals(t, FloSyncAccess.NormalizeDevice(server), StringComparison.Ordinal);

        var (decision, error) = AccessNewFolderTicks.Plan(before, listNow, company, rel,
                                                          servers, known, folders, isServer);
        if (error != null) return error;
        // Only machines with changed rows; an unchanged access is no write.
        var changes = decision.Where(kv =>
            !before.Meta.ContainsKey(kv.Key) ||
            !AccessApply.RootsOf(before, kv.Key, company, isServer).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                   .SequenceEqual(kv.Value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                                  StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // Nothing to write, and saved stays null so the caller knows there is nothing to undo.
        if (changes.Count == 0) return null;

        var result = store.Save(changes, changedBy, _now(), isOwner: true);
        if (!result.Ok || result.Saved == null)
            return $"The access list could not be saved: {result.Message}";
        // Before and after are both returned so the caller can roll the access back if Register
        // then fails.
        saved = (before, result.Saved, changes.Keys.ToList(), company);
        return null;
    }

    /// <summary>Put the folder back in the FloSync folder list. The access was written BEFORE this, in
    /// <see cref="Prepare"/>.</summary>
    public FolderAddResult Register(DeletedBoxEntry e, string? createdBy)
    {
        if (!FloSyncFolders.IsAllowedFile(_listFile, _sharedFolder))
            return new FolderAddResult(false, "The folder list file is not in the FloSync folder.", null);
        try
        {
            // The list is read again instead of trusting Prepare's read, since it may have changed
            // in between on another machine.
            var list = FloSyncFolders.Read(_listFile);
            if (list.Status != FolderListStatus.Ok)
                return new FolderAddResult(false,
                    "The folder list could not be read right now. It is tried again.", null);
            var listNow = list.Folders.Concat(list.Removed).ToList();
            var rel = FloSyncFolders.NormalizeRelativePath(e.RelativePath, out var where, listNow);
            if (rel == null)
                return new FolderAddResult(false, where, null);   // the normaliser's own words for the refusal
            var registered = list.Folders.FirstOrDefault(f => !f.IsDeviceEntry
                && string.Equals(FloSyncAccess.CanonPath(f.RelativePath), rel, StringComparison.OrdinalIgnoreCase));
            if (registered != null) return new FolderAddResult(true, "Already in the list.", registered);
            // The entry's old folder id is among the ids passed to MakeId, along with every listed
            // and removed id.
            var id = FloSyncFolders.MakeId(e.Name, listNow.Select(f => f.Id).Append(e.FolderId));
            var candidate = new FloSyncFolder(id, e.Name, rel,
                createdBy, _now().ToUniversalTime(), null, false,
                null, "full") { ServerCopy = "full" };
            // Drops this folder's removed row and every removed row inside it, since those come
            // back with it.
            var newRemoved = list.Removed
                .Where(t => !string.Equals(t.Id, e.FolderId, StringComparison.Ordinal)
                            && !FloSyncAccess.Covers(rel, FloSyncAccess.CanonPath(t.RelativePath))).ToList(); // restoring a folder inside this one
            var error = FloSyncFolders.Validate(candidate, list.Folders, out var restored);
            if (error != null || restored == null)
                return new FolderAddResult(false, error ?? "The folder is not valid.", null);
            FloSyncFolders.WriteAtomic(_listFile, list.Folders.Concat(new[] { restored }),
                                       newRemoved, list.Extra);
            // Reading the list back confirms the write landed; the same retry sentence is used as
            // for an unreadable list.
            if (!FloSyncFolders.Read(_listFile).Folders.Any(f => f.Id == id))
                return new FolderAddResult(false,
                    "The folder list was written but the restored folder could not be read back. " +
                    "It is tried again.", null);
            return new FolderAddResult(true, "Restored.", restored);
        }
        catch (Exception ex)
        {
            return new FolderAddResult(false, $"Could not save the folder list: {ex.Message}", null);
        }
    }
}

/// <summary>What a worker call did, in numbers for the dialog.</summary>
public sealed record DeletedBoxWorkerOutcome(int Restored, int Refused, int Purged, bool Published);
