using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>
    /// Writes the diagnostics snapshot: the engine's version, each folder's status and errors, the
    /// files in the engine's home and the end of its log. The engine gets a time budget, and what
    /// it did not answer in time is said in the snapshot. Never throws; a failure is warned about once.
    /// </summary>
    private async Task WriteDiagnosticsAsync(string baseUrl, string apiKey, string home, string dir,
        List<(string Id, string Label)> known, CancellationToken ct)
    {
        try
        {
            string version = null;
            string apiProblem = null;
            var folders = new List<FloSyncDiagFolder>();
            // The budget is linked to ct, so the caller's cancellation still ends the run; the
            // budget's own expiry only cuts the engine questions short.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(FloSyncServerDiagnostics.EngineTimeBudget);
            var bt = budget.Token;
            using (var api = new SyncthingApiClient(baseUrl, apiKey, null, null, TimeSpan.FromSeconds(30)))
            {
                try
                {
                    var versionInfo = await api.GetVersionAsync(bt).ConfigureAwait(false);
                    version = versionInfo?["version"]?.ToString();
                    var longVersion = versionInfo?["longVersion"];
                    if (longVersion is not null)
                        version = version + " (" + longVersion.ToString() + ")";

                    // The engine's own folder list first, else the folders this run knows.
                    var list = new List<(string Id, string Label)>();
                    var config = await api.GetConfigAsync(bt).ConfigureAwait(false);
                    if (config?["folders"] is JsonArray configured)
                    {
                        foreach (var folder in configured.OfType<JsonObject>())
                        {
                            var id = folder["id"]?.ToString();
                            if (!string.IsNullOrEmpty(id))
                                list.Add((id, folder["label"]?.ToString() ?? ""));
                        }
                    }
                    // When the engine lists no folders, or its config could not be read, the
                    // folders this run knows are reported instead.
                    if (list.Count == 0)
                        list = known.ToList();

                    foreach (var (id, label) in list)
                    {
                        // A caller's cancellation ends the run without writing a snapshot; the
                        // budget running out only marks the remaining folders as not asked.
                        if (ct.IsCancellationRequested)
                            return;
                        if (bt.IsCancellationRequested)
                        {
                            folders.Add(new FloSyncDiagFolder(id, label, null, null, "not asked, the engine was too busy to answer in time"));
                            continue;
                        }
                        JsonObject status = null;
                        JsonObject errors = null;
                        string problem = null;
                        try { status = await api.GetFolderStatusAsync(id, bt, true).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                        catch (Exception ex) { problem = ex.Message; }
                        try { errors = await api.GetFolderErrorsAsync(id, 20, bt).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                        catch (Exception ex) { problem ??= "errors: " + ex.Message; }
                        folders.Add(new FloSyncDiagFolder(id, label, status, errors, problem));
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException)
                {
                    apiProblem = "the engine did not answer within " + FloSyncServerDiagnostics.EngineTimeBudget.TotalSeconds
                        + " seconds (it is busy); below is what it answered in time";
                }
                catch (Exception ex)
                {
                    apiProblem = ex.Message;
                }
                // Covers the case where the budget ran out between questions, so no exception was
                // thrown but some folders were not asked.
                if (apiProblem is null && bt.IsCancellationRequested && !ct.IsCancellationRequested)
                    apiProblem = "the engine did not answer every question within " + FloSyncServerDiagnostics.EngineTimeBudget.TotalSeconds
                        + " seconds (it is busy)";
            }

            var files = new List<FloSyncDiagFile>();
            string filesProblem = null;
            try { files = FloSyncServerDiagnostics.ListHomeFiles(home); }
            catch (Exception ex) { filesProblem = ex.Message; }

            var logLines = new List<string>();
            string logProblem = null;
            try
            {
                var log = Path.Combine(home, "syncthing.log");
                if (File.Exists(log))
                    logLines = FloSyncServerDiagnostics.ReadLastLines(log, 400, out _, 2L * 1024 * 1024);
                else
                    logProblem = "there is no syncthing.log";
            }
            catch (Exception ex) { logProblem = ex.Message; }

            var text = FloSyncServerDiagnostics.BuildText(DateTime.UtcNow, version, apiProblem, folders, files, logLines, filesProblem, logProblem);
            // The folder is made only once per run, and only after a success, so a failure is
            // tried again on the next write.
            if (!_diagFolderReady)
            {
                FloSyncServerDiagnostics.EnsureFolder(dir);
                _diagFolderReady = true;
            }
            FloSyncServerDiagnostics.WriteAtomically(dir, text);
        }
        catch (Exception ex)
        {
            // Any failure, including one from writing the file, ends here; the snapshot is then
            // skipped for this turn.
            DiagWarnOnce(ex.Message);
        }
    }

    /// <summary>Warns that the diagnostics snapshot could not be written, once per run.</summary>
    private void DiagWarnOnce(string message)
    {
        if (_diagWarned)
            return;
        _diagWarned = true;
        FloSyncLog.WriteWarn("[FloSync] could not write the diagnostics snapshot: " + message);
    }

    private ResilioLogTail LogTail()
    {
        // The tail is made once per run, even when it comes out null, so a missing folder is not
        // looked for again.
        if (_logTailMade)
            return _logTail;
        _logTailMade = true;
        // The folder named in this PC's own settings, else Resilio's default one, but only when
        // no root folder is set.
        var folder = _takeoverOptions?.ResilioLogFolder
            ?? (_takeoverOptions?.RootFolder is null ? ResilioLogTail.DefaultFolder() : null);
        _logTail = folder is null ? null : new ResilioLogTail(folder);
        return _logTail;
    }

    /// <summary>The whole of this machine's own record, as the device page reads it.</summary>
    public IReadOnlyList<EmptyFolderFileFinding> EmptyFolderFindings { get; private set; } = Array.Empty<EmptyFolderFileFinding>();

    /// <summary>Full checks run since this service started.</summary>
    public int EmptyFolderChecks { get; private set; }

    /// <summary>
    /// Whether this machine counts as the server for the check: the takeover settings say so,
    /// else the site's kind decides.
    /// </summary>
    private bool IsServerForEmptyCheck
    {
        get
        {
            if (_takeoverOptions?.ServerSite is { } decided)
                return decided;
            return _site.Kind == FloSyncSiteKind.Server;
        }
    }

    /// <summary>
    /// Runs the check for empty files where a folder should be when it is due: a full check when
    /// the device page asked for one or the last one is old enough, else only the new lines of
    /// Resilio's log. False when nothing was due or a check is already running.
    /// </summary>
    public bool EmptyFolderFilesCheckIfDue(DateTime nowUtc, bool wait = false)
    {
        var seen = EmptyFolderFiles.RequestCount;
        // The request counter is compared with the last one a full check took up; any difference,
        // not only a rise, counts as the device page asking for a full check.
        var requestSeen = seen != Interlocked.Read(ref _emptySeenRequests);
        // A clock set back (now earlier than the last check) also forces a full check, so a
        // backwards jump never holds checks off until the old time comes round again.
        var full = requestSeen
            || _emptyCheckUtc == DateTime.MinValue
            || nowUtc < _emptyCheckUtc
            || nowUtc - _emptyCheckUtc >= EmptyFolderFiles.CheckEvery;
        // The log-only pass is checked only when no full check is due; a full check reads the log
        // as well.
        var lineOnly = !full
            && (_logCheckUtc == DateTime.MinValue
                || nowUtc < _logCheckUtc
                || nowUtc - _logCheckUtc >= ResilioLogCheckEvery);
        if (!full && !lineOnly)
            return false;
        // Only one check runs at a time; a second caller gets false rather than waiting. The flag
        // is cleared in RunCheck's finally, so a check that throws still frees it.
        if (Interlocked.CompareExchange(ref _emptyRunning, 1, 0) != 0)
            return false;
        // Remembered up front, so a check that fails part way through is not retried at once.
        if (full)
        {
            // The request count is stored as it was read at the start, so a request that arrives
            // while this check runs still differs next time and gets its own full check.
            Interlocked.Exchange(ref _emptySeenRequests, seen);
            _emptyCheckUtc = nowUtc;
        }
        _logCheckUtc = nowUtc;

        // With wait the check runs on the caller's thread and any exception reaches the caller;
        // otherwise it runs on the thread pool and the call returns at once.
        if (wait)
            RunCheck();
        else
            Task.Run(RunCheck);
        return true;

        void RunCheck()
        {
            try { RunEmptyFolderFilesCheck(nowUtc, full); }
            finally { Interlocked.Exchange(ref _emptyRunning, 0); }
        }
    }

    /// <summary>
    /// Scans this machine's folders on a full check, reads what Resilio's log says is new, writes
    /// this machine's report when it changed or is due again, and logs each finding once.
    /// </summary>
    private void RunEmptyFolderFilesCheck(DateTime nowUtc, bool full = true)
    {
        var me = MyIdForTakeover;
        if (string.IsNullOrEmpty(me) || !FloSyncRegistry.IsValidDeviceId(me.ToUpperInvariant()))
            return;

        var folder = ResilioReportFolder;
        // No folder is found when Resilio does not run here: there is nothing to report to.
        if (folder is null)
            return;

        var server = IsServerForEmptyCheck;
        var root = TakeoverRoot;

        // The server's list, read at most once per check and handed to both readers below.
        ServerFolderList listRead = null;
        var listDone = false;
        ServerFolderList ListRead()
        {
            if (!listDone)
            {
                listDone = true;
                listRead = UsableServerList(folder, me, server, nowUtc);
            }
            return listRead;
        }

        if (full)
        {
            var scan = EmptyFolderFiles.Scan(
                root,
                ResilioLetGo.FindShares(root, null).Where(s => File.Exists(Path.Combine(s, FloSyncFolders.AssignmentFile))).ToList(),
                ListRead());
            EmptyFolderChecks++;
            _emptyFindings = scan.Findings;
            if (server)
                WriteServerFolderList(folder, me, scan, nowUtc);
        }
        // Whatever the log says is new since the last visit.
        var tail = LogTail();
        if (tail is not null)
            foreach (var entry in tail.ReadNew())
            {
                var finding = EmptyFolderFiles.FromLogEvent(root, entry, ListRead());
                if (finding is not null)
                    _peerFindings[entry.FullPath] = finding;
            }
        // Findings from the log that no longer hold are dropped.
        foreach (var k in _peerFindings.Where(kv => ReportedFolderStillEmptyFolder(kv.Value) is not true)
                 .Select(kv => kv.Key).ToList())
            _peerFindings.Remove(k);

        // The scan's findings come first, then the log's in order of modification time, so the
        // same set gives the same list and the same key.
        var findings = _emptyFindings.Concat(_peerFindings.Values.OrderBy(f => f.ModifiedUtc)).ToList();
        EmptyFolderFindings = findings;
        var key = EmptyFolderFiles.KeyOf(findings);
        // The report is written when its content key changes, when RewriteEvery has passed, or
        // when the clock went back past the last write.
        if (key != _emptyReportKey
            || nowUtc - _emptyReportWrittenUtc >= EmptyFolderFiles.RewriteEvery
            || nowUtc < _emptyReportWrittenUtc)
        {
            try
            {
                EmptyFolderFiles.WriteOwn(EmptyFolderFiles.ReportFolder(folder), new EmptyFolderFileReport(
                    me.ToUpperInvariant(),
                    Environment.MachineName,
                    _site.UserLabel,
                    server,
                    root,
                    findings,
                    nowUtc));
                _emptyReportKey = key;
                _emptyReportWrittenUtc = nowUtc;
                // The alerts are read again at the next asking.
                _emptyAlertsReadUtc = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                LogOnce("the report of empty files where a folder should be could not be written: " + ex.Message);
            }
        }
        foreach (var finding in findings)
        {
            var path = EmptyFolderFiles.FullPath(root, finding);
            // Each pairing of evidence and full path is warned about once per run; a finding that
            // goes and comes back is not warned again.
            if (_emptyLogged.Add(finding.Evidence + "|" + path))
                FloSyncLog.WriteWarn("[FloSync] " + EmptyFolderFiles.AlertText(Environment.MachineName, root, finding)
                    + " (known as a folder from the " + finding.Evidence + ")");
        }
    }

    /// <summary>
    /// The server's folder list, when it can be used. Null when none has been written, it is too
    /// old or dated ahead, or it was written by another machine than the server (on the server,
    /// by another machine than this one; elsewhere, by this machine itself).
    /// </summary>
    private ServerFolderList UsableServerList(string folder, string me, bool server, DateTime nowUtc)
    {
        var list = EmptyFolderFiles.ReadServerList(folder);
        // A list older than ServerListMaxAge is dropped, and so is one dated more than an hour
        // ahead, which allows an hour of clock difference between machines.
        if (list is not null &&
            (nowUtc - list.UpdatedUtc > EmptyFolderFiles.ServerListMaxAge || list.UpdatedUtc > nowUtc.AddHours(1)))
            list = null;
        if (list is not null)
        {
            if (server)
            {
                // On the server only a list written under this machine's own id is used.
                if (!string.Equals(list.DeviceId, me, StringComparison.OrdinalIgnoreCase))
                    list = null;
            }
            else
            {
                // A peer only reads the server's own list, and never its own.
                string known = null;
                // When the server's id cannot be read, the list is not rejected on that ground;
                // only a known id that differs rules it out.
                try { known = KnownServerId(); }
                catch { }
                if (known is not null &&
                    !string.Equals(AccessTargets.Normalize(known), AccessTargets.Normalize(list.DeviceId), StringComparison.Ordinal))
                    list = null;
                // A peer also rejects a list carrying its own id, even when no server id is known.
                if (string.Equals(AccessTargets.Normalize(me), AccessTargets.Normalize(list?.DeviceId), StringComparison.Ordinal))
                    list = null;
            }
        }
        return list;
    }

    /// <summary>Writes the server's folder list when it changed or is due to be written again.</summary>
    private void WriteServerFolderList(string folder, string me, EmptyFolderFileScan scan, DateTime nowUtc)
    {
        var shares = EmptyFolderFiles.ServerListFrom(scan);
        var key = EmptyFolderFiles.KeyOf(shares);
        // Same rewrite rule as the report: changed key, RewriteEvery passed, or the clock went
        // back.
        if (key != _serverListKey
            || nowUtc - _serverListWrittenUtc >= EmptyFolderFiles.RewriteEvery
            || nowUtc < _serverListWrittenUtc)
        {
            try
            {
                EmptyFolderFiles.WriteServerList(folder, new ServerFolderList(
                    me.ToUpperInvariant(),
                    Environment.MachineName,
                    nowUtc,
                    shares));
                _serverListKey = key;
                _serverListWrittenUtc = nowUtc;
            }
            catch (Exception ex)
            {
                LogOnce("the server's folder list could not be written: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The alerts out of every machine's report, read again at most every 30 seconds. A read that
    /// fails keeps the last answer.
    /// </summary>
    public IReadOnlyList<EmptyFolderFileAlert> EmptyFolderFileAlerts()
    {
        var nowUtc = DateTime.UtcNow;
        // A read time in the future (clock set back) does not count as fresh, so the reports are
        // read again.
        if (_emptyAlertsReadUtc != DateTime.MinValue && nowUtc >= _emptyAlertsReadUtc
            && nowUtc - _emptyAlertsReadUtc < TimeSpan.FromSeconds(30))
            return _emptyAlerts;
        try
        {
            var folder = ResilioReportFolder;
            _emptyAlerts = folder is null
                ? Array.Empty<EmptyFolderFileAlert>()
                : EmptyFolderFiles.Alerts(EmptyFolderFiles.ReadAll(EmptyFolderFiles.ReportFolder(folder), nowUtc));
        }
        catch { /* the last answer stands */ }
        // The time is stored even when the read failed, so a failing read is tried again at most
        // every 30 seconds.
        _emptyAlertsReadUtc = nowUtc;
        return _emptyAlerts;
    }

    /// <summary>The root copies are brought in under: the bring-in settings', else the site's, without a trailing backslash.</summary>
    private string MyCopyRoot => (_bringIn?.RootFolder ?? _site.RootFolder).TrimEnd('\\');

    /// <summary>Where a folder is on this PC: its own path for this device, else under the bring-in root, else where the site keeps it.</summary>
    private string MyCopyPathOf(FloSyncFolder entry)
    {
        var local = entry.LocalPathFor(_myId);
        if (local is not null)
            return local;
        var root = _bringIn?.RootFolder;
        return root is null ? PathOf(entry) : Path.Combine(root, entry.RelativePath.Trim('\\'));
    }

    /// <summary>Where the journal is kept: the settings', else the journal's default folder.</summary>
    private string MyCopyJournalFolder => _myCopy?.JournalFolder ?? MyCopyJournal.DefaultFolder;

    /// <summary>Where this PC publishes its list: the settings', else with the journals.</summary>
    private string MyCopyListFolder => _myCopy?.ListFolder ?? MyCopyJournalFolder;

    /// <summary>Where copies set aside are kept: the settings', else the store's default.</summary>
    private string MyCopyRemovedRoot => _myCopy?.RemovedRoot ?? RemovedCopiesStore.DefaultRoot;

    /// <summary>Whether bringing in a copy is offered here: only on a PC, and only on the Cloud Company PC when the policy says so.</summary>
    public bool MyCopyAvailable => _site.Kind == FloSyncSiteKind.Desktop
                                   && (!MyCopyAvailabilityPolicy.Current.OnlyCloudCompanies || CloudCompany);

    /// <summary>The folder the panel shows for the list.</summary>
    public string MyCopyStateFolder => MyCopyListFolder;

    /// <summary>
    /// This PC's folders as FloSync knows them, for picking one to bring in, with the trial folder
    /// and device entries left out. Empty off a PC.
    /// </summary>
    public IReadOnlyList<MyCopyFolderChoice> MyCopyFolders()
    {
        if (_site.Kind != FloSyncSiteKind.Desktop)
            return [];

        var folders = new List<MyCopyFolderChoice>();
        foreach (var f in _folders.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The trial folder is matched by id with an ordinal compare; device entries are left
            // out whatever their id.
            if (string.Equals(f.Id, FloSyncFolders.Trial.Id, StringComparison.Ordinal) || f.IsDeviceEntry)
                continue;
            string folder;
            // A folder whose path cannot be found is skipped, and the rest are still listed.
            try { folder = MyCopyPathOf(f); }
            catch { continue; }
            // Only a folder that is on disk is offered.
            if (Directory.Exists(folder))
                folders.Add(new MyCopyFolderChoice(f.Id, f.Name, folder));
        }
        return folders;
    }

    /// <summary>The settings' name, or the login name when none is set.</summary>
    private string MyCopyUserName()
    {
        var named = _myCopy?.UserName;
        return string.IsNullOrWhiteSpace(named) ? ClashUserName() : named;
    }

    /// <summary>
    /// Where a folder's clashes are kept: under the settings' base, else the site's kept root,
    /// else Kept copies under FloSync's state folder.
    /// </summary>
    private string MyCopyHoldingRoot(FloSyncFolder entry)
    {
        var root = _myCopy?.HoldingBase;
        return !string.IsNullOrWhiteSpace(root)
            ? Path.Combine(root, MyCopyList.SafeName(entry.Name))
            : FloSyncCodeTree.KeptRootFor(_site, entry)
              ?? Path.Combine(FloSyncStateRoot.Folder, "Kept copies", MyCopyList.SafeName(entry.Name));
    }

    /// <summary>What the checks read about this PC, taken at the moment they run.</summary>
    private MyCopyEnvironment MyCopyEnvironmentNow(string notSettled = null) => new()
    {
        Tools = _myCopy?.Tools ?? OldToolSources.Real,
        ReadDrive = _myCopy?.ReadDrive ?? FloSyncDiskSpace.ReadDrive,
        QBackingPath = () => { try { return _myCopyQBacking?.Invoke(); } catch { return null; } },
        Processes = _myCopy?.Processes ?? FolderBuildCheck.ListNow,
        NotSettled = () => notSettled,
    };

    /// <summary>
    /// Files this site never shares are left out of the compare when the two trees are built, so
    /// a file that is on both sides never decides whether a copy can be brought in.
    /// </summary>
    private Func<string, bool> MyCopyNotShared(FloSyncFolder entry)
    {
        var patterns = MyCopyScanner.NotSharedPatterns(IgnorePatternsFor(entry));
        return rel => InPlaceNames.IsSiteIgnored(rel, patterns);
    }

    /// <summary>The options one run of bringing in a copy gets.</summary>
    private MyCopyOptions MyCopyRunOptions(FloSyncFolder entry, string driveFolder,
        string oldFolder, MyCopyMode mode, string user) => new()
        {
            FolderId = entry.Id,
            FolderName = entry.Name,
            OldRoot = oldFolder,
            DriveRoot = driveFolder,
            UserName = user,
            JournalFolder = MyCopyJournalFolder,
            ListFolder = MyCopyListFolder,
            HoldingRoot = MyCopyHoldingRoot(entry),
            RemovedRoot = MyCopyRemovedRoot,
            Mode = mode,
            IsNotShared = MyCopyNotShared(entry),
            Hooks = _myCopy?.Hooks,
            Now = _myCopy?.Now,
        };

    /// <summary>
    /// Why the folder is not settled enough to compare yet: still syncing, the server not
    /// connected, or the server's list of files still arriving. Null when it is settled.
    /// </summary>
    private async Task<string> MyCopySettledProblemAsync(FloSyncFolder entry, CancellationToken ct)
    {
        // Settings can turn this check off, and then the folder counts as settled.
        if (_myCopy?.SkipSettledCheck == true) return null;
        var api = _api;
        if (!_running || api is null)
            return "FloSync is still starting on this PC. Try again in a minute.";
        try
        {
            var first = await api.GetFolderStatusAsync(entry.Id, ct, false).ConfigureAwait(false);
            if (first is null || !IsIdleStatus(first))
                return entry.Name + " is still syncing. Try again when it is up to date.";

            // When a server is known, it has to be connected.
            var server = KnownServerId();
            if (!string.IsNullOrEmpty(server))
            {
                var peers = await GetCloudPeersAsync(ct).ConfigureAwait(false);
                // A known server that is not connected, or a peer list that could not be read,
                // blocks the compare.
                if (peers is null || !peers.ConnectedDeviceIds.Contains(server))
                    return "The server is not connected right now, so your files cannot be compared with "
                           + "its files. Try again in a minute.";
            }

            // A short wait, then look again: the folder has to stay idle with the same number of files.
            var files = first["globalFiles"]?.GetValue<long>() ?? -1;
            // Two idle readings 2.5 seconds apart with the same globalFiles count are needed. A
            // missing count reads as -1 the first time and -2 the second, so a missing count never
            // passes.
            await Task.Delay(2500, ct).ConfigureAwait(false);
            var second = await api.GetFolderStatusAsync(entry.Id, ct, false).ConfigureAwait(false);
            if (second is null || !IsIdleStatus(second)
                || (second["globalFiles"]?.GetValue<long>() ?? -2) != files)
                return entry.Name + " is still receiving the server's list of files. Try again in a minute.";
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return "FloSync could not check the folder right now (" + ex.Message + "). Try again in a minute.";
        }
    }

    /// <summary>
    /// Checks what bringing in a copy from the old folder would do, without changing anything,
    /// and whether it may start.
    /// </summary>
    public async Task<MyCopyPreview> PreviewMyCopyAsync(string folderId, string oldFolderInput,
        IProgress<MyCopyProgress> progress, CancellationToken ct)
    {
        var (entry, driveFolder, error) = MyCopyTarget(folderId);
        if (entry is null)
            return new MyCopyPreview(false, error, "", "", null, null, null);

        var problem = MyCopyChecks.CheckFolder(oldFolderInput, MyCopyRoot, driveFolder, out var old, null);
        if (problem is not null)
            return new MyCopyPreview(false, problem, "", "", null, null, null);

        var user = MyCopyUserName();
        // The settled problem is not returned here; it is passed into the checks through the
        // environment, so the preview still runs and shows it with the rest.
        var unsettled = await MyCopySettledProblemAsync(entry, ct).ConfigureAwait(false);
        var runner = new MyCopyRunner(NewMyCopyDrive(entry, driveFolder),
            MyCopyRunOptions(entry, driveFolder, old, MyCopyMode.OneGo, user));
        MyCopyScan scan;
        MyCopyPlan plan;
        IReadOnlyList<string> waiting;
        try
        {
            (scan, plan, waiting) = await runner.PreviewAsync(progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new MyCopyPreview(false, "Your folder could not be checked (" + ex.Message + ").", old, user, null, null, null);
        }

        var guard = MyCopyChecks.Evaluate(old, driveFolder, scan, plan, MyCopyNotShared(entry),
            MyCopyEnvironmentNow(unsettled), old, MyCopyRemovedRoot, MyCopyRoot, null);
        // Files still waiting on the server block the start even when every other check passes.
        if (waiting.Count > 0)
            guard = guard with
            {
                CanStart = false,
                Problems = guard.Problems.Concat(new[]
                {
                    waiting.Count.ToString("N0", CultureInfo.InvariantCulture)
                    + " files cannot be compared with the server's yet. Try again in a minute.",
                }).ToList(),
            };
        return new MyCopyPreview(guard.CanStart, guard.CanStart ? "" : guard.Summary, old, user, scan, plan, guard);
    }

    /// <summary>The folder a copy is brought into and where it is on this PC, or why it cannot be.</summary>
    private (FloSyncFolder Entry, string Base, string Error) MyCopyTarget(string folderId)
    {
        if (_site.Kind != FloSyncSiteKind.Desktop)
            return (null, "", "Bring in my copy only runs on a PC.");
        // The drive check comes before the folder lookup, so a missing Q: drive is reported even
        // for a folder this PC does get.
        if (!SafeHealthy())
            return (null, "", "The Flo drive (Q:) is not available right now.");
        var entry = _folders.FirstOrDefault(f => string.Equals(f.Id, folderId, StringComparison.Ordinal));
        if (entry is null)
            return (null, "", "That folder is not one this PC gets.");
        string driveFolder;
        try { driveFolder = MyCopyPathOf(entry); }
        catch (Exception ex) { return (null, "", "The folder could not be found (" + ex.Message + ")."); }
        if (!Directory.Exists(driveFolder))
            return (null, "", entry.Name + " is not on this PC yet.");
        return (entry, driveFolder, null);
    }

    /// <summary>The drive side of bringing in a copy: the folder as the engine has it.</summary>
    private SyncthingMyCopyDrive NewMyCopyDrive(FloSyncFolder entry, string driveFolder)
        => new(_api, entry.Id, driveFolder, _inPlace?.EngineOf(entry.Id), MyCopyNotShared(entry));

    /// <summary>
    /// Stops Resilio for the old folder before its copy is brought in, once the folder passes the
    /// same checks as the preview. A folder that only overlaps this PC's root is let through.
    /// </summary>
    public MyCopyStopResult StopResilioForMyCopy(string oldFolder)
    {
        // The second folder passed is this PC's root with a trailing backslash, so the old folder
        // is checked against the root itself.
        var problem = MyCopyChecks.CheckFolder(oldFolder, MyCopyRoot, MyCopyRoot + "\\", out var resolved, null);
        // A problem that only says the folder overlaps is let through; any other problem stops
        // Resilio from being stopped.
        if (problem is not null && !problem.Contains("overlaps"))
            return new MyCopyStopResult(false, problem);
        return MyCopyChecks.StopResilio(string.IsNullOrEmpty(resolved) ? oldFolder : resolved);
    }

    /// <param name="confirmedSwitchedOff">
    /// The person confirmed they switched their old sync tool off for this folder; needed when
    /// the checks ask for it.
    /// </param>
    public async Task<MyCopyResult> BringInMyCopyAsync(string folderId, string oldFolderInput,
        bool confirmedSwitchedOff, IProgress<MyCopyProgress> progress, CancellationToken ct)
    {
        // A wait of zero means a second bringing in is turned away at once instead of queued.
        if (!await _myCopyGate.WaitAsync(0, ct).ConfigureAwait(false))
            return MyCopyResult.Of(MyCopyState.Failed, "Another copy is being brought in right now.", "");
        try
        {
            // The preview runs again here, so the copy is brought in against what the folders are now.
            var pre = await PreviewMyCopyAsync(folderId, oldFolderInput, progress, ct).ConfigureAwait(false);
            if (!pre.Ok || pre.Guard is null)
                return MyCopyResult.Of(MyCopyState.Blocked,
                    pre.Message.Length > 0 ? pre.Message : "It cannot start yet.", "");

            // The confirmation is needed only when the checks ask for it.
            if (pre.Guard.NeedsConfirmation && !confirmedSwitchedOff)
                return MyCopyResult.Of(MyCopyState.Blocked,
                    "Confirm that you switched your old sync tool off for this folder first, otherwise "
                    + "it would delete your files for everyone.", "");

            // The target is looked up again, since the folder or drive can change after the
            // preview ran.
            var (entry, driveFolder, error) = MyCopyTarget(folderId);
            if (entry is null)
                return MyCopyResult.Of(MyCopyState.Failed, "That folder is not one this PC gets.", "");

            var runner = new MyCopyRunner(NewMyCopyDrive(entry, driveFolder),
                MyCopyRunOptions(entry, driveFolder, pre.OldFolder, pre.Guard.Mode, pre.UserName));
            FloSyncLog.WriteInfo("[FloSync] bring in my copy: " + entry.Name + " from " + pre.OldFolder
                + " (" + pre.Guard.Mode + ")");
            var result = await runner.RunAsync(progress, ct, (pre.Scan, pre.Plan)).ConfigureAwait(false);
            FloSyncLog.WriteInfo("[FloSync] bring in my copy: " + entry.Name + " " + result.State
                + ", same " + result.Same + ", named " + result.GotYourName + ", copied up " + result.CopiedUp
                + ", replaced " + result.Replaced + ", set aside " + result.SetAside
                + ", old files moved " + result.OldFilesMoved + ", waiting " + result.Pending.Count);
            return result;
        }
        finally
        {
            // The gate is released only after it was taken, since a refused wait returns before
            // the try.
            _myCopyGate.Release();
        }
    }

    /// <summary>What the last bringing in for a folder said, for the folder's own line. Null when the folder is not one this PC gets.</summary>
    public MyCopySummary MyCopySummaryOf(string folderId)
    {
        var f = _folders.FirstOrDefault(x => string.Equals(x.Id, folderId, StringComparison.Ordinal));
        return f is null ? null : MyCopyList.ReadSummary(MyCopyListFolder, f.Name);
    }
}
