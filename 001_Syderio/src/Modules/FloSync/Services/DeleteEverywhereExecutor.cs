using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Services a deletion everywhere request: resolves the paths to folders and drive paths, fingerprints them,
/// issues every cloud's permanent delete, moves this PC's own server copies into Deleted Items, writes the
/// result file, and on completion merges the fingerprints into tombstones.json (signed). The fingerprints are
/// stored with the request, so a PC that starts the request again picks the recorded fingerprints back up.
/// </summary>
public sealed class DeleteEverywhereExecutor
{
    private readonly DeleteEverywhereExecutorOptions _o;
    private DateTime Now => _o.Now?.Invoke() ?? DateTime.UtcNow;

    public DeleteEverywhereExecutor(DeleteEverywhereExecutorOptions options) => _o = options;

    /// <summary>
    /// Executes every non-final request in the shared folder and returns the written results. A request this PC
    /// could not finish stays waiting, so it is tried again later.
    /// </summary>
    public async Task<List<DeleteEverywhereResult>> RunAsync(CancellationToken ct)
    {
        var results = new List<DeleteEverywhereResult>();
        foreach (var (req, existing) in DeleteEverywhereStore.ReadAll(_o.SharedFolder))
        {
            // done and failed are the requester's to read; waiting is a request a PC could not finish
            if (existing is { State: "done" or "failed" })
                continue;
            ct.ThrowIfCancellationRequested();
            DeleteEverywhereResult result;
            try
            {
                result = await ExecuteAsync(req, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                result = new DeleteEverywhereResult(req.Id, "waiting",
                    $"it is tried again: {ex.Message}", Now);
            }
            try
            {
                DeleteEverywhereStore.WriteResult(_o.SharedFolder, result);
                _o.Signer?.SignFile(DeleteEverywhereStore.ResultFile(_o.SharedFolder, result.Id),
                    FloSyncControlSignature.PurposeResult(result.Id), "delete-result");
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn($"[FloSync] delete everywhere {req.Id}: the result could not be written: {ex.Message}");
            }
            results.Add(result);
            FloSyncLog.WriteInfo($"[FloSync] delete everywhere {req.Id} ({string.Join(", ", req.Paths.Take(3))}" +
                $"{(req.Paths.Count > 3 ? ", ..." : "")}, by {req.By}): {result.State}, {result.Message}");
            // stop at a waiting result: the rest is picked up on the next run
            if (result.State == "waiting")
                break;
        }
        return results;
    }

    /// <summary>One request: resolve, fingerprint, get every cloud's confirmation, move the box copies, then
    /// publish. A cloud still waiting ends the attempt without writing tombstones.</summary>
    private async Task<DeleteEverywhereResult> ExecuteAsync(DeleteEverywhereRequest req, CancellationToken ct)
    {
        var folders = _o.CompanyFolders();
        if (folders is null)
            return new(req.Id, "waiting", "the folder list could not be read now", Now);
        // resolve every path to its folder and drive path first: a path no enrolled folder holds fails the whole
        // request before anything is deleted, rather than half-applying
        var resolved = new List<(FloSyncFolder Folder, string Rel, string Drive)>();
        foreach (var path in req.Paths.Select(FloSyncAccess.CanonPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var folder = DeleteEverywherePlanner.FolderOf(path, folders, out var rel, out var fault);
            if (folder is null)
                return new(req.Id, "failed", $"{fault}. Nothing was deleted", Now);
            resolved.Add((folder, rel, path));
        }
        // a path inside another requested path is the same deletion seen twice: keep the outward ones only
        resolved = resolved.Where(i => !resolved.Any(o => !ReferenceEquals(o.Drive, i.Drive)
            && FloSyncAccess.StrictlyInside(o.Drive, i.Drive))).ToList();
        // the fingerprints live in the shared folder so a later run picks them back up
        var fingerprints = DeleteEverywhereStore.ReadFingerprints(_o.SharedFolder, req.Id);
        // Null means no fingerprints are stored for this request yet; on a retry the stored list
        // is reused as is, even if local files changed or vanished since.
        if (fingerprints is null)
        {
            // pass one: fingerprint every path
            fingerprints = new List<FloSyncTombstone>();
            foreach (var (folder, rel, drive) in resolved)
            {
                var fp = await FingerprintAsync(folder, rel, drive, req, ct).ConfigureAwait(false);
                // The cap stops the whole request before anything is deleted: the fingerprints
                // written so far are discarded, and none are persisted.
                if (fp is null)
                    return new(req.Id, "failed", $"“{drive}” holds more than {MaxFingerprintFiles} files:" +
                        " use “Delete for everyone” on a folder of the list. Nothing was deleted", Now);
                fingerprints.AddRange(fp);
            }
            // persisting before any cloud call: the request is already standing if this PC dies midway
            DeleteEverywhereStore.WriteFingerprints(_o.SharedFolder, req.Id, fingerprints);
        }
        var clouds = _o.Clouds?.Invoke() ?? Array.Empty<ICloudDeleter>();
        var notes = new List<string>();
        foreach (var grp in resolved.GroupBy(i => i.Folder.Id))
        {
            var folder = grp.First().Folder;
            foreach (var cloud in clouds)
            {
                // every path of this folder, in ONE call
                var outcome = await cloud.DeletePathsEverywhereAsync(folder,
                    grp.Select(x => x.Rel).ToList(), req.Id, ct).ConfigureAwait(false);
                // Any cloud that fails or has its account away stops the request here; clouds and
                // folders already called stay deleted, and the retry calls them all again with the
                // same request id.
                if (outcome.Step is CloudDeleteStep.Failed or CloudDeleteStep.AccountAway)
                    return new(req.Id, "waiting", $"{cloud.Name}: {outcome.Message}. It is tried again;" +
                        " nothing more was deleted meanwhile", Now);
                // Steps other than Done, Failed and AccountAway add no note and do not stop the
                // request.
                if (outcome.Step == CloudDeleteStep.Done)
                    notes.Add($"{cloud.Name}: {outcome.Message}");
            }
        }
        // the local server copies go into Deleted Items with their record, so this site can bring back what this
        // PC holds of it
        int boxed = 0;
        string? boxFault = null;
        foreach (var (folder, rel, drive) in resolved)
        {
            var full = Path.Combine(_o.SiteRoot, drive);
            // A path already gone from this PC has nothing to box; it still gets its tombstone
            // below.
            if (!File.Exists(full) && !Directory.Exists(full))
                continue;
            if (_o.MoveToBox is null)
            {
                boxFault = "FloDrive Deleted Items is not set up on this computer";
                break;
            }
            // Boxing stops at the first failure, so items after it keep their local copy and their
            // tombstones are held back below.
            var r = _o.MoveToBox(full, new DeletedBoxItem(folder.Id, Path.GetFileName(full), drive, req.By,
                null, false, false));
            if (!r.Done)
            {
                boxFault = $"{drive}: {r.Message}";
                break;
            }
            boxed++;
            // re-scan this folder so the editor drops the files and stops re-offering them
            if (_o.Scan is not null)
            {
                try
                {
                    await _o.Scan(folder.Id, rel, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch { /* this pass's job was already done: the next walk covers the folder */ }
            }
        }
        // publish fingerprints on top of whatever another writer already wrote: read, merge, write
        var tombstones = DeleteEverywhereStore.ReadTombstones(_o.SharedFolder);
        // Returning waiting here leaves the clouds deleted and the items boxed; the retry reuses
        // the stored fingerprints, and the already-moved paths are skipped as absent.
        if (tombstones is null)
            return new(req.Id, "waiting", "the tombstones list could not be read now", Now);
        // An older tombstone for the same folder and path is replaced, not duplicated, so
        // repeating a run leaves one entry per path.
        tombstones.RemoveAll(s => fingerprints.Any(p => p.FolderId == s.FolderId
            && string.Equals(FloSyncAccess.CanonPath(p.Path), FloSyncAccess.CanonPath(s.Path),
                StringComparison.OrdinalIgnoreCase)));
        // After a boxing fault only paths now absent on this PC are published, so a copy still
        // present here is not marked deleted. Example: three paths, the second fails to move: the
        // first and any path that was already gone are published, the second and third are not.
        var publish = boxFault is null
            ? fingerprints
            : fingerprints.Where(p => !File.Exists(Path.Combine(_o.SiteRoot, p.DrivePath))
                && !Directory.Exists(Path.Combine(_o.SiteRoot, p.DrivePath))).ToList();
        // Every published tombstone takes this run's time as its deletion time, replacing the time
        // it was fingerprinted.
        tombstones.AddRange(publish.Select(p => p with { DeletedUtc = Now }));
        DeleteEverywhereStore.WriteTombstones(_o.SharedFolder, tombstones, Now);
        _o.Signer?.SignFile(DeleteEverywhereStore.TombstoneFile(_o.SharedFolder), "tombstones", "tombstones");
        // clear any block the cloud wrote for this request
        foreach (var grp in resolved.GroupBy(i => i.Folder.Id))
        {
            foreach (var cloud in clouds)
            {
                // Each cloud is cleared once per folder, even when the request held several paths
                // in it.
                try { cloud.ClearDeleteBlock(grp.First().Folder); }
                catch { /* removing a marker is housekeeping */ }
            }
        }
        if (boxFault is not null)
            return new(req.Id, "failed", $"the server's copy could not be moved into FloDrive Deleted Items" +
                $" ({boxFault}). {boxed} item(s) were moved before that", Now);
        // The count covers every non-folder fingerprint, including paths only known from the
        // global record.
        return new(req.Id, "done", $"{boxed} item(s) moved into FloDrive Deleted Items, " +
            $"{fingerprints.Count(p => !p.IsFolder)} file(s) deleted everywhere" +
            $"{(notes.Count > 0 ? $"; {string.Join("; ", notes)}" : "")}", Now);
    }

    /// <summary>One deleted path as raw tombstones: a file with its identity and content hash; a folder with
    /// every file under it and a folder-marked entry for itself and each subfolder; a path not present here with
    /// its recorded global identity. <c>null</c> over the per-request cap.</summary>
    private async Task<List<FloSyncTombstone>?> FingerprintAsync(FloSyncFolder folder, string rel, string drive,
        DeleteEverywhereRequest req, CancellationToken ct)
    {
        var list = new List<FloSyncTombstone>();
        var full = Path.Combine(_o.SiteRoot, drive);
        if (File.Exists(full))
        {
            list.Add(await FileStoneAsync(full, rel, drive).ConfigureAwait(false));
            return list;
        }
        if (Directory.Exists(full))
        {
            // Files are cut down to their part under the folder by this prefix length. Example:
            // folder "A\B" and file "A\B\c\d.txt" give "c\d.txt".
            var root = full.TrimEnd('\\') + '\\';
            foreach (var file in FloSyncConflicts.EnumerateFiles(full))
            {
                // The check comes before adding, so exactly 50000 files pass and the 50001st
                // returns null.
                if (list.Count >= MaxFingerprintFiles)
                    return null;
                var part = file[root.Length..];
                list.Add(await FileStoneAsync(file, rel + "\\" + part, drive + "\\" + part).ConfigureAwait(false));
            }
            // the folder itself first, then every subfolder inside it
            foreach (var dir in Directory.EnumerateDirectories(full, "*", SearchOption.AllDirectories)
                         .Where(d => FloSyncConflicts.IsInsideFolder(full, d)).Prepend(full))
            {
                // The folder itself has no part past the prefix and keeps rel and drive unchanged.
                var r = dir.Length > root.Length ? dir[root.Length..] : "";
                list.Add(new(folder.Id, r.Length == 0 ? rel : rel + "\\" + r, r.Length == 0 ? drive : drive + "\\" + r,
                    true, 0, default, null, null, Now, req.Id, req.By));
            }
            return list;
        }
        (long Size, DateTime WriteUtc)? g = null;
        // With no global record, the size is -1 and the write time is default; a failed lookup is
        // treated the same way.
        if (_o.GlobalRecord is not null)
        {
            try { g = await _o.GlobalRecord(folder.Id, rel, ct).ConfigureAwait(false); } catch { }
        }
        list.Add(new(folder.Id, rel, drive, false, g is not null ? g.Value.Size : -1, g?.WriteUtc ?? default,
            null, null, Now, req.Id, req.By));
        return list;

        // A file this device has: its identity, this device's own content hash and the stored content version.
        async Task<FloSyncTombstone> FileStoneAsync(string abs, string relIn, string driveIn)
        {
            string? cv = null;
            // A failed version lookup leaves the version null rather than failing the fingerprint.
            if (_o.VersionOf is not null)
            {
                try { cv = await _o.VersionOf(folder.Id, relIn, ct).ConfigureAwait(false); } catch { }
            }
            var fi = new FileInfo(abs);
            // a placeholder whose body is not on this machine is not hashed: reading it would download it
            var needsFetch = PlaceholderDelete.IsFileWithoutData(abs);
            return new(folder.Id, relIn, driveIn, false, fi.Length, fi.LastWriteTimeUtc,
                needsFetch ? null : TombstonePass.Sha256Of(abs), cv, Now, req.Id, req.By);
        }
    }

    /// <summary>The per-request file cap.</summary>
    private const int MaxFingerprintFiles = 50000;
}
