/*
 * Handles the server-side Deleted Items box, delete-everywhere requests and tombstones, device and
 * link-file views, and folder status text, mostly by reading and writing files in a shared folder
 * next to the site's list file. Restore, keep-days and delete-everywhere calls from the UI only
 * write request or settings files there and record history. The sync loop calls RunTombstonesAsync
 * per folder, then WriteKeptReport to publish what was kept. RunDeleteEverywhereAsync runs the
 * requests on a server site and refreshes the tombstones once any succeed. Errors are mostly
 * turned into messages, fallbacks or LogOnce entries instead of being thrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    public DeletedBox? Box
    {
        get
        {
            return _box;
        }
    }

    /// <summary>
    /// Recomputed on every read from the override or the site's list file. Any exception or missing
    /// path gives null, which callers either pass on or treat as "no shared folder".
    /// </summary>
    private string? SharedFolder
    {
        get
        {
            try
            {
                string? path = _listFileOverride ?? FloSyncFolders.FileFor(_site);
                return path == null ? null : Path.GetDirectoryName(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// No worker means nothing to check. A failure is logged once and never stops the caller.
    /// </summary>
    private void RunDeletedBox()
    {
        if (_boxWorker == null)
        {
            return;
        }
        try
        {
            _boxWorker.Run();
        }
        catch (Exception ex)
        {
            LogOnce($"FloDrive Deleted Items could not be checked: {ex.Message}");
        }
    }

    /// <summary>
    /// Matches on the tomb's relative path when a tomb is given, else on rel, both canonicalised.
    /// It takes the first "folder-removed" or "deleted-for-everyone" event among history entries
    /// read with a limit of 2000, comparing paths case-insensitively. A history read error is
    /// swallowed and falls through to the fallback.
    /// </summary>
    private string DeletedByOf(string folderId, string rel, FloSyncFolder? tomb)
    {
        try
        {
            string path = FloSyncAccess.CanonPath(tomb?.RelativePath ?? rel);
            var hit = FloSyncHistory.ReadAll(HistoryFolderNow(), 2000).FirstOrDefault(e => (e.Kind == "folder-removed" || e.Kind == "deleted-for-everyone") && string.Equals(FloSyncAccess.CanonPath(e.FolderPath), path, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                return NameOnly(hit.By);
            }
        }
        catch { }
        // Only "sub-" tombs use CreatedBy, cut before " (". For example "user1 (PC-7)" gives
        // "user1", and a value starting with " (" is kept whole because cut is 0.
        if (tomb != null && tomb.Id.StartsWith("sub-", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(tomb.CreatedBy))
        {
            string who = tomb.CreatedBy.Trim();
            int cut = who.IndexOf(" (", StringComparison.Ordinal);
            return cut <= 0 ? who : who.Substring(0, cut);
        }
        return "someone";
    }

    /// <summary>
    /// Takes the first non-empty of PersonName, Login and WindowsUser, else "someone".
    /// </summary>
    internal static string NameOnly(FloSyncActor a)
    {
        return a.PersonName.Length > 0 ? a.PersonName : (a.Login.Length > 0 ? a.Login : (a.WindowsUser.Length > 0 ? a.WindowsUser : "someone"));
    }

    private string HistoryFolderNow()
    {
        return _history.Writer.Folder;
    }

    /// <summary>
    /// Any read failure becomes the Unreadable listing, which RequestRestore treats as not Ok.
    /// </summary>
    public DeletedBoxListing DeletedFolders()
    {
        try
        {
            return DeletedBoxSettings.WithOwnersKeep(DeletedBoxShared.Read(SharedFolder), SharedFolder);
        }
        catch (Exception)
        {
            return DeletedBoxListing.Unreadable;
        }
    }

    /// <summary>
    /// On failure the set is empty, so no restore is reported as waiting.
    /// </summary>
    public IReadOnlySet<string> RestoresWaiting()
    {
        try
        {
            return DeletedBoxShared.WaitingEntryIds(SharedFolder);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns null on success, or a message for the user. The checks run in order: owner, readable
    /// listing, entry present (exact Id match), then DeletedBoxText's refusal, told whether a
    /// restore is already waiting. History and the log are written only after the request file was
    /// written without error.
    /// </summary>
    public string? RequestRestore(string entryId, bool isOwner)
    {
        if (!isOwner)
        {
            return "Only an admin or the owner can make changes.";
        }
        DeletedBoxListing box = DeletedFolders();
        if (box.Status != DeletedBoxListingStatus.Ok)
        {
            return "The server's FloDrive Deleted Items could not be read right now. Try again in a minute.";
        }
        DeletedBoxListedEntry? entry = box.Folders.FirstOrDefault(f => f.Id == entryId);
        if (entry == null)
        {
            return "That folder is no longer in the server's FloDrive Deleted Items.";
        }
        string? refusal = DeletedBoxText.RestoreRefusal(entry, RestoresWaiting().Contains(entryId));
        if (refusal != null)
        {
            return refusal;
        }
        string? error;
        error = DeletedBoxShared.WriteRequest(SharedFolder, entryId, CurrentActor(), DateTime.UtcNow, out string? _);
        if (error != null)
        {
            return error;
        }
        _history.DeletedBoxRestoreAsked(entry);
        FloSyncLog.WriteInfo($"[FloSync] restore of {entry.Name} ({entry.RelativePath}) from the server's FloDrive Deleted Items asked from {Environment.MachineName}.");
        return null;
    }

    /// <summary>
    /// Days are passed to DeletedBoxSettings unchecked here. History and the log are updated only
    /// when the write returns no error.
    /// </summary>
    public string? SetDeletedKeepDays(int days, bool isOwner)
    {
        if (!isOwner)
        {
            return "Only an admin or the owner can make changes.";
        }
        string? error = DeletedBoxSettings.Write(SharedFolder, days, FloSyncHistory.Who(CurrentActor()), DateTime.UtcNow);
        if (error != null)
        {
            return error;
        }
        _history.DeletedKeepDaysChanged(days);
        FloSyncLog.WriteInfo($"[FloSync] FloDrive Deleted Items keeps deleted folders {days} days (set from {Environment.MachineName}).");
        return null;
    }

    /// <summary>
    /// A null read keeps the previous list, so an unreadable store does not clear known tombstones.
    /// Otherwise the field and the registry are both replaced.
    /// </summary>
    private void RefreshTombstones()
    {
        List<FloSyncTombstone>? list = DeleteEverywhereStore.ReadTombstones(SharedFolder);
        if (list == null)
        {
            return;
        }
        _tombstones = list;
        FloSyncTombstoneRegistry.Set(list);
    }

    /// <summary>
    /// The pass is built once and cached in _tombPass, so the api captured on the first call serves
    /// all later calls. The first delegate says whether the file still exists globally. It returns
    /// false when there is no global record or it is marked deleted, true when the flag is absent
    /// or false, and null when the flag can't be read. The other two delegates delete and rescan
    /// the path.
    /// </summary>
    private TombstonePass PassFor(SyncthingApiClient api)
    {
        return _tombPass ?? (_tombPass = new TombstonePass(async (folderId, rel, ct) =>
        {
            JsonObject? obj = (await api.GetFileInfoAsync(folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(continueOnCapturedContext: false))?["global"] as JsonObject;
            if (obj == null)
            {
                return false;
            }
            try
            {
                return obj["deleted"]?.GetValue<bool>() != true;
            }
            catch
            {
                return null;
            }
        }, async (folderId, rel, ct) => await api.FloSyncDeleteAsync(folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(continueOnCapturedContext: false), async (folderId, rel, ct) => await api.ScanAsync(folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(continueOnCapturedContext: false)));
    }

    /// <summary>
    /// No tombstones for this folder clears its kept entries. When not healthy, the previous kept
    /// result stays as it is. Only cancellation from our own token is rethrown; any other failure
    /// is logged once and leaves the old result.
    /// </summary>
    private async Task RunTombstonesAsync(SyncthingApiClient api, FloSyncFolder entry, string folderPath, CancellationToken ct)
    {
        IReadOnlyList<FloSyncTombstone> list = SubFolderTombstones.ForEntry(_tombstones, entry);
        if (list.Count == 0)
        {
            _keptByFolder.TryRemove(entry.Id, out _);
            return;
        }
        if (!SafeHealthy())
        {
            return;
        }
        try
        {
            // The identity comes from NameOf with this device's id, or "" when unknown, and the
            // fallback "UserLabel (MachineName)".
            TombstonePassResult result = await PassFor(api).RunAsync(entry, folderPath, list, NameOf(_myId ?? "", _site.UserLabel + " (" + Environment.MachineName + ")"), ct).ConfigureAwait(continueOnCapturedContext: false);
            _keptByFolder[entry.Id] = result.Kept;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) { LogOnce($"deleted-everywhere check of {entry.Name} failed: {ex.Message}"); }
    }

    /// <summary>
    /// All folders' kept items are flattened and sorted case-insensitively by DrivePath. The
    /// newline-joined paths form the change key, so changes in other fields of the same paths don't
    /// trigger a write. The key is stored only after a successful write, so a failed write is tried
    /// again on the next call.
    /// </summary>
    private void WriteKeptReport()
    {
        string? shared = SharedFolder;
        if (shared == null)
        {
            return;
        }
        List<TombstoneKept> kept = _keptByFolder.Values.SelectMany(x => x).OrderBy(k => k.DrivePath, StringComparer.OrdinalIgnoreCase).ToList();
        string key = string.Join("\n", kept.Select(k => k.DrivePath));
        if (key == _lastKeptKey)
        {
            return;
        }
        try
        {
            DeleteEverywhereStore.WriteReport(shared, Environment.MachineName, _site.UserLabel, kept);
            _lastKeptKey = key;
        }
        catch (Exception ex)
        {
            LogOnce($"deleted-everywhere report could not be written: {ex.Message}");
        }
    }

    /// <summary>
    /// Without a device id there is nothing to publish. Ids are upper-cased. Peers exclude this PC
    /// and invalid ids, and each count falls back to 0 when _ownCounts has no entry for the peer.
    /// The counts timestamp is null when no counts exist.
    /// </summary>
    private FloSyncLinkFile? OwnLinkFile(List<FloSyncDeviceView> devices, DateTime now)
    {
        if (string.IsNullOrEmpty(_myId))
        {
            return null;
        }
        string myId = _myId.ToUpperInvariant();
        string machine = Environment.MachineName;
        string user = _site.UserLabel;
        DateTime updated = now;
        List<FloSyncLinkPeer> peers = (from d in devices
                                       where !d.IsThisPc && FloSyncRegistry.IsValidDeviceId(d.DeviceId)
                                       select new FloSyncLinkPeer(d.DeviceId.ToUpperInvariant(), d.Connected, d.InBytesPerSec, d.OutBytesPerSec, _ownCounts.TryGetValue(d.DeviceId, out LinkCount c) ? c.Files : 0L, _ownCounts.TryGetValue(d.DeviceId, out c) ? c.Bytes : 0L, _ownCounts.TryGetValue(d.DeviceId, out c) ? c.BatchFiles : 0L, _ownCounts.TryGetValue(d.DeviceId, out c) ? c.BatchBytes : 0L)).ToList();
        return new FloSyncLinkFile(myId, machine, user, updated, peers, _ownCounts.Count <= 0 ? ((DateTime?)null) : new DateTime?(_ownCountsUtc), OwnHoldMark(), null);
    }

    /// <summary>
    /// The registry entry is matched by dictionary lookup and the link file by a case-insensitive
    /// id. Last seen is the newer of their UpdatedUtc values, or now when connected. Machine and
    /// user prefer the registry. Keep-all is set by either the registry flag or a keep mark. The
    /// hold mark is chosen by FloSyncHoldMark.Latest from both sources.
    /// </summary>
    private FloSyncDeviceView MakeDevice(string id, string fallbackName, bool connected, double rin, double rout, List<FloSyncLinkFile> linkFiles, bool inRegistry)
    {
        _deviceEntries.TryGetValue(id, out var reg);
        FloSyncLinkFile? link = linkFiles.FirstOrDefault(f => string.Equals(f.DeviceId, id, StringComparison.OrdinalIgnoreCase));
        DateTime? linkSeen = link?.UpdatedUtc;
        if (reg != null && (!linkSeen.HasValue || reg.UpdatedUtc > linkSeen.Value))
        {
            linkSeen = reg.UpdatedUtc;
        }
        string? custom = FloSyncNames.CustomName(_names, id);
        return new FloSyncDeviceView(id, custom ?? fallbackName, IsThisPc: false, connected, rin, rout, reg?.Machine ?? link?.Machine ?? "", reg?.UserName ?? link?.UserName ?? "", connected ? DateTime.UtcNow : linkSeen, inRegistry, custom, (reg?.KeepAll == true || FloSyncKeepAll.IsMarked(_keepMarks, id)), reg?.AppVersion, reg?.AppKind, reg?.AppVersionSinceUtc, reg?.Locks, reg?.DriveEncryption, reg?.Load, reg?.Problems, FloSyncHoldMark.Latest(reg?.UpdatedUtc, reg?.Hold, link?.UpdatedUtc, link?.Hold, DateTime.UtcNow));
    }

    /// <summary>
    /// Returns null when there is no on-demand host. "Connected" is true if any cloud copy reports
    /// ConnectedHere; a cloud that throws is skipped. An unreadable setting counts as not keeping
    /// all files, and missing counts become 0.
    /// </summary>
    private OnDemandSnapshot? BuildOnDemandSnapshot(JsonObject? st)
    {
        OnDemandHost? host = _onDemand;
        if (host == null)
        {
            return null;
        }
        bool connected = false;
        foreach (CloudCopyService cloud in _cloud)
        {
            try
            {
                if (cloud.ConnectedHere)
                {
                    connected = true;
                }
            }
            catch
            {
            }
        }
        bool keepSaved = false;
        try
        {
            keepSaved = _settings().KeepAllFiles;
        }
        catch
        {
        }
        long localFiles = st?["localFiles"]?.GetValue<long>() ?? 0L;
        long globalFiles = st?["globalFiles"]?.GetValue<long>() ?? 0L;
        return new OnDemandSnapshot(host.Mode, host.StatusText, localFiles, globalFiles, keepSaved, connected);
    }

    /// <summary>
    /// Percent defaults to 100 and is only computed when globalBytes &gt; 0. For example, 200
    /// global and 50 needed bytes gives 75.0, so "idle" reads "Waiting for other PCs (75%)". A
    /// non-blank error wins over any state. An empty state counts as paused, and unknown states are
    /// returned as they are.
    /// </summary>
    public static string DescribeFolder(JsonObject? st, out double percent)
    {
        percent = 100.0;
        if (st == null)
        {
            return "Not configured yet";
        }
        string state = st["state"]?.GetValue<string>() ?? "";
        string? error = st["error"]?.GetValue<string>();
        long globalBytes = st["globalBytes"]?.GetValue<long>() ?? 0L;
        long need = st["needBytes"]?.GetValue<long>() ?? 0L;
        if (globalBytes > 0)
        {
            percent = Math.Round(100.0 * (double)(globalBytes - need) / (double)globalBytes, 1);
        }
        if (!string.IsNullOrWhiteSpace(error))
        {
            return "Error: " + error;
        }
        string result;
        switch (state)
        {
            case "idle":
                result = need == 0 ? "Up to date" : $"Waiting for other PCs ({percent:0}%)";
                break;
            case "syncing":
            case "sync-preparing":
            case "sync-waiting":
                result = $"Syncing {percent:0}%";
                break;
            case "scan-waiting":
            case "scanning":
                result = "Scanning";
                break;
            case "error":
                result = "Error";
                break;
            case "paused":
            case "":
                result = "Paused";
                break;
            default:
                result = state;
                break;
        }
        return result;
    }

    /// <summary>
    /// Cancellation comes first so running loops stop before their resources go. Each dispose is
    /// wrapped so one failure doesn't skip the rest. The reports flag is reset only if this
    /// instance set it.
    /// </summary>
    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _fetch?.Dispose(); } catch { }
        foreach (CloudCopyService cloud2 in _cloud)
        {
            try
            {
                cloud2.Dispose();
            }
            catch
            {
            }
        }
        try { _personal?.Dispose(); } catch { }
        try { _onDemand?.Dispose(); } catch { }
        try { _pump?.Dispose(); } catch { }
        try { _inPlace?.Dispose(); } catch { }
        try { _host?.Dispose(); } catch { }
        try { _api?.Dispose(); } catch { }
        try { _load.Dispose(); } catch { }
        if (_setReportsLinked)
        {
            SyderioDataLocations.ReportsSentToServerHere = false;
        }
    }

    /// <summary>
    /// Runs only on a server site with a shared folder.
    /// </summary>
    private async Task RunDeleteEverywhereAsync(SyncthingApiClient api, CancellationToken ct)
    {
        if (_site.Kind != FloSyncSiteKind.Server || SharedFolder == null)
        {
            return;
        }
        try
        {
            var execOptions = new DeleteEverywhereExecutorOptions();
            execOptions.SharedFolder = SharedFolder;
            execOptions.SiteRoot = _site.RootFolder;
            // Null, rather than an empty list, tells the executor that the folder list isn't known
            // to be good yet.
            execOptions.CompanyFolders = delegate
            {
                if (!_keeper.HasGoodList)
                {
                    return null;
                }
                IReadOnlyList<FloSyncFolder> folders = _accessFolders ?? Array.Empty<FloSyncFolder>();
                return FloSyncFolders.CompanyFolders(folders);
            };
            execOptions.Clouds = () => _cloud.Cast<ICloudDeleter>().ToList();
            execOptions.Signer = _controlSigner;
            DeletedBox? box = _box;
            // The box is read once, so a missing box gives no move delegate for this whole run.
            execOptions.MoveToBox = box == null ? null : (Func<string, DeletedBoxItem, DeletedBoxResult>?)((string full, DeletedBoxItem item) => box.MoveIn(full, item));
            execOptions.Scan = async (id, rel, c) =>
            {
                await api.ScanAsync(id, InPlaceNames.ToApiPath(rel), c).ConfigureAwait(continueOnCapturedContext: false);
            };
            // The version is handed over as raw JSON text, or null when there is no global record.
            execOptions.VersionOf = async (id, rel, c) => (await api.GetFileInfoAsync(id, InPlaceNames.ToApiPath(rel), c).ConfigureAwait(continueOnCapturedContext: false))?["global"] is JsonObject obj ? obj["version"]?.ToJsonString() : null;
            // Gives size and parsed modified time, or null when the record is missing or its size
            // can't be read.
            execOptions.GlobalRecord = async (id, rel, c) =>
            {
                JsonObject? obj = (await api.GetFileInfoAsync(id, InPlaceNames.ToApiPath(rel), c).ConfigureAwait(continueOnCapturedContext: false))?["global"] as JsonObject;
                if (obj == null)
                {
                    return null;
                }
                try
                {
                    return (obj["size"]!.GetValue<long>(), InPlaceNames.ParseTime(obj["modified"]?.GetValue<string>()));
                }
                catch
                {
                    return null;
                }
            };
            // Tombstones are re-read only when at least one request finished with State "done".
            if ((from d in await new DeleteEverywhereExecutor(execOptions).RunAsync(ct).ConfigureAwait(continueOnCapturedContext: false)
                 where d.State == "done"
                 select d).Any())
            {
                RefreshTombstones();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogOnce($"delete everywhere could not be done: {ex.Message}");
        }
    }

    /// <summary>
    /// A null _inPlace makes the lifted result null, and "?? true" then gives the message. So the
    /// message is returned both when there is no in-place host and when RequestRepair returns
    /// false.
    /// </summary>
    public string? RequestPlaceholderRepair(string folderId)
    {
        if (!_inPlace?.RequestRepair(folderId) ?? true)
        {
            return "This folder has no placeholders on this computer.";
        }
        return null;
    }

    /// <summary>
    /// Both a missing in-place host and a failure give an empty list.
    /// </summary>
    public IReadOnlyList<(string Path, int Retries, string Reason)> PlaceholderRepairProblems(string folderId)
    {
        try
        {
            return _inPlace?.RepairProblemsOf(folderId) ?? Array.Empty<(string, int, string)>();
        }
        catch
        {
            return Array.Empty<(string, int, string)>();
        }
    }

    /// <summary>
    /// Both a missing in-place host and a failure report None.
    /// </summary>
    public PlaceholderHealth PlaceholderHealthOf(string folderId)
    {
        try
        {
            return _inPlace?.HealthOf(folderId) ?? PlaceholderHealth.None;
        }
        catch
        {
            return PlaceholderHealth.None;
        }
    }

    public (long Files, long Bytes) MeasureDeleteEverywhere(IReadOnlyList<string> drivePaths)
    {
        return DeleteEverywherePlanner.Measure(FloSyncAccess.RootOf(_site), drivePaths);
    }

    /// <summary>
    /// Null means the path lies in a company folder; otherwise it returns FolderOf's reason, or an
    /// exception's message.
    /// </summary>
    public string? DeleteEverywhereRefusal(string drivePath)
    {
        string? refusal;
        try
        {
            IReadOnlyList<FloSyncFolder> folders = AllCompanyFolders();
            return DeleteEverywherePlanner.FolderOf(drivePath, folders, out _, out var why) == null ? why : null;
        }
        catch (Exception ex)
        {
            refusal = ex.Message;
        }
        return refusal;
    }

    /// <summary>
    /// Checks run in order: manager, non-empty selection, then each path's refusal, where the first
    /// one found is returned with a period added. The size check refuses only more than 50,000
    /// files, so exactly 50,000 is accepted. The request id is the first 16 hex digits of a new
    /// GUID, and the paths are stored canonicalised.
    /// </summary>
    public string? RequestDeleteEverywhere(IReadOnlyList<string> drivePaths, bool isManager)
    {
        if (!isManager)
        {
            return "Only the owner or an admin can delete files everywhere.";
        }
        if (drivePaths.Count == 0)
        {
            return "Nothing was chosen.";
        }
        foreach (string one in drivePaths)
        {
            string? why = DeleteEverywhereRefusal(one);
            if (why != null)
            {
                return why + ".";
            }
        }
        (long files, long bytes) = MeasureDeleteEverywhere(drivePaths);
        if (files > 50000)
        {
            return $"That is more than {50000.ToString("N0", CultureInfo.InvariantCulture)} files. Use “Delete for everyone” on a folder of the list.";
        }
        DeleteEverywhereRequest request = new DeleteEverywhereRequest(Guid.NewGuid().ToString("N").Substring(0, 16), drivePaths.Select(FloSyncAccess.CanonPath).ToList(), FloSyncHistory.Who(CurrentActor()), Environment.MachineName, DateTime.UtcNow, files, bytes);
        string? error = DeleteEverywhereStore.WriteRequest(SharedFolder, request);
        if (error != null)
        {
            return error;
        }
        FloSyncLog.WriteInfo($"[FloSync] delete everywhere asked from {Environment.MachineName}: {string.Join(", ", request.Paths)} ({files} files).");
        return null;
    }

    /// <summary>
    /// Any read failure returns both lists empty.
    /// </summary>
    public (IReadOnlyList<(DeleteEverywhereRequest Request, DeleteEverywhereResult Result)> Results, IReadOnlyList<TombstoneKept> Kept) DeleteEverywhereStatus()
    {
        try
        {
            return (Results: DeleteEverywhereStore.ReadAll(SharedFolder), Kept: DeleteEverywhereStore.ReadReports(SharedFolder));
        }
        catch
        {
            return (Results: Array.Empty<(DeleteEverywhereRequest, DeleteEverywhereResult)>(), Kept: Array.Empty<TombstoneKept>());
        }
    }

    /// <summary>
    /// Only a server site without a list-file override writes diagnostics, and never while the
    /// previous write is still running. _diagLastUtc is set before the write starts, so a failing
    /// write still waits for the next due time. The id and name pairs are made distinct before the
    /// write is handed to the thread pool with the caller's token.
    /// </summary>
    private void DiagnosticsTick(CancellationToken ct)
    {
        try
        {
            if (_site.Kind != FloSyncSiteKind.Server || _listFileOverride != null)
            {
                return;
            }
            Task? write = _diagWrite;
            if (write != null && !write.IsCompleted)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            if (!FloSyncServerDiagnostics.IsDue(now, _diagLastUtc))
            {
                return;
            }
            SyncthingHost? host = _host;
            string? parent = _site.AccessStateFolder;
            if (!_running || host == null || parent == null)
            {
                return;
            }
            _diagLastUtc = now;
            List<(string Id, string Name)> known = (from f in AllWanted()
                                                    select (f.Id, f.Name)).Distinct().ToList();
            _diagWrite = Task.Run(() => WriteDiagnosticsAsync(host.BaseUrl, host.ApiKey, _site.HomeFolder, Path.Combine(parent, "diagnostics"), known, ct));
        }
        catch (Exception ex)
        {
            DiagWarnOnce(ex.Message);
        }
    }
}
