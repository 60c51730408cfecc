/*
 * Builds one snapshot of sync state for the page by querying the local sync API, then merging in
 * the device registry, link files and cached version data, and folding everything into device,
 * folder, event and notice views. Three early returns cover the cases where the service is not
 * installed, is run by another user, or is not running; these carry only a problem text. Network
 * and file reads happen outside _pollLock. Here the event cursor, per-connection byte totals, busy
 * tracker and recent-event list are changed only inside the one locked block. _startTime and
 * _lastEventId persist between calls to detect restarts and to fetch events incrementally.
 */
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    public async Task<FloSyncSnapshot> GetSnapshotAsync(CancellationToken ct)
    {
        // The checks run in order (not installed, other user, not running), and the first that
        // holds decides the Problem text; only the not-running case also reports disk warnings.
        if (!Installed)
        {
            return new FloSyncSnapshot
            {
                Problem = NotInstalledText
            };
        }
        if (OtherUserRunning)
        {
            return new FloSyncSnapshot
            {
                Problem = OtherUserText
            };
        }
        // A null _api counts as not running, so the calls below never run without a client.
        if (!_running || _api == null)
        {
            return new FloSyncSnapshot
            {
                Problem = StatusText,
                DiskWarning = DiskWarningText(),
                DiskWarningEarly = DiskWarningEarlyNow()
            };
        }
        try
        {
            // Both calls must succeed; a failure in either falls to the final catch and yields the
            // not-answering snapshot.
            JsonObject status = await _api.GetSystemStatusAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            JsonObject connections = await _api.GetConnectionsAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            // The own device id is taken from the first status that carries myID and then kept for
            // later polls.
            if (_myId == null)
            {
                _myId = status?["myID"]?.GetValue<string>();
            }
            // folderStatuses stays index-aligned with folders, with one entry per folder and null
            // where that folder's status call failed, so folders[k] pairs with folderStatuses[k]
            // further down.
            List<FloSyncFolder> folders = AllWanted().ToList();
            List<JsonObject> folderStatuses = new List<JsonObject>();
            for (int i = 0; i < folders.Count; i++)
            {
                try
                {
                    folderStatuses.Add(await _api.GetFolderStatusAsync(folders[i].Id, ct, false).ConfigureAwait(continueOnCapturedContext: false));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    folderStatuses.Add(null);
                }
            }
            // Only the first trial folder is used; with none, trialStatus is null for the
            // on-demand snapshot.
            int trialIndex = folders.FindIndex((FloSyncFolder f) => f.IsTrial);
            JsonObject trialStatus = ((trialIndex < 0) ? null : folderStatuses[trialIndex]);
            string startTime = status?["startTime"]?.ToString();
            // A restart is seen only when the reported startTime differs from the one stored by an
            // earlier poll; the first poll just records it. For example, stored "A" and reported
            // "B" give restarted, so events are fetched from id 0 and the event state is reset
            // below.
            bool restarted = startTime != null && _startTime != null && startTime != _startTime;
            if (startTime != null)
            {
                _startTime = startTime;
            }
            // Registry names load only while the map is empty and the own id is known; errors are
            // swallowed, so the read is simply tried again on the next poll.
            if (_deviceNames.Count == 0 && !string.IsNullOrEmpty(_myId))
            {
                try
                {
                    List<FloSyncDeviceEntry> list = FloSyncRegistry.ReadAll(_registryFolder, _myId, DateTime.UtcNow);
                    _deviceNames = list.ToDictionary((FloSyncDeviceEntry o) => o.DeviceId, (FloSyncDeviceEntry o) => o.DisplayName, StringComparer.OrdinalIgnoreCase);
                    _deviceEntries = list.ToDictionary((FloSyncDeviceEntry o) => o.DeviceId, (FloSyncDeviceEntry o) => o, StringComparer.OrdinalIgnoreCase);
                }
                catch
                {
                }
            }
            RefreshNames(false);
            List<FloSyncLinkFile> linkFiles;
            lock (_pollLock)
            {
                linkFiles = _linkFiles;
            }
            // Link files are re-read at most every five seconds on the thread pool, with the
            // folder and id copied to locals; between reads, the list taken under the lock is
            // reused.
            if (DateTime.UtcNow - _linkFilesReadUtc >= TimeSpan.FromSeconds(5.0))
            {
                string folder = _registryFolder;
                string mine = _myId;
                linkFiles = await Task.Run(() => FloSyncLinks.ReadFresh(folder, mine, DateTime.UtcNow)).ConfigureAwait(continueOnCapturedContext: false);
                lock (_pollLock)
                {
                    _linkFiles = linkFiles;
                    _linkFilesReadUtc = DateTime.UtcNow;
                }
            }
            IReadOnlyList<string> orphans = OrphansNow();
            JsonArray events = null;
            try
            {
                // Fetches events after the stored cursor, or from 0 after a restart; a failed
                // fetch leaves events null, and event handling is skipped this poll.
                events = await _api.GetEventsAsync(restarted ? 0L : _lastEventId, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
            }
            DateTime pollNow = DateTime.UtcNow;
            // A fresh cached value is used when there is one; otherwise the versions are worked
            // out on the thread pool.
            FloSyncLatestVersions latest = _latest.Cached(pollNow);
            if (latest == null)
            {
                latest = await Task.Run(() => LatestVersions(pollNow)).ConfigureAwait(continueOnCapturedContext: false);
            }
            DateTime? appVersionSince = AppVersionSince();
            lock (_pollLock)
            {
                if (restarted)
                {
                    _lastEventId = 0L;
                    _events.Clear();
                    _lastTotals.Clear();
                    _busy.Reset();
                }
                DateTime utcNow = DateTime.UtcNow;
                // Elapsed time since the last poll, floored at 0.5 s; on the first poll it is 0,
                // which turns off the rates. For example, polls 2 s apart with inBytesTotal going
                // from 1000 to 5000 give an inRate of 2000 bytes/s.
                double seconds = ((_lastPollUtc == DateTime.MinValue) ? 0.0 : Math.Max((utcNow - _lastPollUtc).TotalSeconds, 0.5));
                _lastPollUtc = utcNow;
                // The own PC is always the first device, with an empty id while myID is still
                // unknown.
                List<FloSyncDeviceView> devices = new List<FloSyncDeviceView>
                {
                    new FloSyncDeviceView(_myId ?? "", FloSyncNames.DisplayName(_names, _myId ?? "", _site.UserLabel + " (" + Environment.MachineName + ")"), true, true, 0.0, 0.0, Environment.MachineName, _site.UserLabel, utcNow, true, FloSyncNames.CustomName(_names, _myId ?? ""), PcKeepAllNow(), _appVersion, _appKind, appVersionSince, FloSyncLockStateSource.Current(), _driveEncryption.Current(), _load.Current(), CurrentProblems(), OwnHoldMark())
                };
                JsonObject connectionMap = connections?["connections"] as JsonObject;
                if (connectionMap != null)
                {
                    foreach (KeyValuePair<string, JsonNode> item in connectionMap)
                    {
                        if (item.Value is JsonObject connection)
                        {
                            long inTotal = connection["inBytesTotal"]?.GetValue<long>() ?? 0;
                            long outTotal = connection["outBytesTotal"]?.GetValue<long>() ?? 0;
                            double inRate = 0.0;
                            double outRate = 0.0;
                            // A rate needs an earlier total for the same connection key; a falling
                            // total gives 0 rather than a negative rate.
                            if (seconds > 0.0 && _lastTotals.TryGetValue(item.Key, out (long, long) last))
                            {
                                inRate = Math.Max(0.0, (inTotal - last.Item1) / seconds);
                                outRate = Math.Max(0.0, (outTotal - last.Item2) / seconds);
                            }
                            _lastTotals[item.Key] = (inTotal, outTotal);
                            _deviceNames.TryGetValue(item.Key, out var knownName);
                            // The name comes from the registry first, then from the name the API
                            // reports, then from the first seven characters of the id. The last
                            // argument records whether a registry name was found.
                            devices.Add(MakeDevice(item.Key, knownName ?? connection["name"]?.ToString() ?? item.Key.Substring(0, 7), connection["connected"]?.GetValue<bool>() ?? false, inRate, outRate, linkFiles, knownName != null));
                        }
                    }
                }
                // Registry devices missing from the connection map are added as disconnected with
                // zero rates, matched without regard to case.
                foreach (KeyValuePair<string, string> kv in _deviceNames)
                {
                    if (!devices.Any((FloSyncDeviceView d) => string.Equals(d.DeviceId, kv.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        devices.Add(MakeDevice(kv.Key, kv.Value, false, 0.0, 0.0, linkFiles, true));
                    }
                }
                if (events != null)
                {
                    List<JsonObject> newEvents = events.OfType<JsonObject>().ToList();
                    long lastEventId = _lastEventId;
                    // With a cursor set, only events with a higher id are kept, plus those without
                    // an id, which count as 0.
                    if (lastEventId > 0)
                    {
                        newEvents = newEvents.Where((JsonObject o) => (o["id"]?.GetValue<long>() ?? 0) > lastEventId || (o["id"]?.GetValue<long>() ?? 0) == 0).ToList();
                    }
                    // If the batch's highest id is below the cursor, the cursor, the list and the
                    // busy tracker are reset before the batch is applied. After the filter above,
                    // this happens when every kept event lacks an id.
                    if (newEvents.Count > 0 && newEvents.Max((JsonObject o) => o["id"]?.GetValue<long>() ?? 0) < _lastEventId)
                    {
                        _lastEventId = 0L;
                        _events.Clear();
                        _busy.Reset();
                    }
                    _busy.Apply(newEvents, false);
                    foreach (JsonObject ev in newEvents)
                    {
                        long id = ev["id"]?.GetValue<long>() ?? 0;
                        // The cursor moves up to the highest id seen, so the next poll asks only
                        // for newer events.
                        if (id > _lastEventId)
                        {
                            _lastEventId = id;
                        }
                        string type = ev["type"]?.GetValue<string>() ?? "";
                        JsonObject data = ev["data"] as JsonObject;
                        // The event time is shown in local time; a missing or unparsable time
                        // falls back to now.
                        DateTime when = (DateTime.TryParse(ev["time"]?.GetValue<string>(), out var parsed) ? parsed.ToLocalTime() : DateTime.Now);
                        if (type == "ItemFinished" && data != null)
                        {
                            // Only ItemFinished events without an error are listed, with "update"
                            // as the default action.
                            if (string.IsNullOrEmpty(data["error"]?.ToString()))
                            {
                                _events.Insert(0, new FloSyncEventView(when, data["item"]?.GetValue<string>() ?? "", data["action"]?.GetValue<string>() ?? "update", FolderNameOf(data["folder"]?.GetValue<string>()), data["folder"]?.GetValue<string>()));
                            }
                        }
                        else if (type == "DownloadProgress" && data != null)
                        {
                            foreach (KeyValuePair<string, JsonNode> folderEntry in data)
                            {
                                if (folderEntry.Value is JsonObject files)
                                {
                                    foreach (KeyValuePair<string, JsonNode> file in files)
                                    {
                                        // A downloading entry is added only if none of the newest
                                        // five entries already shows that file downloading, so
                                        // repeated progress events do not flood the list.
                                        if (!_events.Take(5).Any((FloSyncEventView x) => x.File == file.Key && x.Action == "downloading"))
                                        {
                                            _events.Insert(0, new FloSyncEventView(when, file.Key, "downloading", FolderNameOf(folderEntry.Key), folderEntry.Key));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Entries are inserted at the front, so trimming to 20 keeps the newest.
                if (_events.Count > 20)
                {
                    _events.RemoveRange(20, _events.Count - 20);
                }
                List<FloSyncFolderView> folderViews = new List<FloSyncFolderView>();
                for (int k = 0; k < folders.Count; k++)
                {
                    folderViews.Add(MakeFolderView(folders[k], folderStatuses[k]));
                }
                // Each folder's status is kept for use outside this poll.
                _folderStatuses = folderViews.Select((FloSyncFolderView v) => v.Status).ToList();
                // Reduces all folder rows to one overall status, percent and needed-byte count.
                var (folderStatus, folderPercent, needBytes) = FloSyncFolderRows.Aggregate(folderViews);
                // Built while still holding the lock, so the event list copy and the other views
                // reflect this poll's updates.
                return new FloSyncSnapshot
                {
                    Devices = devices,
                    Folders = folderViews,
                    FolderStatus = folderStatus,
                    FolderPercent = folderPercent,
                    NeedBytes = needBytes,
                    Events = _events.ToList(),
                    Warning = MarkerWarningText(folders),
                    Cloud = CloudSnapshots(),
                    ConflictCopies = folders.SelectMany((FloSyncFolder f) => _conflictCopiesByFolder.TryGetValue(f.Id, out var copies) ? copies.ToList() : new List<FloSyncConflictCopy>()).ToList(),
                    OnDemand = BuildOnDemandSnapshot(trialStatus),
                    Takeover = BuildTakeoverSnapshot(devices),
                    Links = FloSyncLinks.MergePairs(OwnLinkFile(devices, utcNow), linkFiles, utcNow),
                    Getting = FloSyncBusyFiles.ByDevice(_myId, _busy.Current(FolderNameOf, 10), linkFiles, utcNow),
                    Latest = latest,
                    RemovedPcs = _access.RemovedPcsNow(),
                    LettingGo = LettingGoNow(utcNow),
                    Removing = RemovingNow(utcNow),
                    NoFoldersYet = NoFoldersYetNow(devices),
                    OrphanTicks = orphans,
                    Phones = PhoneViews(utcNow),
                    DiskWarning = DiskWarningText(),
                    DiskWarningEarly = DiskWarningEarlyNow(),
                    SystemFolderReady = SystemFolderReadyNow(utcNow),
                    SharedDiskWarning = SharedDiskWarningText(),
                    RemovalNotices = ((_site.Kind != FloSyncSiteKind.Server) ? _access.RemovalNotices() : ((IReadOnlyList<RemovalNotice>)Array.Empty<RemovalNotice>()))
                };
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates; other cancellations fall to
            // the catch below.
            throw;
        }
        catch (Exception)
        {
            // Any other failure, including a failed status or connections call, yields this
            // generic snapshot with disk warnings kept.
            return new FloSyncSnapshot
            {
                Problem = "FloSync is starting or not answering. Please wait a moment.",
                DiskWarning = DiskWarningText(),
                DiskWarningEarly = DiskWarningEarlyNow()
            };
        }
    }
}
