using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using Syderio.Modules.FloSync.Views;

namespace Syderio.Modules.FloSync.Services
{
    public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
    {
        public IReadOnlyList<(string FolderId, MyCopySummary Summary)> MyCopySummaries()
        {
            var result = new List<(string, MyCopySummary)>();
            foreach (var folder in _folders)
            {
                var summary = MyCopyList.ReadSummary(MyCopyListFolder, folder.Name);
                if (summary != null)
                    result.Add((folder.Id, summary));
            }

            return result;
        }

        public string? MyCopyCleanUpNotAllowed(string folderId)
        {
            var summary = MyCopySummaryOf(folderId);
            if (summary == null || !summary.CanCleanUp)
                return "There is nothing to clean up for this folder.";
            // An old folder that is already gone has nothing left to guard, so cleanup is allowed.
            if (!Directory.Exists(summary.OldRoot)) return null;
            return MyCopyChecks.CleanUpNotAllowed(summary.OldRoot, MyCopyEnvironmentNow());
        }

        public async Task<MyCopyResult> CleanUpMyCopyAsync(string folderId, IProgress<MyCopyProgress>? progress, CancellationToken ct)
        {
            // A wait of zero: a second run right away returns "Another copy…" and does not wait in
            // a queue; the finally releases only after a wait that worked.
            if (!await _myCopyGate.WaitAsync(0, ct).ConfigureAwait(false))
                return MyCopyResult.Of(MyCopyState.Failed, "Another copy is being brought in right now.");

            try
            {
                var summary = MyCopySummaryOf(folderId);
                if (summary == null || !summary.CanCleanUp)
                    return MyCopyResult.Of(MyCopyState.Failed, "There is nothing to clean up for this folder.");

                // Asked again inside the gate: the old folder may have changed since the page
                // showed the button.
                var notAllowed = MyCopyCleanUpNotAllowed(folderId);
                if (notAllowed != null)
                    return MyCopyResult.Of(MyCopyState.Blocked, notAllowed, summary.JournalId);

                var (entry, place, failure) = MyCopyTarget(folderId);
                if (entry == null)
                    return MyCopyResult.Of(MyCopyState.Failed, failure ?? "That folder is not one this PC gets.", summary.JournalId);

                var journal = new MyCopyJournal(MyCopyJournalFolder, summary.JournalId);
                // The cleanup moves files by the journal of that run; with no journal, nothing is
                // moved.
                if (!journal.Exists)
                    return MyCopyResult.Of(MyCopyState.Failed, "The record of that run is not there any more.", summary.JournalId);

                var runner = new MyCopyRunner(NewMyCopyDrive(entry, place), MyCopyRunOptions(entry, place, summary.OldRoot, MyCopyMode.OneGo, summary.User));
                var moved = await runner.CleanUpOldFilesAsync(journal, progress, ct).ConfigureAwait(false);

                // The run clock is used when one is set, so tests can fix the cleaned-up time.
                MyCopyList.NoteCleanedUp(MyCopyListFolder, entry.Name, moved, _myCopy?.Now?.Invoke() ?? DateTime.UtcNow);
                FloSyncLog.WriteInfo("[FloSync] bring in my copy: " + entry.Name + " cleaned up, " + moved + " old files moved");
                return new MyCopyResult(
                    MyCopyState.Done,
                    moved.ToString("N0", CultureInfo.InvariantCulture) + (moved == 1 ? " old file" : " old files") +
                        " moved out of your old folder. They are kept in Removed copies for 30 days.",
                    summary.JournalId, null, 0, 0, 0, 0, 0, moved, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                    MyCopyList.TextFileFor(MyCopyListFolder, entry.Name));
            }
            finally
            {
                _myCopyGate.Release();
            }
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "best-effort scan of recorded bring-in ins and outs")]
        public IReadOnlyList<string> PlainCopyWarnings()
        {
            // No in-place part, or a scan that throws, gives an empty list and no warning.
            try { return _inPlace?.PlainCopyWarnings() ?? Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "best-effort scan of the bring-in record")]
        public IReadOnlyList<string> MyCopyUnfinished()
        {
            var messages = new List<string>();
            try
            {
                foreach (var journal in MyCopyJournal.Unfinished(MyCopyJournalFolder))
                {
                    var start = journal.StartLine();
                    // A journal with no start line is skipped, not shown as a folder.
                    if (start != null)
                        messages.Add("Your copy of " + (start["folder"]?.GetValue<string>() ?? "a folder") + " did not finish. Bring in my copy again to finish it.");
                }
            }
            catch
            {
                // a broken record is not a message worth a notice
            }

            return messages;
        }

