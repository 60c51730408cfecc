using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>
    /// What a remover needs to answer a request here: this PC, the company folder, the folder list and the
    /// paths Syncthing has.
    /// </summary>
    internal ResilioRemoveContext ResilioRemoveContextNow(JsonArray? syncthingFolders)
    {
        var syncthingPaths = new List<string>();
        if (syncthingFolders != null)
        {
            // Entries that are not JSON objects are skipped. A "path" that is not a string throws
            // from GetValue and is skipped by the empty catch, so one bad folder cannot drop the
            // others.
            foreach (var folder in syncthingFolders.OfType<JsonObject>())
            {
                try
                {
                    var path = folder["path"]?.GetValue<string?>();
                    if (!string.IsNullOrEmpty(path))
                    {
                        syncthingPaths.Add(path);
                    }
                }
                catch
                {
                }
            }
        }

        IReadOnlyList<FloSyncFolder>? folders = null;
        try
        {
            var read = ReadListFile();
            // Folders stays null unless the list reads as Ok. A missing or unreadable list is
            // passed on as null rather than as an empty list.
            if (read.Status == FolderListStatus.Ok)
            {
                // the shares too: a request on a share that has already been stopped names the share in the report
                folders = read.Folders.Concat(read.Removed).ToList();
            }
        }
        catch
        {
            folders = null;
        }

        // An unknown device ID becomes "", and the stub problem lambda captures that same value,
        // so both see one ID.
        var me = MyIdForTakeover ?? "";
        return new ResilioRemoveContext
        {
            MyDeviceId = me,
            Machine = Environment.MachineName,
            UserName = _site.UserLabel,
            IsServer = _site.Kind == FloSyncSiteKind.Server,
            Root = TakeoverRoot,
            Folders = folders,
            SyncthingPaths = syncthingPaths,
            StubProblem = share => StubProblemOf(share, me),
        };
    }

    /// <summary>
    /// The calm question the stub leaves the owner with when the share cannot be removed yet
    /// (<see cref="ResilioShareRemoval.StubHolderProblem"/>).
    /// </summary>
    private string? StubProblemOf(string share, string me)
    {
        try
        {
            var reports = ResilioShareReports.ReadAll(ResilioReportFolder, DateTime.UtcNow);
            var removed = _access.RemovedPcsNow();
            // Computers marked as removed are left out, so they are never offered as holders of
            // the share.
            var devices = _deviceEntries.Values
                .Where(e => !RemovedPcs.IsRemoved(removed, e.DeviceId))
                .Select(e => (DeviceId: e.DeviceId, PcName: NameOf(e.DeviceId, e.DisplayName)))
                .ToList();
            return ResilioShareRemoval.StubHolderProblem(reports, devices, me, share);
        }
        catch (Exception ex)
        {
            // The failure comes back as the problem text itself, so the owner sees why no answer
            // could be given instead of an empty one.
            return "who else has the share could not be read (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Starts the remainder for an earlier request, at most once a minute, and only when there is a request for
    /// this PC to answer: an idle Syncthing does nothing here. The remainder runs off-thread
    /// (<see cref="RunResilioRemove"/>); a new one is not started while the last one is still running.
    /// </summary>
    private void ResilioRemoveIfDue(JsonArray? syncthingFolders)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Skips the check while the last one is under a minute old. The second test makes a
            // clock that went backwards (the last check stamped in the future) count as due, so a
            // clock change cannot stop checks for good.
            if (now - _resilioRemoveCheckedUtc < ResilioRemoveCheckEvery && now >= _resilioRemoveCheckedUtc)
            {
                return;
            }

            // Read once into a local so the running test and the start below see the same task.
            // While the last remainder is unfinished, no second one is started and the check time
            // is not moved.
            var running = _resilioRemoveTask;
            if (running != null && !running.IsCompleted)
            {
                return;
            }

            // The check time is stamped before the early returns below, so a missing remover,
            // folder or device ID is looked at again only after the next interval, not on every
            // call.
            _resilioRemoveCheckedUtc = now;
            var worker = ResilioRemover();
            var folder = ResilioRemoveFolder;
            if (worker == null || folder == null || string.IsNullOrEmpty(MyIdForTakeover))
            {
                return;
            }

            // Only a request file named for this PC starts the work. Without one, nothing is read
            // and no context is built.
            if (!File.Exists(ResilioShareRemoval.RequestFile(folder, MyIdForTakeover)))
            {
                return;
            }

            var ctx = ResilioRemoveContextNow(syncthingFolders);
            // Fire and forget: the task is only kept to test whether it has completed. A fault
            // inside it is seen by nobody here.
            _resilioRemoveTask = Task.Run(() => RunResilioRemove(worker, ctx));
        }
        catch (Exception ex)
        {
            LogOnce("a request to remove a Resilio share could not be looked at: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the remainder once, here: through the seat, and with the report carried along - the same way for
    /// the requests from the network and for the request from the page.
    /// </summary>
    internal ResilioRemoveOutcome? RunResilioRemove(ResilioRemoveWorker worker, ResilioRemoveContext ctx)
    {
        var outcome = worker.Process(ctx);
        if (outcome == null)
        {
            return null;
        }

        try
        {
            // Recorded before the republish below, and any failure of the history is swallowed, so
            // the answer is always returned.
            _history.ResilioShareAnswered(ctx.MyDeviceId, ctx.Machine, outcome);
        }
        catch
        {
            // the page-side history never fails an answer
        }

        if (outcome.Answer.State == ResilioRemoveState.Removed)
        {
            // After a removal the share list is published at once (force), not at its next turn,
            // so other sites stop listing the share.
            PublishResilioSharesIfDue(DateTime.UtcNow, force: true);
        }

        return outcome;
    }

    /// <summary>
    /// The page's hook: an answer that does not wait for the once-a-minute look. null: there is no remover
    /// here; nothing is asked.
    /// </summary>
    public ResilioRemoveOutcome? AnswerResilioRemoveNow(JsonArray? syncthingFolders = null)
    {
        // The same remover and the same RunResilioRemove as the timed path, but with no interval
        // and no running-task check.
        var worker = ResilioRemover();
        if (worker == null)
        {
            return null;
        }

        return RunResilioRemove(worker, ResilioRemoveContextNow(syncthingFolders));
    }

    /// <summary>
    /// The page's list (<see cref="IFloSyncPageSource.ResilioRemoveRows"/>): one row per share that a single
    /// computer reports, with that computer's request and answer, and one per answer still kept for a share no
    /// report lists. Reading is all it does.
    /// </summary>
    public IReadOnlyList<ResilioRemoveRow> ResilioRemoveRows()
    {
        var rows = new List<ResilioRemoveRow>();
        try
        {
            var folder = ResilioRemoveFolder;
            if (folder == null)
            {
                return rows;
            }

            var now = DateTime.UtcNow;
            var read = ReadListFile();
            var folders = read.Folders.Concat(read.Removed).ToList();
            var reports = ResilioShareReports.ReadAll(ResilioReportFolder, now);
            var server = KnownServerId();
            var removed = _access.RemovedPcsNow();
            var answers = ResilioShareRemoval.ReadAnswers(folder);
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Whether the server has sent any report at all. This decides the hint on every row
            // below, not the row itself.
            var serverListsIt = server != null
                && reports.Any(r => string.Equals(r.DeviceId, server, StringComparison.OrdinalIgnoreCase));

            // per share: only a share that exactly one computer still reports gets a row - a share that is live
            // on two computers at once cannot be taken
            foreach (var group in reports
                         .SelectMany(r => r.Shares.Select(s => (Share: s, Report: r)))
                         .GroupBy(x => x.Share, StringComparer.OrdinalIgnoreCase))
            {
                var inPlace = group
                    .Select(x => x.Report)
                    .Where(r => !RemovedPcs.IsRemoved(removed, r.DeviceId))
                    .ToList();
                // Counts only reporting computers that are not marked removed. A share with zero
                // or two or more such computers gets no row.
                if (inPlace.Count != 1)
                {
                    continue;
                }

                var report = inPlace[0];
                // A share only the server reports gets no row; the server is refused as a target
                // in SendResilioRequest too.
                if (server != null && string.Equals(report.DeviceId, server, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // folder mark set, or the takeover would not count on the share: never a row to ask about
                if (ResilioShareRemoval.NameRefusal(group.Key, folders) != null)
                {
                    continue;
                }

                var deviceId = FloSyncAccess.NormalizeDevice(report.DeviceId);

                // the remembered look / remove above a device may belong to another share (it asked about another
                // one of the shares): a row must not mix two shares' looks
                var request = ResilioShareRemoval.ReadRequest(folder, deviceId);
                var answer = answers.FirstOrDefault(a => a.DeviceId == deviceId);
                // When the request is about another share, the answer is dropped as well, even if
                // the answer names this share, because it would belong to a different look.
                if (request != null && !string.Equals(request.Share, group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    request = null;
                    answer = null;
                }

                if (answer != null && !string.Equals(answer.Share, group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    answer = null;
                }

                // until the server has sent a report of its own, "no answer" is missing data, said where the row is
                var hint = server == null ? null :
                    serverListsIt ? null :
                    "The server has not said yet whether it has “" + group.Key + "” (it needs its next update).";
                rows.Add(new ResilioRemoveRow(
                    group.Key,
                    deviceId,
                    Name(deviceId, report.Machine),
                    request,
                    answer,
                    ResilioShareRemoval.IsWaiting(request, answer, now),
                    hint));
                // The key is device ID plus share, so the kept-answer pass below does not add a
                // second row for a pair already shown.
                listed.Add(deviceId + "|" + group.Key);
            }

            // an answer that has stayed since - "looked at, can't take it" - shows above a share no report lists
            // anymore (a long-removed computer): nothing at all would be a worse picture than the old answer
            foreach (var answer in answers.Where(a => now - a.AnsweredUtc <= ResilioShareRemoval.MaxAge))
            {
                // HashSet.Add returns false for a pair already listed, whether by the report pass
                // or an earlier answer.
                if (!listed.Add(answer.DeviceId + "|" + answer.Share))
                {
                    continue;
                }

                var remembered = ResilioShareRemoval.ReadRequest(folder, answer.DeviceId);
                // A newer request on another share hides this old answer, for the same reason the
                // report rows drop mismatched looks.
                if (remembered != null && !string.Equals(remembered.Share, answer.Share, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                rows.Add(new ResilioRemoveRow(
                    answer.Share,
                    answer.DeviceId,
                    Name(answer.DeviceId, answer.Machine),
                    remembered,
                    answer,
                    ResilioShareRemoval.IsWaiting(remembered, answer, now),
                    null));
            }
        }
        catch (Exception ex)
        {
            LogOnce("the Resilio shares of the other computers could not be read: " + ex.Message);
        }

        // Sorted by share, then by PC name, both ignoring case. On a read failure the rows
        // gathered so far are still returned.
        return rows
            .OrderBy(r => r.Share, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.PcName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        string Name(string id, string fallback)
        {
            try
            {
                // A name lookup failure falls back to the reported machine name, so one bad entry
                // cannot empty the list.
                return NameOf(id, fallback);
            }
            catch
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// The page's ask to look at a PC's copy of a Resilio share ("List files"): a request the PC answers when it
    /// next looks.
    /// </summary>
    public FolderAddResult AskResilioShareLook(string share, string deviceId, string pcName, bool isOwner) =>
        SendResilioRequest(share, deviceId, pcName, isOwner, ResilioRemoveKind.Look, null, null);

    /// <summary>
    /// The page's remove ask ("Remove from this computer"): only after an answered look, and tied to that look
    /// and the hash of what was looked at, so the PC can refuse when the share has changed since.
    /// </summary>
    public FolderAddResult AskResilioShareRemove(string share, string deviceId, string pcName, bool isOwner)
    {
        var folder = ResilioRemoveFolder;
        if (folder == null)
        {
            return new FolderAddResult(false, "FloSync's company folder is not known on this PC.", null);
        }

        var kept = ResilioShareRemoval.ReadRequest(folder, deviceId);
        var answer = ResilioShareRemoval.ReadAnswers(folder)
            .FirstOrDefault(a => a.DeviceId == FloSyncAccess.NormalizeDevice(deviceId));
        // The remove must refer to the look that was answered: the kept request must be a Look,
        // and the answer must carry its ID. The answer's report hash goes with the remove, so the
        // PC can refuse when the files changed after the look.
        if (kept == null || kept.Kind != ResilioRemoveKind.Look || answer == null || answer.RequestId != kept.Id)
        {
            return new FolderAddResult(false, "Look at the files first.", null);
        }

        return SendResilioRequest(share, deviceId, pcName, isOwner, ResilioRemoveKind.Remove, kept.Id, answer.ReportHash);
    }

    /// <summary>
    /// Gives up an asked-but-unanswered look or remove on one PC.
    /// </summary>
    public FolderAddResult CancelResilioShareRequest(string deviceId, bool isOwner)
    {
        var folder = ResilioRemoveFolder;
        if (folder == null)
        {
            return new FolderAddResult(false, "FloSync's company folder is not known on this PC.", null);
        }

        var message = ResilioShareRemoval.CancelRequest(folder, deviceId, isOwner);
        return new FolderAddResult(message == null, message ?? "The request was cancelled.", null);
    }

    /// <summary>
    /// The page's request to a PC about its Resilio share: the owner and site checks, then one request file in
    /// the folder (<see cref="ResilioShareRemoval.WriteRequest"/>) for the PC to answer.
    /// </summary>
    private FolderAddResult SendResilioRequest(
        string share,
        string deviceId,
        string pcName,
        bool isOwner,
        ResilioRemoveKind kind,
        string? lookId,
        string? hash)
    {
        if (!isOwner)
        {
            return new FolderAddResult(false, "Only the owner can remove a Resilio share from a computer.", null);
        }

        if (!FloSyncFolders.CanAdd(isOwner, _site))
        {
            return new FolderAddResult(false, "This can only be done from a PC.", null);
        }

        var folder = ResilioRemoveFolder;
        if (folder == null)
        {
            return new FolderAddResult(false, "FloSync's company folder is not known on this PC.", null);
        }

        // the list as this site reads it: keeping a remove against a half-read list would name a share the list
        // no longer holds - and the flag changes what the page shows right away, until a company answer comes.
        var read = ReadListFile();
        // Missing counts as unreadable only when a good list was seen before. On a first start
        // with no list yet, requests may still be written.
        if (read.Status == FolderListStatus.Unreadable || (read.Status == FolderListStatus.Missing && _keeper.HasGoodList))
        {
            return new FolderAddResult(false, "The folder list could not be read right now. Try again in a minute.", null);
        }

        var id = FloSyncAccess.NormalizeDevice(deviceId);
        var serverId = KnownServerId();
        // Compared after normalizing the target ID, so a differently written server ID is still
        // caught.
        if (serverId != null && string.Equals(serverId, id, StringComparison.Ordinal))
        {
            return new FolderAddResult(false, "The server does not remove Resilio shares this way.", null);
        }

        var me = MyIdForTakeover ?? "";
        var request = new ResilioRemoveRequest(
            Guid.NewGuid().ToString("N"),
            kind,
            share.Trim(),
            id,
            pcName,
            _site.ActorLabel,
            FloSyncAccess.NormalizeDevice(me),
            DateTime.UtcNow,
            lookId,
            hash);
        string? error;
        try
        {
            // Both current and removed folders go in, so a request can also name a share whose
            // folder has already been stopped.
            error = ResilioShareRemoval.WriteRequest(folder, request, isOwner, read.Folders.Concat(read.Removed), DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            error = "The request could not be written: " + ex.Message;
        }

        if (error != null)
        {
            return new FolderAddResult(false, error, null);
        }

        FloSyncLog.WriteInfo("[FloSync] asked " + pcName + " to " +
            (kind == ResilioRemoveKind.Look ? "list the files of" : "remove") + " its Resilio share " + request.Share + ".");
        return new FolderAddResult(
            true,
            kind == ResilioRemoveKind.Look
                ? "Asked " + pcName + " to list the files of “" + request.Share + "”. The answer shows here when it has looked (it must be on)."
                : "Asked " + pcName + " to remove “" + request.Share + "”. It checks the files again first.",
            null);
    }

    /// <summary>
    /// Clears old identities of this computer out of the registry folder, so that other sites no longer keep rows
    /// of them: handed to the server through the outbox where this PC publishes through one, deleted otherwise.
    /// </summary>
    private void RetireOldIdentities(string myId)
    {
        // Only a client running in machine mode has old per-user identities of itself to clear.
        if (!_site.MachineMode || _site.Kind != FloSyncSiteKind.Desktop)
        {
            return;
        }

        try
        {
            if (!FloSyncSite.IsKnownRegistryFolder(_registryFolder))
            {
                return;
            }

            // The entry is built only to get the file stem for this ID and machine; its other
            // fields are placeholders.
            var stem = SyderioControlRelay.StemOf(new FloSyncDeviceEntry(myId, Environment.MachineName, _site.UserLabel, DateTime.UtcNow, null, null, false, false, null, null, null, null, null, null, null, null, 0, false, null));

            var publish = FloSyncLinks.UsesOutbox(_registryFolder, false, _site.RootFolder, myId)
                ? FloSyncLinks.PublishFolder(_registryFolder, false, _site.RootFolder, myId)
                : null;

            // Every move and temporary name of an old identity is checked here as well - the log must not say "is handed
            // to the server" if the relay itself would stop the same item two seconds later.
            foreach (var gone in FloSyncRetire.Run(
                         _registryFolder, Environment.MachineName, myId, stem, publish,
                         path => FloSyncPathGuard.IsAllowedRegistryFile(path, _site),
                         w => LogOnce("old identity of this computer: " + w)))
            {
                // Each retired path is logged once per run of the service, even when it shows up
                // on every pass.
                if (_retiredSaid.Add(gone.Path))
                {
                    // This assumes both device IDs are at least 7 characters; a shorter one throws
                    // and ends up in the catch below.
                    FloSyncLog.WriteInfo("[FloSync] " + Path.GetFileName(gone.Path) + " is an old identity of this computer (device " + gone.DeviceId[..7] + "); FloSync belongs to the computer now (device " + myId[..7] + "), so it is " + (publish != null ? "handed to the server to be deleted" : "deleted") + ".");
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce("old identities of this computer could not be looked at: " + ex.Message);
        }
    }

    /// <summary>
    /// Has Syncthing scan a file Syderio has just written, instead of waiting for its periodic scan.
    /// </summary>
    /// <remarks>
    /// One path is scanned at most once per delay - stacked writes of the same file are gathered
    /// (<see cref="_scanAfterWritePending"/>).
    /// </remarks>
    public void ScanAfterWrite(string fullPath)
    {
        if (!_running || _api == null || string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        if (IsPaused)
        {
            return;
        }

        var key = fullPath.Trim();
        // A path already waiting is skipped, so writes made during the delay share the one scan
        // that runs after it.
        if (!_scanAfterWritePending.TryAdd(key, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ScanAfterWriteDelay, _cts.Token).ConfigureAwait(false);
                // Removed before the scan starts, so a write during the scan queues a new one. The
                // finally also covers the early returns and failures.
                _scanAfterWritePending.TryRemove(key, out _);
                var api = _api;
                if (!_running || api == null)
                {
                    return;
                }

                // The folder list is fetched fresh for each scan, so folders added after start are
                // found.
                var found = FolderFor(await SyncedFoldersAsync(api, _cts.Token).ConfigureAwait(false), key);
                if (found == null)
                {
                    return;
                }

                await api.ScanAsync(found.Value.FolderId, found.Value.RelativePath, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // stopping FloSync is not an error
            }
            catch (Exception ex)
            {
                LogOnce("could not scan a file Syderio wrote: " + ex.Message);
            }
            finally
            {
                _scanAfterWritePending.TryRemove(key, out _);
            }
        });
    }

    /// <summary>
    /// The sending folders Syncthing has on this PC, as folder ID and root path.
    /// </summary>
    private async Task<IReadOnlyList<(string FolderId, string Root)>> SyncedFoldersAsync(
        SyncthingApiClient api,
        CancellationToken ct)
    {
        return (await api.GetFoldersAsync(ct).ConfigureAwait(false))
            .Where(f => f.TypeIsSending)
            .Select(f => (f.Id, f.Path))
            .ToList();
    }

    /// <summary>
    /// The pure part of <see cref="ScanAfterWrite"/>: which folder a path lies in among the given folder paths, and the
    /// path turned into Syncthing's form (forward slashes, never starting with a slash; whole folder -> ""). The most
    /// specific root wins where several count the file; a path that equals a root is no file of that folder.
    /// </summary>
    public static (string FolderId, string RelativePath)? FolderFor(
        IEnumerable<(string FolderId, string Path)> folders,
        string fullPath)
    {
        var full = Normalize(fullPath);
        (string FolderId, string RelativePath)? best = null;
        var bestLen = -1;
        foreach (var (folderId, folderPath) in folders)
        {
            var root = Normalize(folderPath);
            // The root plus a separator must be a strict prefix. A path equal to the root, or a
            // sibling such as C:\Data2 for root C:\Data, is not matched.
            if (root.Length == 0 || full.Length <= root.Length + 1
                || !full.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase)
                || root.Length <= bestLen)
            {
                continue;
            }

            bestLen = root.Length;
            best = (folderId, full[(root.Length + 1)..].Replace('\\', '/'));
        }

        return best;
    }

    /// <summary>
    /// Null becomes "" and a trailing separator is cut, so "C:/A/" and "C:\A" compare equal. A root
    /// that ends up empty is never matched.
    /// </summary>
    private static string Normalize(string? p) => (p ?? "").Trim().Replace('/', '\\').TrimEnd('\\');

    /// <summary>The server-drive label file for the registry folder (null when there is none).</summary>
    private string? ServerDriveLabelPath =>
        _serverDriveLabelFileOverride ?? ServerDriveLabelFile.FileForRegistry(_registryFolder);

    /// <summary>
    /// Where the server-drive label file is read and written instead (tests).
    /// </summary>
    public string? ServerDriveLabelFileOverride
    {
        get => _serverDriveLabelFileOverride;
        init => _serverDriveLabelFileOverride = value;
    }

    public bool ServerDriveShownAsFloDrive() => ServerDriveLabelFile.IsOn(ServerDriveLabelPath);

    public string? SetServerDriveShownAsFloDrive(bool on, bool isOwner)
    {
        if (!isOwner)
        {
            return "Only the owner can change this.";
        }

        // Only a PC writes the label file. The server reads it and renames its D: drive to match.
        if (_site.Kind != FloSyncSiteKind.Desktop)
        {
            return "This can only be changed from a PC.";
        }

        var path = ServerDriveLabelPath;
        if (path == null)
        {
            return "The company folder for FloSync is not available right now.";
        }

        try
        {
            ServerDriveLabelFile.Write(path, on, _site.ActorLabel, DateTime.UtcNow);
            FloSyncLog.WriteInfo(
                "[FloSync] the server's drive is to be shown as " + (on ? "FloDrive (its D: drive is renamed too)" : "before (its D: drive gets its old name back)") + ".");
            return null;
        }
        catch (Exception ex)
        {
            return "The setting could not be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// The paths of the folders this PC takes, for the page's "Other programs" tab; empty when they cannot be read.
    /// </summary>
    public IReadOnlyList<string> SharePathsHere()
    {
        try
        {
            return AllWanted().Select(f => FloSyncAccess.CanonPath(f.RelativePath))
                .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The name this PC has in this company, with the user and machine name as the fallback - or null while the
    /// device ID is not known.
    /// </summary>
    public string? ThisPcName()
    {
        try
        {
            var id = _myId;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            var name = NameOf(id, _site.UserLabel + " (" + Environment.MachineName + ")");
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch
        {
            return null;
        }
    }

    public SharedDiskInfo? SharedDiskNow()
    {
        try
        {
            var id = _myId;
            // Only a client with a known device ID that is not in machine mode checks for a shared
            // disk; every other case yields no warning.
            if (_site.Kind != FloSyncSiteKind.Desktop || string.IsNullOrEmpty(id)) return null;
            if (_site.MachineMode) return null;
            return SharedDiskFor(id, DateTime.UtcNow);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The shared disk for this device ID: read from the registry, and kept for <see cref="SharedDiskLookEvery"/>
    /// before it is looked at again.
    /// </summary>
    public SharedDiskInfo? SharedDiskFor(string myId, DateTime nowUtc)
    {
        lock (_sharedDiskLock)
        {
            // The cached answer counts only for the same ID and within the interval. A clock that
            // went backwards forces a fresh read.
            if (string.Equals(_sharedDiskFor, myId, StringComparison.Ordinal)
                && nowUtc >= _sharedDiskLookedUtc
                && nowUtc - _sharedDiskLookedUtc < SharedDiskLookEvery)
            {
                return _sharedDisk;
            }

            var candidates = FloSyncRegistry.ReadAll(_registryFolder, null, nowUtc);
            _sharedDisk = SharedDiskGuard.Find(candidates, Environment.MachineName, myId, nowUtc);
            _sharedDiskFor = myId;
            _sharedDiskLookedUtc = nowUtc;
            return _sharedDisk;
        }
    }

    /// <summary>
    /// After a folder dropped out of the list: its placeholders on this PC are paused (when the disk is shared) or
    /// removed, and - only when the folder was stopped and the disk is not shared - its files are cleaned away
    /// everywhere (<see cref="AccessStopClean"/>).
    /// </summary>
    public void AfterFolderLeftTheList(string folderId, string folderPath, string stopRel, bool stopped, SharedDiskInfo? shared)
    {
        // Shared-disk info counts only for a stopped folder. A folder that merely left the list is
        // never treated as shared.
        var safe = stopped ? shared : null;
        // Surveyed before the placeholders are removed below, so the clean-up works from what
        // existed before.
        var survey = stopped && safe == null
            ? AccessStopClean.Survey(_site.RootFolder, stopRel, _accessFolders)
            : StopSurvey.None;

        // The "default" folder's placeholders are never paused or removed here.
        if (folderId != "default")
        {
            try
            {
                if (safe != null)
                {
                    _inPlace?.PauseFolder(folderId);
                }
                else
                {
                    // The path is passed on only when it lies under the site root; otherwise the
                    // placeholders are dropped without a path.
                    _inPlace?.FolderRemoved(folderId, folderPath != null && folderPath.StartsWith(_site.RootFolder + @"\", StringComparison.OrdinalIgnoreCase) ? folderPath : null);
                }
            }
            catch (Exception ex)
            {
                LogOnce("placeholders of " + folderId + " could not be stopped cleanly: " + ex.Message);
            }
        }

        // On a shared disk nothing is deleted anywhere. Only the note that the folder was not
        // cleared is logged.
        if (stopped && safe != null)
        {
            LogOnce(SharedDiskGuard.NotClearedText(stopRel, safe));
            return;
        }

        if (stopped)
        {
            var outcome = AccessStopClean.Run(_site.RootFolder, stopRel, _accessFolders, survey);
            FloSyncLog.WriteInfo("[FloSync] stopped syncing everywhere: " + stopRel + " (" + outcome.Message + ").");
        }
    }

    private string? SharedDiskWarningText()
    {
        try
        {
            var shared = SharedDiskNow();
            return shared == null ? null : SharedDiskGuard.PageLine(shared);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The last move report of the Resilio coexistence on this PC, for the page's banner - null when there is none.
    /// </summary>
    public SyderioMoveReport? LastMoveReport => _lastMoveReport;

    /// <summary>
    /// The built-in folder IDs published from this PC - none unless the system folder is on.
    /// </summary>
    private IEnumerable<string> SystemFolderIds() =>
        _systemFolderOn ? SyderioSystemLayout.BuiltInFolderIds : Array.Empty<string>();
}
