using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The Windows on-demand placeholder service, one level above a folder.
    /// </summary>
    public sealed class FloSyncInPlaceHost : IDisposable
    {
        private readonly FloSyncSite _site;
        private readonly InPlaceHostOptions _o;
        private readonly object _gate = new();
        private readonly Dictionary<string, FolderEngine> _engines = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _problems = new(StringComparer.Ordinal);
        private HashSet<string> _keepFolders = new(StringComparer.Ordinal);
        private string _lastLogged = "";
        private bool _pcKeepAll;
        private bool _cloudRunner;
        private bool _disposed;

        /// <summary>
        /// The follower gets a fresh copy of the engine list on each call, taken under _gate, so it
        /// never walks the dictionary while it changes.
        /// </summary>
        public FloSyncInPlaceHost(FloSyncSite site, InPlaceHostOptions options) { _site = site; _o = options; _follower = new FloSyncMoveFollower(() => { lock (_gate) return _engines.Values.Select(f => f.Engine).ToList(); }, null); }

        private readonly FloSyncMoveFollower _follower;
        private readonly SemaphoreSlim _followGate = new(1, 1);

        /// <summary>
        /// One pass of move following; every line it reports is logged. A pass that is already
        /// running is not waited for.
        /// </summary>
        public async System.Threading.Tasks.Task FollowMovesAsync(System.Threading.CancellationToken ct)
        {
            // WaitAsync(0) only tries to enter: a second call returns at once while a pass runs,
            // and after dispose nothing runs.
            if (_disposed || !await _followGate.WaitAsync(0, ct).ConfigureAwait(false)) return;
            try
            {
                foreach (string line in await _follower.RunOnceAsync(ct).ConfigureAwait(false))
                    FloSyncLog.WriteInfo("[FloSync] moves: " + line);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] moves: the round failed: " + ex.Message); }
            finally { _followGate.Release(); }
        }

        /// <summary>Placeholders are available right now (the switch is on and the sync root runs).</summary>
        public bool Enabled => _site.IsConsistent;

        /// <summary>The state folder used (every folder's snapshot lives here).</summary>
        public string StateFolder => _o.StateFolder ?? InPlaceStateStore.FolderFor(_site);

        private string KeepFile => _o.KeepFoldersFile ?? InPlaceKeepSettings.DefaultPath;

        private bool Healthy()
        {
            // A health check that throws counts as unhealthy; no check at all counts as healthy.
            try { return _o.Healthy?.Invoke() ?? true; } catch { return false; }
        }

        private void LogOnce(string text)
        {
            // Only a change of text is logged, so a failure repeated on every pass shows once
            // until another message comes in between.
            if (text == _lastLogged) return;
            _lastLogged = text;
            FloSyncLog.WriteWarn("[FloSync] " + text);
        }

        /// <summary>Call at the top of each pass: fresh keep list, this PC's settings read once.</summary>
        public void BeginPass()
        {
            _keepFolders = InPlaceKeepSettings.Load(KeepFile);
            // Any setting that cannot be read is taken as off for the whole pass.
            try { _pcKeepAll = _o.PcKeepAll(); } catch { _pcKeepAll = false; }
            try { _cloudRunner = _o.CloudRunnerHere(); } catch { _cloudRunner = false; }
        }

        /// <summary>What a folder gets on this PC right now (the decision table).</summary>
        public InPlaceMode ModeFor(FloSyncFolder folder) =>
            SafePlain(folder) ? InPlaceMode.None
                : InPlaceModes.WhilePaused(InPlaceModes.Decide(_site.Kind, folder, _pcKeepAll,
                    _keepFolders.Contains(folder.Id), CloudHere(folder)), _site.Kind, Paused);

        private DateTime? PauseUntil
        {
            // Zero ticks stands for no pause, so DateTime.MinValue cannot be stored as a pause
            // end.
            get { long t = Volatile.Read(ref _pauseUntilTicks); return t == 0 ? null : new DateTime(t, DateTimeKind.Utc); }
        }

        /// <summary>
        /// The end of the receive pause set in the tray, in UTC ticks. Zero: no pause.
        /// </summary>
        private long _pauseUntilTicks;

        /// <summary>The pause is on right now.</summary>
        public bool Paused { get { long t = Volatile.Read(ref _pauseUntilTicks); return t != 0 && DateTime.UtcNow.Ticks < t; } }

        public void SetPause(DateTime? untilUtc)
        {
            // The time is marked UTC without conversion; a local time passed in would be read as
            // UTC.
            Volatile.Write(ref _pauseUntilTicks, untilUtc.HasValue ? DateTime.SpecifyKind(untilUtc.Value, DateTimeKind.Utc).Ticks : 0L);
            List<FolderEngine> engines;
            // Engines are copied under the lock and then set outside it, so a slow engine does not
            // hold _gate.
            lock (_gate) engines = _engines.Values.ToList();
            foreach (FolderEngine f in engines)
            {
                try { f.Engine.PauseUntilUtc = untilUtc; } catch { }
            }
        }

        /// <summary>What the placeholder engines are still holding back from the server.</summary>
        public (int Count, long Bytes) WaitingToSend()
        {
            List<FolderEngine> engines;
            lock (_gate) engines = _engines.Values.ToList();
            int count = 0; long bytes = 0;
            // A sum of many folders could overflow int only with more than two billion files;
            // bytes are summed as long.
            foreach (FolderEngine f in engines) { var w = f.Engine.WaitingToSend; count += w.Item1; bytes += w.Item2; }
            return (count, bytes);
        }

        private bool SafePlain(FloSyncFolder folder)
        {
            try { return _o.PlainHere(folder); } catch { return false; }
        }

        private bool CloudHere(FloSyncFolder folder)
        {
            // A cloud runner on this PC counts as cloud fetch for every folder, so the per-folder
            // check is skipped.
            if (_cloudRunner) return true;
            try { return _o.CloudFetchHere(folder); } catch { return false; }
        }

        /// <summary>
        /// Brings the placeholder engine of <paramref name="entry"/> up or takes it down, then
        /// returns whether its folder is a placeholder folder (the caller then skips the transfer
        /// for it). A folder whose engine could not start falls back to what its ignore file
        /// says: ignoring that would pull gigabytes down by mistake.
        /// </summary>
        public bool PrepareFolder(SyncthingApiClient api, FloSyncFolder entry,
            IReadOnlyList<FloSyncFolder> list)
        {
            // Device entries, a disposed host and a site whose placeholders are off never get an
            // engine; false tells the caller to transfer the folder normally.
            if (!Enabled || _disposed || entry.IsDeviceEntry) return false;
            string path = _site.FolderPathFor(entry);
            InPlaceMode mode = ModeFor(entry);
            lock (_gate)
            {
                // An engine that already runs is only re-tuned here: a change of mode never
                // rebuilds it.
                if (_engines.TryGetValue(entry.Id, out FolderEngine? old))
                {
                    if (!_o.MayRun(entry))
                    {
                        _engines.Remove(entry.Id);
                        try { old.Engine.Dispose(); } catch { }
                        FloSyncLog.WriteInfo("[FloSync] placeholders of " + path +
                            " paused (the folder is being taken away from this PC).");
                        // With its engine gone the folder falls back to what its ignore file says,
                        // so a placeholder folder is still not transferred in full.
                        return IgnoreIsPlaceholderForm(path);
                    }
                    InPlaceEngine live = old.Engine;
                    // KeepAll follows the mode on every pass, so a switch in the keep list or the
                    // pause reaches the running engine without a restart.
                    live.KeepAll = mode != InPlaceMode.Placeholders;
                    // The receive pause ended on its own: the keep-pinned catch-up begins.
                    if (!Paused && mode == InPlaceMode.Placeholders) live.EndPauseKeepCatchUp();
                    // Keeping was switched back off and nothing is a placeholder any more: the job
                    // of this engine is done, so it is stopped and the sync root goes too.
                    if (mode != InPlaceMode.Placeholders && live.KeepsEverything && live.StubsOnDisk == 0)
                    { Retire(entry.Id, path); return false; }
                    // The folder stays a placeholder folder while its engine runs, also in KeepAll
                    // mode until every stub is resolved.
                    return true;
                }
                // A folder this PC keeps all of and that has never worked as a placeholder folder
                // is left alone: there is nothing to pin. One that HAS that history (a state
                // snapshot, the placeholder ignore file, placeholders still sitting there) gets
                // its engine started regardless.
                if (!_o.MayRun(entry)) return IgnoreIsPlaceholderForm(path);
                if (mode == InPlaceMode.None) return false;
                // KeepAll without any history needs no engine, so no sync root is registered for a
                // folder that was always kept in full.
                if (mode == InPlaceMode.KeepAll && !HasPlaceholderHistory(entry.Id, path)) return false;
                InPlaceEngine? engine = null;
                try
                {
                    engine = InPlaceEngine.ForFolder(api, _site, entry, list, Healthy,
                        () => FreeUpHoldersOf(entry.Id), StateFolder, _o.Tune, ImportedOf(entry));
                    // A copy is captured so the lambda refers to this engine and not to the
                    // variable that the catch reads.
                    var built = engine;
                    engine.ForeignSource = (id, size) => _follower.ForeignSourceFor(built, id, size);
                    engine.KeepAll = mode != InPlaceMode.Placeholders;
                    // The pause set before the engine existed is handed on; SetPause only reaches
                    // engines already in the map.
                    if (PauseUntil is { } pu) engine.PauseUntilUtc = pu;
                    // Connect comes before WriteInitialIgnore; the engine is put in the map only
                    // after both have succeeded.
                    engine.Connect();
                    engine.WriteInitialIgnore();
                    _engines[entry.Id] = new FolderEngine { Engine = engine, Path = path };
                    // A start that succeeds clears an earlier failure text shown on the folder
                    // card.
                    _problems.Remove(entry.Id);
                    FloSyncLog.WriteInfo("[FloSync] placeholders ready for " + entry.Name +
                        " (" + path + (mode == InPlaceMode.KeepAll ? ", keeping every file" : "") + ").");
                    return true;
                }
                catch (Exception ex)
                {
                    // A half-built engine is disposed so that no callbacks stay registered for a
                    // folder that is not in the map.
                    try { engine?.Dispose(); } catch { }
                    _problems[entry.Id] = "Placeholders could not start: " + ex.Message;
                    LogOnce("placeholders could not start for " + entry.Name + ": " + ex.Message);
                    // On failure the ignore file decides: if it still has the placeholder form,
                    // the folder must not be pulled in full.
                    return IgnoreIsPlaceholderForm(path);
                }
            }
        }

        /// <summary>The imported ignore records of one folder.</summary>
        private IReadOnlyList<string> ImportedOf(FloSyncFolder entry)
        {
            try { return _o.ImportedIgnore(entry) ?? Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }

        private IReadOnlyCollection<string> FreeUpHoldersOf(string folderId)
        {
            // The folder is looked up fresh on each call, so a folder renamed or removed since the
            // engine started yields an empty set.
            FloSyncFolder? entry = _o.Folders().FirstOrDefault(x => x.Id == folderId);
            return entry != null ? _o.FreeUpHolders(entry) : Array.Empty<string>();
        }

        /// <summary>The folder's <c>.stignore</c> is the placeholder engine's own ignore file (server down, engine not started).</summary>
        private static bool IgnoreIsPlaceholderForm(string folderPath)
        {
            try
            {
                string? text = StignoreWriter.Read(Path.Combine(folderPath, ".stignore"));
                // Only this exact marker line, matched by ordinal comparison, marks the
                // placeholder form; any other text, or no file, counts as not.
                return text != null && text.Contains("// flosync on-demand store: wanted files below, everything else is ignored", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Whether a folder has ever worked as a placeholder folder on this disk: the files
        /// snapshot, the placeholder ignore file in the folder, or placeholders themselves
        /// still on disk (checked cheaply, within a capped number of entries).
        /// </summary>
        private bool HasPlaceholderHistory(string folderId, string path)
        {
            try
            {
                // Snapshot first, then ignore file, then a disk probe capped at 5000 entries, from
                // cheapest to dearest.
                if (File.Exists(Path.Combine(StateFolder, folderId + ".json"))) return true;
                if (IgnoreIsPlaceholderForm(path)) return true;
                return InPlaceFolderProbe.HasPlaceholders(path, 5000);
            }
            catch { return true; /* unreadable folder: take the safe path and keep its engine */ }
        }

        /// <summary>
        /// A folder that keeps everything stops being a placeholder folder when keeping is
        /// switched back off: nothing is a placeholder any more, so the engine is disposed and
        /// its sync root unregistered.
        /// </summary>
        private void Retire(string folderId, string path)
        {
            // Retire runs under _gate from PrepareFolder, so it does not take the lock itself.
            if (!_engines.Remove(folderId, out FolderEngine? f)) return;
            try { f.Engine.Dispose(); } catch { }
            try { CloudFilesRoot.Unregister(path); } catch { }
            // Nothing on this folder can still be a placeholder, so its snapshot and pin record
            // are history: a leftover snapshot would force the engine on again at a later pass.
            try { File.Delete(Path.Combine(StateFolder, folderId + ".json")); } catch { }
            // The pin record goes too, since the placeholder snapshot it belonged to is gone.
            try { File.Delete(PinRecordFile(folderId)); } catch { }
            FloSyncLog.WriteInfo("[FloSync] " + path + " keeps every file and has no placeholders left: " +
                "the placeholder engine is stopped and the sync root is unregistered.");
        }

        /// <summary>Starts the watching loop of every engine prepared in this pass, then applies the pins.</summary>
        public void StartLoops()
        {
            lock (_gate)
            {
                foreach (KeyValuePair<string, FolderEngine> kv in _engines)
                {
                    // Looping marks engines whose loop was started, so a later call to StartLoops
                    // starts only the new ones.
                    if (kv.Value.Looping) continue;
                    try { kv.Value.Engine.StartLoop(); kv.Value.Looping = true; }
                    catch (Exception ex) { LogOnce("placeholders could not start watching " + kv.Value.Path + ": " + ex.Message); }
                }
            }
            // Pins are applied after the lock is released; ApplyPins takes it itself and calls
            // outside code.
            ApplyPins();
        }

        /// <summary>
        /// Every folder with an engine gets the entry's pins applied. The entry's own list is
        /// read fresh, so adding or removing a row lands here at the next check without
        /// restarting the engine.
        /// </summary>
        public int ApplyPins()
        {
            int handed = 0;
            List<(string Id, string Path)> would;
            // The list is copied under the lock so that the calls to options and the disk run
            // without holding _gate.
            lock (_gate) would = _engines.Select(kv => (kv.Key, kv.Value.Path)).ToList();
            IReadOnlyList<FloSyncFolder> list;
            try { list = _o.Folders(); } catch { return 0; /* next pass */ }
            foreach (var (id, path) in would)
            {
                FloSyncFolder? entry = list.FirstOrDefault(f => f.Id == id);
                // An engine whose folder is no longer in the list is skipped; its record stays
                // until the folder comes back or is released.
                if (entry == null) continue;
                IReadOnlyList<string> wanted;
                try { wanted = _o.PinFolders(entry) ?? Array.Empty<string>(); }
                catch { continue; /* next pass */ }
                string record = PinRecordFile(id);
                // Nothing wanted and no record: nothing to do, in particular nothing pinned here
                // by hand stands to be undone. A record means a pin placed earlier may have to
                // be let go.
                if (wanted.Count == 0 && !File.Exists(record)) continue;
                handed += ApplyPinsIn(path, wanted, record,
                    _o.IsPinned, _o.Pin, _o.Unpin, _pinsLogged);
            }
            return handed;
        }

        /// <summary>Where the folder's record of the pins it placed itself is kept.</summary>
        public string PinRecordFile(string folderId) => Path.Combine(StateFolder, folderId + ".pins.json");

        /// <summary>Folders already logged as not pinnable, so the repeated check has nothing new to say about them.</summary>
        private readonly HashSet<string> _pinsLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Applies one folder entry's pin list in <paramref name="folder"/> — the active side of it.
        /// The list is read fresh by the caller every check, so: each needed folder that is not yet
        /// "keep on this device" gets it, nothing else on the disk is touched, and a folder taken off
        /// the list is let go when it is no longer wanted. The remembered set is the act's own
        /// record: only a folder Syderio placed is ever let go, a pin placed by hand or by another
        /// program is not in it and stays.
        /// </summary>
        public static int ApplyPinsIn(string folder, IEnumerable<string> rels, string recordFile,
            Func<string, bool>? isPinned = null, Func<string, bool>? pin = null, Func<string, bool>? unpin = null,
            ISet<string>? logged = null)
        {
            int handed = 0;
            string baseDir;
            // Ending the base with one separator keeps the StartsWith checks from matching a
            // sibling whose name only begins the same, e.g. "C:\Data\A" against "C:\Data\AB\x".
            try { baseDir = Path.GetFullPath(folder).TrimEnd('\\') + "\\"; }
            catch { return 0; }
            // Rels are compared without case because Windows paths are compared that way: "Docs"
            // and "docs" count once, and only the first spelling goes into kept.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var kept = new List<string>();
            foreach (string raw in rels ?? Array.Empty<string>())
            {
                string? rel = ServerFileLists.NormalizeRel(raw ?? "");
                if (rel != null && wanted.Add(rel)) kept.Add(rel);
            }
            // The record is loaded before pinning so that a rel pinned in this call is added to it
            // and saved once at the end.
            HashSet<string> remembered = PinRecord.Load(recordFile);
            bool rememberedChanged = false;
            // Pin what is needed.
            foreach (string rel in kept)
            {
                try
                {
                    string abs = Path.GetFullPath(Path.Combine(baseDir, rel));
                    // The list comes from the server: a link or a relative path never addresses a folder elsewhere.
                    if (!abs.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(abs)
                        || ReparseLinks.IsRealLink(abs)) continue;
                    // A folder that is already pinned is skipped and not added to the record, so a
                    // pin placed by hand is never later let go by this method.
                    if (IsPinnedAt(abs, isPinned)) continue;
                    bool ok; int raw;
                    if (pin != null) { ok = pin(abs); raw = 0; }
                    else ok = CloudFilesInSync.SetPin(abs, 1, false, out raw);
                    if (ok)
                    {
                        handed++;
                        if (logged != null) logged.Remove(abs);
                        // Only a rel whose pin this call placed goes into the record;
                        // rememberedChanged makes the save happen only when something changed.
                        if (remembered.Add(rel)) rememberedChanged = true;
                        FloSyncLog.WriteInfo("[FloSync] " + abs + " is pinned \"Always keep on this device\" on this computer (the folder's entry asks for it).");
                    }
                    else if (logged == null || logged.Add(abs))
                        FloSyncLog.WriteInfo("[FloSync] " + abs + " could not be pinned yet (0x" +
                            raw.ToString("X8") + "); tried again at the next check.");
                }
                catch (Exception ex)
                {
                    // The rel, not the absolute path, is the key here because the absolute path
                    // may be what failed to resolve.
                    if (logged == null || logged.Add(rel)) FloSyncLog.WriteInfo("[FloSync] pinning " + rel +
                        " failed, tried again at the next check: " + ex.Message);
                }
            }
            // Let go folders only this entry needed: off the list.
            foreach (string gone in remembered.Where(r => !wanted.Contains(r)).ToList())
            {
                try
                {
                    string abs = Path.GetFullPath(Path.Combine(baseDir, gone));
                    // A rel that is missing, outside the base, a link, or no longer pinned is only
                    // dropped from the record; nothing on disk is touched for it.
                    if (!abs.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(abs)
                        || ReparseLinks.IsRealLink(abs) || !IsPinnedAt(abs, isPinned))
                    {
                        // Not there or not pinned any more: the record entry is history; the files,
                        // wherever they are, are Windows' to free by their own rules.
                        remembered.Remove(gone); rememberedChanged = true;
                        continue;
                    }
                    bool ok; int raw;
                    if (unpin != null) { ok = unpin(abs); raw = 0; }
                    else ok = CloudFilesInSync.SetPin(abs, 0, false, out raw);
                    if (ok)
                    {
                        remembered.Remove(gone); rememberedChanged = true;
                        if (logged != null) logged.Remove(abs);
                        FloSyncLog.WriteInfo("[FloSync] " + abs + " is no longer kept on this device by Syderio (taken off the folder's list); its files stay here until Windows frees them.");
                    }
                    else if (logged == null || logged.Add("unpin " + abs))
                        FloSyncLog.WriteInfo("[FloSync] the pin of " + abs + " could not be taken off yet (0x" + raw.ToString("X8") +
                            "); tried again at the next check.");
                }
                catch (Exception ex)
                {
                    if (logged == null || logged.Add("unpin " + gone)) FloSyncLog.WriteInfo("[FloSync] taking the pin off " + gone +
                        " failed, tried again at the next check: " + ex.Message);
                }
            }
            // When the save fails, rels pinned in this call are not in the record, so later calls
            // will never let them go; the log says so.
            if (rememberedChanged && !PinRecord.Save(recordFile, remembered))
                FloSyncLog.WriteInfo("[FloSync] the record of the folders pinned in " + baseDir.TrimEnd('\\') + " could not be saved; what is not in it is never let go.");
            return handed;
        }

        /// <summary>
        /// Whether a disk folder is "always keep on this device" right now. The production path
        /// reads the folder's attributes; the injected one is for tests.
        /// </summary>
        private static bool IsPinnedAt(string abs, Func<string, bool>? isPinned)
        {
            if (isPinned != null) return isPinned(abs);
            return InPlacePins.FromAttributes(new DirectoryInfo(abs).Attributes) == PinState.Pinned;
        }

        /// <summary>
        /// The entry-less variant's single folder walk: needed folders are made "always keep on this
        /// device". <see cref="ApplyPinsIn"/> is the entry-based act, which remembers what it pins and
        /// can let go of it again; this one only adds — a folder is left alone once it already is
        /// "always keep on this device", so what the user chose by hand is never put off.
        /// </summary>
        public static int PinFoldersIn(string folder, IEnumerable<string> rels,
            Func<string, bool>? isPinned = null, Func<string, bool>? pin = null, ISet<string>? logged = null)
        {
            int handed = 0;
            // Unlike ApplyPinsIn, a folder that does not resolve throws to the caller here, and a
            // null rels is not allowed.
            string baseDir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            foreach (string raw in rels)
            {
                try
                {
                    // A rel that normalizes to null, points outside the base, does not exist yet
                    // or is a real link is skipped and tried again at the next check.
                    string? rel = ServerFileLists.NormalizeRel(raw);
                    if (rel == null) continue;
                    string abs = Path.GetFullPath(Path.Combine(baseDir, rel));
                    if (!abs.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Directory.Exists(abs)) continue;     // not written yet; next check
                    if (ReparseLinks.IsRealLink(abs)) continue; // real link/junction: do not follow it
                    bool already = isPinned != null
                        ? isPinned(abs)
                        : InPlacePins.FromAttributes(new DirectoryInfo(abs).Attributes) == PinState.Pinned;
                    if (already) continue;
                    bool ok;
                    int code;
                    if (pin != null) { ok = pin(abs); code = 0; }
                    else ok = CloudFilesInSync.SetPin(abs, 1, false, out code);
                    if (ok)
                    {
                        handed++;
                        if (logged != null) logged.Remove(abs);
                        FloSyncLog.WriteInfo("[FloSync] " + abs + " is pinned \"Always keep on this device\" on this computer (it holds what this computer builds).");
                    }
                    else if (logged == null || logged.Add(abs))
                        FloSyncLog.WriteInfo("[FloSync] " + abs + " could not be pinned yet (0x" + code.ToString("X8") +
                            "); tried again at the next check.");
                }
                catch (Exception ex)
                {
                    // A path that fails is logged once, not on every check.
                    if (logged == null || logged.Add(raw)) FloSyncLog.WriteInfo("[FloSync] pinning " + raw +
                        " failed, tried again at the next check: " + ex.Message);
                }
            }
            return handed;
        }

        /// <summary>Syncthing asked the folder's items to be pinned (/rest/db/pin or prefetch).</summary>
        public void PokeFolder(string folderId)
        {
            FolderEngine? f;
            lock (_gate) _engines.TryGetValue(folderId, out f);
            f?.Engine.PokeSyncthing();
        }

        /// <summary>Pin requests for every folder at once (right after a control connection comes back).</summary>
        public void PokeAll()
        {
            List<FolderEngine> engines;
            lock (_gate) engines = _engines.Values.ToList();
            foreach (FolderEngine f in engines) f.Engine.Poke();
        }

        /// <summary>Stops every engine.</summary>
        public void StopAll()
        {
            List<FolderEngine> engines;
            // The map is cleared under the lock and the engines are disposed outside it, so a
            // dispose that is slow or reenters does not block the other calls.
            lock (_gate) { engines = _engines.Values.ToList(); _engines.Clear(); }
            foreach (FolderEngine f in engines)
            {
                try { f.Engine.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Takes a folder's placeholder service down without touching that folder's sync root
        /// (the folder is being taken away from this PC).
        /// </summary>
        public void PauseFolder(string folderId)
        {
            FolderEngine? f;
            // Only the engine is removed: the sync root and the snapshot stay, so the folder can
            // be picked up again as before.
            lock (_gate) _engines.Remove(folderId, out f);
            if (f == null) return;
            try { f.Engine.Dispose(); } catch { }
            FloSyncLog.WriteInfo("[FloSync] placeholders of " + f.Path +
                " paused (the folder is being taken away from this PC).");
        }

        /// <summary>
        /// The folder left the server (removed or paused): it is released from this PC the same
        /// way as for a wipe.
        /// </summary>
        public void FolderRemoved(string folderId, string? folderPath = null)
            => ReleaseForWipe(folderId, folderPath);

        /// <summary>
        /// Takes the folder off this PC completely: the placeholder service is stopped AND the
        /// sync root is unregistered, which is what makes Windows let the files go. Returns null
        /// when it is gone, or the reason it is not yet (retry later).
        /// </summary>
        public string? ReleaseForWipe(string folderId, string? folderPath = null)
        {
            FolderEngine? f;
            lock (_gate)
            {
                _engines.Remove(folderId, out f);
                _problems.Remove(folderId);
            }
            // The engine's own folder is preferred; the given path is used when no engine runs.
            string? path = f?.Path ?? folderPath;
            // The engine must be disposed before the sync root is unregistered, since it still
            // serves that root.
            if (f != null) try { f.Engine.Dispose(); } catch { }
            // Without an engine and without a given path there is nothing to unregister; null
            // counts as released.
            if (path == null) return null;
            string? err = _o.Unregister != null ? SafeUnregister(path) : CloudFilesRoot.TryUnregister(path);
            if (err != null)
            {
                LogOnce("the sync root of " + path + " could not be unregistered yet: " + err);
                // The snapshot and pin record are kept while the root is still registered, so a
                // retry finds the folder as it was.
                return err;
            }
            // Nothing of the folder is synced any more (its placeholders live only under the
            // root just unregistered), so the engine's history goes too: a leftover snapshot
            // or pin record would otherwise start the engine again at a later pass.
            try { File.Delete(Path.Combine(StateFolder, folderId + ".json")); } catch { }
            try { File.Delete(PinRecordFile(folderId)); } catch { }
            FloSyncLog.WriteInfo("[FloSync] sync root of " + path +
                " unregistered (the folder left this PC).");
            return null;
        }

        private string? SafeUnregister(string path)
        {
            try { return _o.Unregister!(path); }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>What to show next to a folder card.</summary>
        public InPlaceFolderInfo InfoFor(FloSyncFolder entry)
        {
            InPlaceMode mode = ModeFor(entry);
            lock (_gate)
            {
                _engines.TryGetValue(entry.Id, out FolderEngine? f);
                _problems.TryGetValue(entry.Id, out string? problem);
                // CloudHere may call options code while _gate is held.
                return new InPlaceFolderInfo(mode, f != null, _keepFolders.Contains(entry.Id),
                    _pcKeepAll, CloudHere(entry), f != null ? f.Engine.StubsOnDisk : 0, problem);
            }
        }

        /// <summary>The engine of a folder, for the picker and for the client's bookkeeping of its state files.</summary>
        public InPlaceEngine? EngineOf(string folderId)
        {
            lock (_gate) return _engines.TryGetValue(folderId, out FolderEngine? f) ? f.Engine : null;
        }

        /// <summary>Folders with a placeholder engine right now.</summary>
        public IReadOnlyCollection<string> FoldersWithEngine { get { lock (_gate) return _engines.Keys.ToList(); } }

        /// <summary>The plain-copy warning of every engine that has one.</summary>
        public IReadOnlyList<string> PlainCopyWarnings()
        {
            lock (_gate) return _engines.Values.Select(f => f.Engine.PlainCopyWarning).Where(w => !string.IsNullOrEmpty(w)).Select(w => w!).ToList();
        }

        public bool RequestRepair(string folderId)
        {
            InPlaceEngine? e = EngineOf(folderId);
            if (e == null) return false;
            e.RequestRepairAll();
            return true;
        }

        /// <summary>What the placeholder index of a folder is still short of (the next repair's to-do list).</summary>
        public IReadOnlyList<(string Path, int Version, string Reason)> RepairProblemsOf(string folderId) =>
            EngineOf(folderId)?.RepairProblems ?? Array.Empty<(string, int, string)>();

        /// <summary>How the placeholder service of a folder stands (for the client's work block).</summary>
        public PlaceholderHealth HealthOf(string folderId)
        {
            InPlaceEngine? e = EngineOf(folderId);
            if (e == null) return PlaceholderHealth.None;
            // A folder's own backup is part of it, so the sync root behind it is named.
            string? backupOf = null;
            try
            {
                var copy = _follower.CopyFolderFor(e);
                if (copy != null) backupOf = Path.GetFileName(copy.Folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            catch { }
            return new PlaceholderHealth(e.OrphanFiles, e.OrphanFolders, e.UnknownFolders,
                e.NotSyncingSinceUtc, e.NoCopyBehindFiles, e.Held.Count, backupOf, e.RefusedPins);
        }

        /// <summary>Why a card may not move to the cloud from this PC (null: fine).</summary>
        public string? CloudRefusalFor(FloSyncFolder entry)
        {
            if (!Enabled) return null;
            // The receive pause comes first: a paused PC that would keep every file is still
            // getting them.
            if (Paused && !SafePlain(entry) && InPlaceModes.Decide(_site.Kind, entry, _pcKeepAll,
                    _keepFolders.Contains(entry.Id), CloudHere(entry)) == InPlaceMode.KeepAll)
                return "this PC is still getting every file of the folder";
            if (ModeFor(entry) == InPlaceMode.Placeholders)
                return "this computer keeps only placeholders of the folder, so the folder cannot be copied to the cloud from here";
            lock (_gate)
                if (_engines.TryGetValue(entry.Id, out FolderEngine? f) && !f.Engine.KeepsEverything)
                    return "this PC is still getting every file of the folder";
            return null;
        }

        /// <summary>Why files may not be brought out of an entry from here (null: fine).</summary>
        public string? FetchRefusalFor(FloSyncFolder entry)
        {
            if (!Enabled) return null;
            if (ModeFor(entry) == InPlaceMode.Placeholders) return "this PC is still getting every file of the folder";
            // The first pass must have gone through and no placeholder may be left: removing
            // what is behind a stub that has never been resolved would remove the folder's
            // files while the placeholders still stand for them.
            lock (_gate)
                if (_engines.TryGetValue(entry.Id, out FolderEngine? f)
                    && (!f.Engine.HasPassed || f.Engine.StubsOnDisk > 0))
                    return "this PC is still getting every file of the folder";
            return null;
        }

        /// <summary>
        /// Keeps (or stops keeping) a folder's files on this PC, from the placeholder folder's
        /// popup. The file is the shared one the tray writes too.
        /// </summary>
        public bool SetFolderKeepAll(string folderId, bool on)
        {
            // An id that fails validation is never written to the shared keep file.
            if (FloSyncFolders.ValidateId(folderId) != null) return false;
            bool ok = InPlaceKeepSettings.Update(set =>
            {
                if (on) set.Add(folderId); else set.Remove(folderId);
            }, KeepFile);
            // The keep list is reloaded only after a successful write, so this host and the file
            // stay the same.
            if (ok) _keepFolders = InPlaceKeepSettings.Load(KeepFile);
            return ok;
        }

        /// <summary>Folders saved as "keep everything" (for the tray).</summary>
        public IReadOnlyList<string> KeepFolders
        {
            get
            {
                HashSet<string> catchingUp;
                // Folders whose keep catch-up after a pause still runs are left out here and show
                // only among the paused folders.
                lock (_gate) catchingUp = _engines.Where(kv => kv.Value.Engine.PauseKeepCatchUp)
                    .Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
                // The folders still catching up are the Paused section's line, not this one's.
                return _keepFolders.Where(id => !catchingUp.Contains(id))
                    .OrderBy(x => x, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// True while some folder still has pause work left, or — if the folder is one this PC
        /// keeps everything of — its keep catch-up is not done yet. An engine that cannot be
        /// asked counts as not done.
        /// </summary>
        public bool PauseCatchingUp()
        {
            List<(string Id, InPlaceEngine E)> engines;
            lock (_gate) engines = _engines.Select(kv => (kv.Key, kv.Value.Engine)).ToList();
            foreach (var (id, e) in engines)
            {
                try
                {
                    if (e.PauseWorkLeft) return true;
                    // A catch-up counts only for a folder kept in full now, by its own setting or
                    // by the whole PC.
                    if (e.PauseKeepCatchUp && (_keepFolders.Contains(id) || _pcKeepAll)) return true;
                }
                catch { return true; /* cannot be asked: treat as not done */ }
            }
            return false;
        }

        public void Dispose()
        {
            // A second Dispose does nothing; _disposed also stops PrepareFolder and
            // FollowMovesAsync.
            if (_disposed) return;
            _disposed = true;
            StopAll();
        }

        private sealed class FolderEngine
        {
            public InPlaceEngine Engine = null!;
            public bool Looping;
            public string Path = "";
        }
    }
}