        // the nightly full scan of every folder, run one folder at a time with a generous limit per call.
        // Only on a known office server, once a day (FloSyncNightlyScan owns the rule).
        private void NightlyScanTick(CancellationToken ct)
        {
            // Same server, registry and override test as PauseFile, so both the nightly scan and
            // the shared pause file exist only on a known office server.
            if (_site.Kind != FloSyncSiteKind.Server || _listFileOverride != null || !FloSyncSite.IsKnownRegistryFolder(_site.RegistryFolder))
                return; // test host or an unknown office: never scan by surprise

            var scan = _nightlyScan;
            // A scan that is still running blocks the next one, even when the day says it is due
            // again.
            if (scan != null && !scan.IsCompleted) return; // still going: a slow final sweep is not tried twice at once

            // The marker file is read once per run; after that the field holds the time, and
            // WriteNightlyLast keeps the file in step with it.
            if (!_nightlyLastRead) { _nightlyLastLocal = ReadNightlyLast(); _nightlyLastRead = true; }
            var localNow = DateTime.Now;
            if (!FloSyncNightlyScan.IsDue(localNow, _nightlyLastLocal)) return;

            SyncthingHost? host = _host;
            if (!_running || host == null) return;
            // The time is stored before the scan starts, so a crash or a failed scan is not
            // started again until the next due time; a missed night is accepted.
            _nightlyLastLocal = localNow;
            WriteNightlyLast(localNow);

            // Distinct, because one folder can be wanted more than once and should be scanned only
            // once a night.
            var folders = AllWanted().Select(f => (f.Id, f.Name)).Distinct().ToList();
            _nightlyScan = Task.Run(() => NightlyScanAsync(host.BaseUrl, host.ApiKey, folders, ct));
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "nightly scan fire and forget in the background")]
        private async Task NightlyScanAsync(string baseUrl, string apiKey, List<(string Id, string Name)> folders, CancellationToken ct)
        {
            FloSyncLog.WriteInfo("[FloSync] nightly full scan: " + folders.Count + " folder(s), one at a time.");
            // A client of its own with the long nightly limit, so a slow scan is not cut off by
            // the shorter limit of the usual client; the finally disposes it.
            var api = new SyncthingApiClient(baseUrl, apiKey, timeout: NightlyScanCallLimit);
            try
            {
                var all = Stopwatch.StartNew();
                var done = 0;
                foreach (var (id, name) in folders)
                {
                    if (ct.IsCancellationRequested || !_running) break;

                    // never scan while the engine is holding: no point, and no competing with the office
                    try
                    {
                        // The hold is asked again before each folder, so a pause that starts in
                        // the middle of the night stops the scan before the next folder.
                        if ((await api.GetHoldAsync(ct).ConfigureAwait(false)).Active)
                        {
                            FloSyncLog.WriteInfo("[FloSync] nightly full scan stopped: the engine holds (FloSync hold), " + done + " of " + folders.Count + " folder(s) scanned.");
                            return;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A hold that cannot be read does not stop the scan; only a hold that is
                        // known to be on does.
                        FloSyncLog.WriteWarn("[FloSync] nightly full scan: could not read the hold (" + ex.Message + "), going on.");
                    }

                    var one = Stopwatch.StartNew();
                    try
                    {
                        await api.ScanAsync(id, null, ct).ConfigureAwait(false);
                        done++;
                        FloSyncLog.WriteInfo("[FloSync] nightly full scan of " + name + " (" + id + ") took " + FormatDuration(one.Elapsed) + ".");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // One folder that fails is logged and the next one goes on; done counts
                        // only the folders that finished.
                        FloSyncLog.WriteWarn("[FloSync] nightly full scan of " + name + " (" + id + ") failed after " + FormatDuration(one.Elapsed) + ": " + ex.Message);
                    }
                }

                FloSyncLog.WriteInfo("[FloSync] nightly full scan ended: " + done + " of " + folders.Count + " folder(s) in " + FormatDuration(all.Elapsed) + ".");
            }
            finally
            {
                api.Dispose();
            }
        }

        private static string FormatDuration(TimeSpan t)
        {
            // Example: 3 h 5 min 20 s shows as "3 h 5 min", and 95 s shows as "1 min 35 s"; under
            // one minute, 4.25 s shows as "4.3 s".
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + " h " + t.Minutes + " min";
            if (t.TotalMinutes >= 1) return ((int)t.TotalMinutes) + " min " + t.Seconds + " s";
            return t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        // the local time of the last nightly scan, in the access marker folder so a restarted service
        // knows it already ran tonight. No folder, or no marker: never ran (so the first night scans).
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "missing marker means not ran")]
        private string? NightlyScanFile()
        {
            var folder = _site.AccessStateFolder;
            return folder == null ? null : Path.Combine(folder, NightlyScanFileName);
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "missing marker means not ran")]
        private DateTime? ReadNightlyLast()
        {
            try
            {
                var file = NightlyScanFile();
                // Roundtrip parsing reads back the "o" text that WriteNightlyLast wrote; an empty
                // or broken file gives null, so that night counts as not yet scanned.
                return file != null && File.Exists(file)
                    && DateTime.TryParse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                    ? t
                    : null;
            }
            catch
            {
                return null;
            }
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "a lost marker only means one more scan")]
        private void WriteNightlyLast(DateTime startedLocal)
        {
            try
            {
                var file = NightlyScanFile();
                if (file == null) return;
                File.WriteAllText(file, startedLocal.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                LogOnce("could not save the time of the nightly scan: " + ex.Message);
            }
        }

        public FloSyncPauseControl PauseSyncing
        {
            get
            {
                // A quick path with no lock once the control exists; the lock only makes sure two
                // first callers never build two controls.
                var control = Volatile.Read(ref _pauseControl);
                if (control != null) return control;

                lock (_pauseInit)
                {
                    return _pauseControl ??= new FloSyncPauseControl(PauseKeeper, PauseBy, PauseWaiting, KickPause);
                }
            }
        }

        public bool IsPaused => PauseKeeper.Confirmed != null;

        // the keeper is built once, with its file: the save and the 10 second step share it
        private FloSyncPauseKeeper PauseKeeper
        {
            get
            {
                // Two reads of the field: one without the lock, then one inside it, so only a
                // single keeper is built and Changed is hooked up only once.
                var kept = Volatile.Read(ref _pauseKeeper);
                if (kept != null) return kept;

                lock (_pauseInit)
                {
                    if (_pauseKeeper != null) return _pauseKeeper;
                    var built = new FloSyncPauseKeeper(PauseFile(), PauseRefusal);
                    // a change to the pause sets off a reconcile at once
                    built.Changed += (_, _) => _reconcileNow = true;
                    // The keeper is published only after Changed is hooked up, so a reader without
                    // the lock never sees a keeper that misses a reconcile.
                    Volatile.Write(ref _pauseKeeper, built);
                    return built;
                }
            }
        }

        // this PC's own Hold mark, taken from its confirmed pause. No file, or a read error, is no mark
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "a read error is no mark")]
        private FloSyncHoldMark? OwnHoldMark()
        {
            // A keeper with no file never has a mark; this PC does not hold.
            try { return PauseKeeper.Path == null ? null : FloSyncHoldMark.Of(PauseKeeper.Confirmed); }
            catch { return null; }
        }

        // a fingerprint of this PC's own Hold mark, for the view's cache
        private string PauseKey()
        {
            var mark = OwnHoldMark();
            // Example: since ticks 100 and until ticks 200 give "100-200"; with no mark the key is
            // empty.
            return mark == null ? "" : mark.SinceUtc.Ticks + "-" + mark.UntilUtc.Ticks;
        }

        // until when this PC's own pause runs. An unreadable file is no pause
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "an unreadable file counts as not held")]
        internal DateTime? OwnPausedUntil()
        {
            try { return PauseKeeper.Path != null ? PauseKeeper.Current?.UntilUtc : null; }
            catch { return null; }
        }

        // the other PCs that hold a pause: from their registration rows, with each PC's link file deciding
        // whenever it is at least as new as its row
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "if the lists cannot be read, nobody else is shown as holding")]
        internal IReadOnlySet<string> PausedOthers()
        {
            try
            {
                var now = DateTime.UtcNow;
                List<FloSyncLinkFile> links;
                // The list is read under the poll lock and then walked outside it; this relies on
                // the poll swapping in a new list rather than changing this one in place.
                lock (_pollLock) links = _linkFiles;
                var held = new HashSet<string>(FloSyncPausedPcs.OfEntries(_deviceEntries.Values.ToList(), now), StringComparer.OrdinalIgnoreCase);
                foreach (var f in links)
                {
                    _deviceEntries.TryGetValue(f.DeviceId, out var mine);
                    // The newer of the registration row and the link file decides; a hold found in
                    // either adds the PC, upper-cased to match the set's case-insensitive rule.
                    var latest = FloSyncHoldMark.Latest(mine?.UpdatedUtc, mine?.Hold, f.UpdatedUtc, f.Hold, now);
                    if (latest != null) held.Add(f.DeviceId.ToUpperInvariant());
                    else if (mine != null && f.UpdatedUtc >= mine.UpdatedUtc) held.Remove(f.DeviceId.ToUpperInvariant());
                }

                return held;
            }
            catch
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        // where a save lands by default: the shared pause file, see FloSyncPauseStore
        private string? PauseFile()
        {
            // A set option is used as given, even when this is not a server.
            if (_pauseFileOption != null) return _pauseFileOption;
            if (_site.Kind != FloSyncSiteKind.Server || _listFileOverride != null || !FloSyncSite.IsKnownRegistryFolder(_site.RegistryFolder))
                return null;
            return FloSyncPauseStore.DefaultPath;
        }

        private string? PauseRefusal()
        {
            return FloSyncPauseRules.CannotPauseReason(
                isServer: _site.Kind == FloSyncSiteKind.Server,
                keepsEveryFile: PcKeepAllNow(),
                engineCannotHold: false,
                available: true);
        }

        private string? PauseBy() => _site.ActorLabel;

        private FloSyncWaitingToSend PauseWaiting()
        {
            // With no in-place part, nothing is waiting to be sent: 0 files and 0 bytes.
            var (files, bytes) = _inPlace?.WaitingToSend() ?? (0, 0L);
            return new FloSyncWaitingToSend(files, bytes);
        }

        // wakes the loop once: the gate wants the engine stopped now rather than on the next regular step
        private void KickPause()
        {
            // Release only from zero so many kicks while the loop is busy add up to one extra
            // pass, not a queue of passes.
            try { if (_pauseKick.CurrentCount == 0) _pauseKick.Release(); }
            catch (SemaphoreFullException) { /* already pending */ }
            catch (ObjectDisposedException) { /* shutting down */ }
        }

        private void StartPauseLoop()
        {
            if (_pauseLoop != null || PauseKeeper.Path == null) return;
            _pauseLoop = Task.Run(() => PauseLoopAsync(_cts.Token));
        }

        // its own slow loop, not folder polling: it wakes every 10 seconds, or at once when kicked
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "one failed check must not stop the loop")]
        private async Task PauseLoopAsync(CancellationToken ct)
        {
            var last = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                var kicked = false;
                // A released kick ends the wait early and returns true; a timeout after 10 seconds
                // returns false and still goes on to the pace check.
                try { kicked = await _pauseKick.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }

                try
                {
                    var api = _running ? _api : null;
                    // Worked out before the engine check, so a pause whose until has passed is
                    // stepped at once on the next wake-up instead of waiting for the regular pace.
                    var pauseRunOut = _pauseAppliedUntil is DateTime appliedUntil && DateTime.UtcNow >= appliedUntil;
                    if (api == null) continue; // no engine to step yet
                    // a kick or a pause that has run out is stepped at once; otherwise at the regular pace
                    if (!kicked && !pauseRunOut && DateTime.UtcNow - last < PauseStepEvery()) continue;
                    last = DateTime.UtcNow;
                    await PauseStepAsync(api, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { LogPauseProblem("pause check failed: " + ex.Message); }
            }
        }

        // one pass: apply the shared file to the engine, carry confirmed holds into the UI, catch-up check
        internal async Task<FloSyncPauseStepResult> PauseStepAsync(SyncthingApiClient api, CancellationToken ct)
        {
            // A linked source so both shutdown and a 30 second limit end one engine step; the
            // limit keeps one stuck call from blocking the loop forever.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(30));
            var result = await PauseKeeper.StepAsync(new SyncthingHoldEngine(api), limit.Token).ConfigureAwait(false);

            if (result.Problem != null) LogPauseProblem(result.Problem);
            else _lastPauseProblem = "";

            ApplyPauseToPlaceholders(result.EngineUntilUtc, result.Resumed);
            // Uses the outer token, not the 30 second limit, so the catch-up status reads are not
            // cut short by the step's limit.
            await CatchUpCheckAsync(api, ct).ConfigureAwait(false);
            return result;
        }

        private TimeSpan PauseStepEvery()
        {
            var k = PauseKeeper;
            // A save not yet confirmed by the engine is retried every 10 seconds, faster than the
            // catch-up pace of 15 seconds or the usual check.
            if (k.Current != null && k.Confirmed == null) return TimeSpan.FromSeconds(10);     // a save is waiting to be applied
            if (k.NeedsCatchUp) return TimeSpan.FromSeconds(15);
            return PauseCheckEvery;
        }

        // once the engine is back up and there is no pause of its own, watch until folders are proven idle, then pausing is offered again
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "one failed check must not stop the loop")]
        private async Task CatchUpCheckAsync(SyncthingApiClient api, CancellationToken ct)
        {
            var k = PauseKeeper;
            // Only after a pause this PC let go of, with no new pause of its own; otherwise there
            // is nothing to catch up on.
            if (!k.NeedsCatchUp || k.Current != null || !k.LetGoEpoch.HasValue) return;
            if (await CaughtUpAsync(api, ct).ConfigureAwait(false))
            {
                k.MarkCaughtUp();
                FloSyncLog.WriteInfo("[FloSync] this computer has caught up after the pause: pausing is available again.");
            }
        }

        // "caught up" = nothing still catching up in place, nothing left to send on this PC,
        // and every folder that reports a status reports idle
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "an unreadable status just keeps waiting")]
        private async Task<bool> CaughtUpAsync(SyncthingApiClient api, CancellationToken ct)
        {
            try
            {
                if (_inPlace?.PauseCatchingUp() ?? false) return false;
                if (PauseWaiting().Files > 0) return false;
                foreach (var folder in AllWanted().ToList())
                {
                    JsonObject st;
                    try { st = await api.GetFolderStatusAsync(folder.Id, ct).ConfigureAwait(false); }
                    catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { continue; } // not configured on this PC
                    if (st != null && !IsIdleStatus(st)) return false;
                }

                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        // carries the engine's own until into the in-place placeholders and the log
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "the engine has the pause; the placeholders show approximate state")]
        private void ApplyPauseToPlaceholders(DateTime? until, bool resumed)
        {
            // Read before the new value is stored, so the paused and resumed lines are each logged
            // only once, on the change.
            var wasHeld = _pauseAppliedUntil.HasValue;
            _pauseAppliedUntil = until;
            try { _inPlace?.SetPause(until); } catch { /* placeholders are a view */ }
            if (until.HasValue && !wasHeld) FloSyncLog.WriteInfo("[FloSync] syncing is paused until " + until.Value.ToString("yyyy-MM-dd HH:mm") + " UTC.");
            // Resumed is also reported when this PC had no applied until of its own, so the
            // placeholders are poked and a reconcile is set off in that case as well.
            if ((resumed || wasHeld) && !until.HasValue)
            {
                FloSyncLog.WriteInfo("[FloSync] the pause is over: syncing resumes.");
                try { _inPlace?.PokeAll(); } catch { /* best effort */ }
                _reconcileNow = true; // reconcile again without waiting for the next tick
            }
        }

        private void LogPauseProblem(string msg)
        {
            // The same message twice in a row is logged once, so a repeating failure in the 10
            // second loop does not flood the log.
            if (msg == _lastPauseProblem) return;
            _lastPauseProblem = msg;
            FloSyncLog.WriteWarn("[FloSync] " + msg);
        }

        public IPhoneStore PhoneStore => _phones;

        public PhoneListRead PhoneLists => Volatile.Read(ref _phoneRead);

        // reads in the background, so no UI thread waits on the network; at most once per PhoneRefreshEvery,
        // unless forced after one of this service's own writes
        private void RefreshPhonesInBackground(DateTime nowUtc, bool force = false)
        {
            if (_phones == null) return;
            // Skips while the last ask is younger than PhoneRefreshEvery; the second test lets a
            // clock that went backwards (now earlier than the last ask) through, so a refresh is
            // never held up by a time jump.
            if (!force && nowUtc - _phoneAskedUtc < PhoneRefreshEvery && nowUtc >= _phoneAskedUtc) return;
            // Exchange sets the flag and returns the old value in one step, so only the caller
            // that sees 0 starts a read; the task's finally puts it back to 0 even when the read
            // throws.
            if (Interlocked.Exchange(ref _phoneReading, 1) == 1) return; // one read at a time
            _phoneAskedUtc = nowUtc;
            Task.Run(() =>
            {
                try { Volatile.Write(ref _phoneRead, _phones.Read(force)); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[FloSync] phones: " + ex.Message); }
                finally { Volatile.Write(ref _phoneReading, 0); }
            });
        }

        private List<FloSyncPhoneView> PhoneViews(DateTime nowUtc)
        {
            // kicks a background read, then shows what was last read
            RefreshPhonesInBackground(nowUtc);
            return PhoneAccessViews.Of(PhoneLists, nowUtc);
        }

        // the owner takes a phone off the office list; a removal reads the list again at once
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "a failed write is reported, not swallowed")]
        public PhoneWriteResult RemovePhone(string phoneId, string? removedBy, bool isOwner)
        {
            // With phones off the result says so and nothing is written.
            if (_phones is null) return new PhoneWriteResult(false, "Phones are not switched on.");
            var result = _phones.Remove(phoneId, removedBy, isOwner);
            // Only a removal that worked forces a read again, past the usual wait.
            if (result.Ok) RefreshPhonesInBackground(DateTime.UtcNow, force: true);
            return result;
        }

        // the most recent list mirror result, for the view and the log
        public CloudListMirrorResult? LastListMirror { get; private set; }

        // kicked once in a while, not on every tick. Every result is in LastListMirror for the view and the log
        private void MirrorListsInBackground(DateTime nowUtc)
        {
            if (_listMirror == null) return;
            // Same pace rule as the phones: a time earlier than the last ask counts as due, so a
            // clock set back never stops the mirror for good.
            if (nowUtc - _listMirrorAskedUtc < ListMirrorEvery && nowUtc >= _listMirrorAskedUtc) return;
            // One mirror run at a time; the flag goes back to 0 in the task's finally, whatever
            // the run does.
            if (Interlocked.Exchange(ref _listMirroring, 1) == 1) return;
            _listMirrorAskedUtc = nowUtc;
            Task.Run(() =>
            {
                try { MirrorListsCore(); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[FloSync] list mirror: " + ex.Message); }
                finally { Volatile.Write(ref _listMirroring, 0); }
            });
        }

        // now, for a test or for a manual retry
        public CloudListMirrorResult? MirrorListsNow()
            => _listMirror == null ? null : MirrorListsCore();

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "an unreadable local file is mirrored as unknown data")]
        private CloudListMirrorResult MirrorListsCore()
        {
            FolderListRead folders;
            try { folders = _folderStore.Read(); }
            catch { folders = new FolderListRead(FloSyncFolders.None, FolderListStatus.Unreadable, Array.Empty<string>()); }
            AccessRead access;
            try { access = AccessVersions.Upgrade(_access.ReadStore(), AccessFolderList()); }
            catch { access = AccessRead.Unreadable; }
            var input = new CloudListMirrorInput(_myId, Environment.MachineName, _site.UserLabel, folders, access);
            var r = _listMirror.Run(input, DateTime.UtcNow);
            LastListMirror = r;
            return r;
        }

        // signs every phone of that account out; the phone store decides who may
        public PhoneWriteResult SignOutEverywhere(string userId, bool isOwner)
            => _phones is null ? new PhoneWriteResult(false, "Phones are not switched on.") : _phones.SignOutEverywhere(userId, isOwner);

        // notices another PC recorded about removals on this one; none on the server
        public IReadOnlyList<RemovalNotice> RemovalNotices()
        {
            if (_site.Kind == FloSyncSiteKind.Server) return Array.Empty<RemovalNotice>();
            // A failure gives an empty list, so the page still shows when the notices cannot be
            // read.
            try { return _access.RemovalNotices(); }
            catch { return Array.Empty<RemovalNotice>(); }   // the list must stay available without the notices
        }

        public void DismissRemovalNotice(string id) { try { _access.DismissRemovalNotice(id); } catch { /* the card stays, which is safe */ } }

        // --- PCs removed and added back, from the office network ---

        // the PCs owners have removed from this network, for the management page
        public IReadOnlyList<FloSyncRemovedPc> RemovedPcList() => _access.RemovedPcsNow();

        // the folder that holds the list of removed PCs; null when there is no such list
        private string? RemovedPcsFolder()
        {
            var file = _access.RemovedPcsFile;
            return file == null ? null : Path.GetDirectoryName(file);
        }

        // whether a device is this office's server: by the access view, or by its registration named Server
        private bool IsServerDevice(string id)
        {
            if (_access.View?.World?.IsServer(id) == true) return true;
            // The registration name is checked without case, as a fallback when the access view
            // does not know the device.
            return _deviceEntries.TryGetValue(id, out var e) && string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase);
        }

        // whether the device is known: from this run's registrations, else from a fresh read of the registry folder
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "an unreadable list means the device is not known")]
        private bool KnowsDevice(string id)
        {
            if (_deviceEntries.ContainsKey(id)) return true;
            // The fresh read compares IDs after they are normalized, the same form that
            // RemovePcRefusal passes in.
            try { return FloSyncRegistry.ReadAll(_registryFolder, null, DateTime.UtcNow).Any(x => string.Equals(FloSyncAccess.NormalizeDevice(x.DeviceId), id, StringComparison.Ordinal)); }
            catch { return false; }
        }

        // why a PC may not be removed, or null when it may
        public string? RemovePcRefusal(string deviceId)
        {
            var id = FloSyncAccess.NormalizeDevice(deviceId);
            return RemovedPcChange.RemoveRefusal(id, _myId, IsServerDevice(id), KnowsDevice(id), RemovedPcList());
        }

        public FolderAddResult RemovePcFromNetwork(string deviceId, bool isOwner)
        {
            if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.");
            if (_site.Kind != FloSyncSiteKind.Server) return new FolderAddResult(false, "This can only be changed from a PC.");
            // same pre-write gate as the other changes
            if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable);
            var store = _access.Store;
            if (store is not { CanWrite: true }) return new FolderAddResult(false, "Access can only be changed from a PC.");
            var id = FloSyncAccess.NormalizeDevice(deviceId);
            var refused = RemovePcRefusal(id);
            if (refused != null) return new FolderAddResult(false, refused);
            var removedFolder = RemovedPcsFolder();
            if (removedFolder == null) return new FolderAddResult(false, "The list of removed computers is not available on this computer.");
            var name = HistoryNameOf(id);
            // With no history name, the first 7 characters of the ID are used; this takes for
            // granted that the normalized ID has at least 7.
            var result = RemovedPcChange.Remove(removedFolder, store, id, name.Length > 0 ? name : id[..7], StopBy(), DateTime.UtcNow, _history, VersionOf(id));
            if (result.Ok) _reconcileNow = true;   // take it off this computer straight away, same as adding one back
            return result;
        }

        public FolderAddResult AddPcBack(string deviceId, bool isOwner)
        {
            if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.");
            if (_site.Kind != FloSyncSiteKind.Server) return new FolderAddResult(false, "This can only be changed from a PC.");
            if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable);
            var id = FloSyncAccess.NormalizeDevice(deviceId);
            var refused = RemovedPcChange.AddBackRefusal(id, RemovedPcList());
            if (refused != null) return new FolderAddResult(false, refused);
            var removedFolder = RemovedPcsFolder();
            if (removedFolder == null) return new FolderAddResult(false, "The list of removed computers is not available on this computer.");
            var name = HistoryNameOf(id);
            var recorded = RemovedPcs.Find(RemovedPcList(), id);
            // The name falls back from the history, to the name recorded at removal, to the first
            // 7 characters of the ID.
            var result = RemovedPcChange.AddBack(removedFolder, id, name.Length > 0 ? name : recorded?.Name ?? id[..7], _history);
            if (result.Ok) _reconcileNow = true;   // point this PC at the shares again at once, instead of at the next tick
            return result;
        }

        private string? ResilioRemoveFolder => _takeoverOptions?.ResilioRemoveFolder ?? ResilioShareRemoval.FolderFor(_site);

        private string? ResilioRemoveStateFile
        {
            get
            {
                var file = _takeoverOptions?.ResilioRemoveStateFile;
                if (file == null)
                {
                    var folder = _site.AccessStateFolder;
                    if (folder == null) return null;
                    // Without an option, the state file sits in the access state folder; with
                    // neither, there is no worker.
                    file = Path.Combine(folder, "resilio-remove-state.json");
                }

                return file;
            }
        }

        private ResilioRemoveWorker? ResilioRemover()
        {
            if (_resilioRemover != null) return _resilioRemover;
            var folder = ResilioRemoveFolder;
            var stateFile = ResilioRemoveStateFile;
            if (folder == null || stateFile == null) return null;
            // Built once and kept; while the folder or the state file is missing, null is returned
            // and the next call tries again.
            return _resilioRemover = new ResilioRemoveWorker(
                folder,
                stateFile,
                _takeoverOptions?.StaleCopyBin ?? new ShellRecycleBin(),
                new RemovedCopiesStore(_takeoverOptions?.RemovedCopiesRoot ?? RemovedCopiesStore.DefaultRoot, _takeoverOptions?.Now, true));
        }
    }
}
