/*
 * Handles the cloud side of the editing locks and the release of this machine's own locks.
 * PollCloudLocksAsync reads unreleased rows from the flodrive_locks table and maps them to local
 * paths. It swaps the resulting snapshot into _cloud, and ApplyCloudSnapshot compares it with the
 * previous snapshot, so new or changed rows make files read-only and vanished rows go to
 * EvaluateForeignLock. That method delays clearing with a recheck timer unless the release was
 * explicit. ReleaseOwnNowAsync deletes own lock files before releasing the cloud row, then
 * re-checks for a foreign lock. Shared dictionaries and sets are touched under _gate, while _cloud
 * is read with Volatile and replaced with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Cross-machine editing locks for documents inside FloSync folders: own lock files are
    /// released when their document closes, and foreign locks (from lock files or from the
    /// flodrive_locks table) make the document read-only on this machine.
    /// </summary>
    public sealed partial class FloDriveLockWorker : IDisposable
    {
        /// <summary>
        /// Releases this machine's lock on a target: first the lock files, then the cloud row, then
        /// a re-check for foreign locks; the _releasing set makes concurrent calls for the same
        /// path collapse into one.
        /// </summary>
        private async Task ReleaseOwnNowAsync(string targetPath, string? extraFlock, string reason)
        {
            lock (_gate)
            {
                // Add returns false when the path is already present, which means another release
                // of this target is in progress, so this call does nothing.
                if (!_releasing.Add(targetPath)) return;
            }
            try
            {
                string? ownFlock;
                lock (_gate) _ownFlocks.TryGetValue(targetPath, out ownFlock);
                // When the tracked own lock file cannot be deleted, the method stops here and
                // leaves _ownFlocks and _ownClosedSince untouched so a later sweep can try again;
                // the cloud row is not released in that case, and the finally block still runs.
                if (ownFlock != null && !TryDeleteLockFile(ownFlock, "owner document closed")) return;

                // The result only stays true if every deletion succeeded; the extra lock file is
                // deleted only when it still exists on disk.
                var deleted = DeleteOwnFlocksForTarget(targetPath);
                if (extraFlock != null && File.Exists(extraFlock))
                    deleted &= TryDeleteLockFile(extraFlock, "own orphaned lock");

                lock (_gate)
                {
                    _ownFlocks.Remove(targetPath);
                    _ownClosedSince.Remove(targetPath);
                }

                // A failed cloud release is logged and swallowed, so the local cleanup already
                // done stays in effect.
                var target = TryBuildTarget(targetPath);
                if (target.HasValue)
                {
                    try
                    {
                        await ReleaseLockAsync(target.Value).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[FloDriveLocks] cloud release failed: " + ex.Message);
                    }
                }
                Logger.Info("[FloDriveLocks] released own lock (" + reason + "): " + Path.GetFileName(targetPath));

                // Once the own lock is fully gone, a foreign lock that already exists is applied
                // straight away, unless this machine still has the document open for editing.
                if (deleted && TryGetForeignLockInfo(targetPath, out var owner, out var fromCloud) && !IsOwnEditOpen(targetPath))
                    ApplyForeignLock(targetPath, Path.GetFileName(targetPath), owner, fromCloud);
            }
            finally
            {
                // Runs on every exit, including the early return above, so the path can be
                // released again later.
                lock (_gate) _releasing.Remove(targetPath);
                UpdatePollRates();
            }
        }

        /// <summary>
        /// Copies _ownFlocks under the lock so the loop can run outside it while ReleaseOwnNowAsync
        /// removes entries. Releases are awaited one after another, and the sweep stops as soon as
        /// the worker is disposed.
        /// </summary>
        private async Task SweepTrackedOwnFlocksAsync()
        {
            List<KeyValuePair<string, string>> tracked;
            lock (_gate) tracked = _ownFlocks.ToList();
            foreach (var entry in tracked)
            {
                if (_disposed) return;
                switch (EvaluateOwnClose(entry.Key))
                {
                    // Closed but not yet due: only a later check is scheduled. States other than
                    // the two handled here leave the entry alone.
                    case OwnCloseState.ClosedWaiting:
                        ScheduleOwnReleaseCheck(entry.Key, null);
                        break;
                    case OwnCloseState.ClosedDue:
                        await ReleaseOwnNowAsync(entry.Key, null, "tracked doc closed").ConfigureAwait(false);
                        break;
                }
            }
        }

        /// <summary>
        /// The release task is discarded on purpose; its exceptions are caught and logged inside,
        /// and nothing is started when no target can be built for the path.
        /// </summary>
        private void ReleaseRowFireAndForget(string targetPath)
        {
            var target = TryBuildTarget(targetPath);
            if (!target.HasValue) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    await ReleaseLockAsync(target.Value).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[FloDriveLocks] cloud release failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Both timestamps of the test snapshot are set to Clock(), so each row counts as live
        /// until the stale window passes. No read-only change happens, because ApplyCloudSnapshot
        /// is not called.
        /// </summary>
        internal void SetCloudSnapshotForTest(params (string Path, Guid LockedBy, string Name)[] rows)
        {
            var now = Clock();
            var snapshotRows = new Dictionary<string, CloudLock>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
                snapshotRows[row.Path] = new CloudLock(Guid.NewGuid(), row.LockedBy, row.Name, null, row.Path, now, now);
            Volatile.Write(ref _cloud, new CloudSnapshot(snapshotRows, now, now));
        }

        internal void WatchFolderForTest(string folderName, string localFolder)
        {
            // The FileSystemWatcher is created without a path or events enabled, so this only
            // registers the folder for the path lookups below, replacing any entry for the same
            // local folder.
            var folder = new FloDriveConnectedFolder(folderName, localFolder, null);
            lock (_gate)
            {
                _watched[localFolder] = new WatchedFolder(folder, new FileSystemWatcher());
            }
        }

        /// <summary>
        /// Returns the first watched folder whose local root contains the path, found by a non-null
        /// relative path, or null when none does.
        /// </summary>
        private FloDriveConnectedFolder? FolderOfForTest(string path)
        {
            lock (_gate)
            {
                foreach (var watched in _watched.Values)
                {
                    if (FloDriveLockPolicy.BuildRelativePath(watched.Folder.LocalFolder, path) != null)
                        return watched.Folder;
                }
            }
            return null;
        }

        internal Task ArtifactEventForTest(string artifactPath, bool appeared)
        {
            var folder = FolderOfForTest(artifactPath);
            if (!folder.HasValue)
                throw new InvalidOperationException("not in a watched folder: " + artifactPath);
            return HandleArtifactAsync(folder.Value, artifactPath, appeared);
        }

        internal Task ConfirmOpenForTest(string markerPath)
        {
            var folder = FolderOfForTest(markerPath);
            if (!folder.HasValue)
                throw new InvalidOperationException("not in a watched folder: " + markerPath);
            // BuildLockTarget is expected to succeed for a path inside a watched folder; a null
            // result makes .Value throw.
            return ConfirmFlockAsync(markerPath, BuildLockTarget(folder.Value, markerPath)!.Value);
        }

        /// <summary>
        /// Liveness is judged on the server's clock: the local time since the snapshot is added to
        /// its server time. For example, a snapshot with server time 12:00:00 taken 30 s ago is
        /// checked at 12:00:30. A negative age from a clock change counts as zero, and a snapshot
        /// older than the stale window is ignored completely.
        /// </summary>
        private bool TryGetLiveCloudRow(string targetPath, [NotNullWhen(true)] out CloudLock? row)
        {
            var snapshot = Volatile.Read(ref _cloud);
            var age = Clock() - snapshot.LocalAt;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age <= FloDriveLockPolicy.CloudHeartbeatStaleAfter
                && snapshot.Rows.TryGetValue(targetPath, out var found)
                && FloDriveLockPolicy.IsCloudRowLive(found.HeartbeatAt, found.LockedAt, snapshot.ServerNow + age))
            {
                row = found;
                return true;
            }
            row = null;
            return false;
        }

        /// <summary>
        /// force clears the snapshot whatever its age. Otherwise it is cleared only once its local
        /// age passes the stale window, and an already empty snapshot is left alone.
        /// </summary>
        private void ClearCloudSnapshotIfStale(bool force)
        {
            var current = Volatile.Read(ref _cloud);
            if (current.Rows.Count == 0) return;
            if (!force && Clock() - current.LocalAt <= FloDriveLockPolicy.CloudHeartbeatStaleAfter) return;

            var empty = new CloudSnapshot(new Dictionary<string, CloudLock>(StringComparer.OrdinalIgnoreCase), DateTimeOffset.MinValue, Clock());
            // Exchange hands back the replaced snapshot, so every row it held is treated as
            // vanished; activePaths is null because no server listing backs this clear.
            var previous = Interlocked.Exchange(ref _cloud, empty);
            ApplyCloudSnapshot(previous.Rows, empty.Rows, null);
        }

        /// <summary>
        /// Returns the path with the file name as the directory listing spells it. It tries the
        /// name itself first, then the name plus ".rsls"; in the second case the suffix is stripped
        /// so the result still names the document. Any failure or missing directory gives back the
        /// input unchanged.
        /// </summary>
        private static string ResolveDisplayCase(string local)
        {
            try
            {
                var dir = Path.GetDirectoryName(local);
                if (dir == null || !Directory.Exists(dir)) return local;
                var name = Path.GetFileName(local);
                foreach (var candidate in new[] { name, name + ".rsls" })
                {
                    var match = Directory.EnumerateFiles(dir, candidate).FirstOrDefault();
                    if (match == null) continue;
                    var found = Path.GetFileName(match);
                    if (found.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase))
                        found = found.Substring(0, found.Length - ".rsls".Length);
                    return Path.Combine(dir, found);
                }
            }
            catch { }
            return local;
        }

        /// <summary>
        /// A valid foreign lock file takes precedence over a live cloud row; fromCloud reports
        /// which source won, and owner is empty when there is no foreign lock.
        /// </summary>
        private bool TryGetForeignLockInfo(string targetPath, out string owner, out bool fromCloud)
        {
            if (TryGetBestValidForeignFlock(targetPath, out var flock))
            {
                owner = DisplayOwner(flock.Owner);
                fromCloud = false;
                return true;
            }
            if (TryGetLiveCloudRow(targetPath, out var row))
            {
                owner = row.Name;
                fromCloud = true;
                return true;
            }
            owner = "";
            fromCloud = false;
            return false;
        }

        /// <summary>
        /// Applies a present foreign lock at once. A target that was never locked is cleared at
        /// once. A target that was locked but whose lock has disappeared is cleared only after an
        /// explicit release or after the policy's absence period, and until then one recheck timer
        /// per path keeps re-evaluating.
        /// </summary>
        private void EvaluateForeignLock(string targetPath, string targetName, string ownerForLog, bool explicitRelease = false)
        {
            if (_disposed) return;

            if (TryGetForeignLockInfo(targetPath, out var owner, out var fromCloud))
            {
                CancelForeignClear(targetPath);
                ApplyForeignLock(targetPath, targetName, owner, fromCloud);
                return;
            }

            bool wasLocked;
            lock (_gate)
                wasLocked = _activeForeignLocks.Contains(targetPath) || _foreignReadOnlyApplied.Contains(targetPath);
            if (!wasLocked)
            {
                CancelForeignClear(targetPath);
                ClearForeignLock(targetPath, targetName, ownerForLog);
                return;
            }

            var now = Clock();
            DateTimeOffset absentSince;
            lock (_gate)
            {
                // The absence start is recorded only on the first miss, so repeated evaluations
                // measure from that moment instead of restarting the wait.
                if (!_foreignAbsentSince.TryGetValue(targetPath, out absentSince))
                {
                    absentSince = now;
                    _foreignAbsentSince[targetPath] = now;
                }
            }

            if (explicitRelease || FloDriveLockPolicy.ShouldClearForeignLock(absentSince, now))
            {
                CancelForeignClear(targetPath);
                ClearForeignLock(targetPath, targetName, ownerForLog);
                return;
            }

            lock (_gate)
            {
                // Checking _disposed and the existing timer inside the lock keeps a second timer
                // from being registered for the same path.
                if (_disposed || _foreignClearTimers.ContainsKey(targetPath)) return;
                _foreignClearTimers[targetPath] = StartRecheck(FloDriveLockPolicy.ForeignRecheckDelay, () =>
                {
                    IDisposable? timer;
                    // The callback removes its own entry before re-evaluating, so that evaluation
                    // can register a fresh timer if the lock is still only absent. It never passes
                    // explicitRelease.
                    lock (_gate) _foreignClearTimers.Remove(targetPath, out timer);
                    timer?.Dispose();
                    try
                    {
                        EvaluateForeignLock(targetPath, targetName, ownerForLog);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[FloDriveLocks] unlock re-check failed: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Resets the absence start and disposes any pending recheck timer; the dispose happens
        /// outside the lock.
        /// </summary>
        private void CancelForeignClear(string targetPath)
        {
            IDisposable? timer;
            lock (_gate)
            {
                _foreignAbsentSince.Remove(targetPath);
                _foreignClearTimers.Remove(targetPath, out timer);
            }
            timer?.Dispose();
        }

        /// <summary>
        /// Without a signed-in user, the cloud snapshot is dropped at once. The _cloudPolling flag
        /// lets only one poll run at a time, and overlapping calls simply return.
        /// </summary>
        internal async Task PollCloudLocksAsync()
        {
            if (_disposed) return;
            if (_supabase == null || !_supabase.IsSignedIn || _userId == Guid.Empty)
            {
                ClearCloudSnapshotIfStale(true);
                return;
            }
            if (Interlocked.Exchange(ref _cloudPolling, 1) == 1) return;
            try
            {
                List<FloDriveConnectedFolder> folders;
                lock (_gate) folders = _watched.Values.Select(w => w.Folder).ToList();
                if (folders.Count == 0) return;

                // After the heartbeat column was found missing, it is left out of the query until
                // the probe time passes, then tried again.
                var useHeartbeat = !_heartbeatColumnMissing || Clock() >= _heartbeatColumnProbeAfter;
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                if (_disposed) return;

                using var http = CreateLockHttp();
                HttpResponseMessage? response = null;
                var body = "";
                // At most two requests: the second is sent only when a query with the heartbeat
                // column fails with 400 and one of the checked error markers appears in the body.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    response?.Dispose();
                    var select = "id,folder_name,relative_path,locked_by,locked_by_name,machine,locked_at" + (useHeartbeat ? ",heartbeat_at" : "");
                    // Asks only for unreleased rows, newest lock first, capped at 500 rows.
                    response = await http.GetAsync("/rest/v1/flodrive_locks?select=" + select + "&released_at=is.null&order=locked_at.desc&limit=500").ConfigureAwait(false);
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (_disposed)
                    {
                        response.Dispose();
                        return;
                    }
                    // A table without heartbeat_at answers 400: retry without the column and probe again later.
                    if (response.IsSuccessStatusCode || !useHeartbeat || response.StatusCode != HttpStatusCode.BadRequest
                        || (!body.Contains("42703") && !body.Contains("heartbeat_at", StringComparison.OrdinalIgnoreCase)))
                        break;
                    _heartbeatColumnMissing = true;
                    _heartbeatColumnProbeAfter = Clock() + TimeSpan.FromMinutes(10);
                    useHeartbeat = false;
                }

                using (response)
                {
                    // On failure the previous snapshot stays in use until it goes stale, so
                    // existing foreign locks do not drop at the first network error.
                    if (response == null || !response.IsSuccessStatusCode)
                    {
                        WarnCloudThrottled($"poll failed {(int)(response?.StatusCode ?? default(HttpStatusCode))} (keeping previous lock set until it expires)");
                        ClearCloudSnapshotIfStale(false);
                        return;
                    }
                    if (useHeartbeat) _heartbeatColumnMissing = false;

                    var rows = JsonSerializer.Deserialize<List<LockRow>>(body, JsonOptions);
                    if (rows == null)
                    {
                        ClearCloudSnapshotIfStale(false);
                        return;
                    }

                    // The response Date header serves as the server's current time for heartbeat
                    // checks, falling back to local UTC when the header is absent.
                    var serverNow = response.Headers.Date ?? DateTimeOffset.UtcNow;
                    var next = new Dictionary<string, CloudLock>(StringComparer.OrdinalIgnoreCase);
                    var activePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in rows)
                    {
                        // Rows without a locking user are skipped. A row by this user is skipped
                        // when its machine is blank or this machine; the same user's rows from
                        // other machines still count as foreign.
                        if (row.LockedBy == Guid.Empty) continue;
                        // Our own rows from this machine are not foreign locks.
                        if (row.LockedBy == _userId && (string.IsNullOrWhiteSpace(row.Machine)
                            || string.Equals(row.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        var live = FloDriveLockPolicy.IsCloudRowLive(row.HeartbeatAt, row.LockedAt, serverNow);
                        // A row may map into several watched folders that share its folder name.
                        foreach (var folder in folders)
                        {
                            if (!string.Equals(folder.FolderName, row.FolderName, StringComparison.OrdinalIgnoreCase)
                                || !FloDriveLockPolicy.TryMapRelativePath(folder.LocalFolder, row.RelativePath, out var localPath))
                                continue;
                            // Every mapped row is recorded as active, live or not, so a row whose
                            // heartbeat went stale is not later taken as an explicit release; only
                            // live rows enter the snapshot.
                            activePaths.Add(localPath);
                            if (!live) continue;
                            localPath = ResolveDisplayCase(localPath);
                            // Blank owner names are shown as "another user".
                            var name = string.IsNullOrWhiteSpace(row.LockedByName) ? "another user" : row.LockedByName.Trim();
                            next[localPath] = new CloudLock(row.Id, row.LockedBy, name, row.Machine, localPath, row.HeartbeatAt, row.LockedAt);
                        }
                    }
                    if (_disposed) return;

                    // The new snapshot is published before applying, so lookups made while
                    // applying already see it; the returned previous snapshot drives the diff.
                    var previous = Interlocked.Exchange(ref _cloud, new CloudSnapshot(next, serverNow, Clock()));
                    _lastCloudCheckUtc = DateTime.UtcNow;
                    _lastCloudCheckResult = $"ok, {next.Count} foreign lock(s)";
                    ApplyCloudSnapshot(previous.Rows, next, activePaths);
                }
            }
            catch (Exception ex)
            {
                // The clear is wrapped so a second failure cannot escape the catch block.
                WarnCloudThrottled("poll failed: " + ex.Message + " (keeping previous lock set until it expires)");
                try { ClearCloudSnapshotIfStale(false); } catch { }
            }
            finally
            {
                // Always resets the single-poll flag, whichever path the method took.
                Interlocked.Exchange(ref _cloudPolling, 0);
                UpdatePollRates();
            }
        }

        /// <summary>
        /// Rows in next whose row id is already in _cloudApplied are skipped unless the file has
        /// become writable again with no live edit marker; new rows, or rows whose id changed,
        /// apply read-only and record the id. Rows only in previous drop their id and go through
        /// EvaluateForeignLock, with the release counted as explicit or not by the policy from
        /// activePaths.
        /// </summary>
        private void ApplyCloudSnapshot(IReadOnlyDictionary<string, CloudLock> previous, IReadOnlyDictionary<string, CloudLock> next, IReadOnlySet<string>? activePaths)
        {
            foreach (var (path, row) in next)
            {
                // A live row from an owner means that owner's lock files count again, so earlier
                // released-file records for that owner are dropped first.
                ForgetReleasedFlocks(path, row);
                bool alreadyApplied;
                lock (_gate)
                    alreadyApplied = _cloudApplied.TryGetValue(path, out var appliedId) && appliedId == row.Id;
                if (alreadyApplied)
                {
                    // Re-apply only when the file was re-made writable and nobody here is editing it.
                    bool needsReapply;
                    // Any error reading the file is treated as needing no re-apply.
                    try
                    {
                        needsReapply = File.Exists(path)
                            && !File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)
                            && !AnyLiveEditMarker(path);
                    }
                    catch
                    {
                        needsReapply = false;
                    }
                    if (!needsReapply) continue;
                }
                CancelForeignClear(path);
                ApplyForeignLock(path, Path.GetFileName(path), row.Name, true);
                lock (_gate) _cloudApplied[path] = row.Id;
            }

            foreach (var (path, row) in previous)
            {
                if (next.ContainsKey(path)) continue;
                lock (_gate) _cloudApplied.Remove(path);
                var explicitRelease = FloDriveLockPolicy.IsExplicitRelease(true, activePaths?.Contains(path));
                // On an explicit release, the owner's remaining lock files are remembered as
                // released, so they do not keep the file locked while their deletion syncs.
                if (explicitRelease) NoteCloudRowReleased(path, row);
                EvaluateForeignLock(path, Path.GetFileName(path), row.Name, explicitRelease);
            }
        }

        /// <summary>
        /// The key has the form name@machine passed through SafeFlockName, for matching against
        /// lock file owners; rows without a machine give null, and released-file tracking is
        /// skipped for them.
        /// </summary>
        private static string? FlockOwnerKeyOf(CloudLock row)
        {
            if (!string.IsNullOrWhiteSpace(row.Machine))
                return SafeFlockName(row.Name + "@" + row.Machine.Trim());
            return null;
        }

        /// <summary>
        /// The identity is the trimmed owner plus the stamp to the minute in the form "yyyy-MM-dd
        /// HHmm", so two lock files from one owner in the same minute share one identity.
        /// </summary>
        private static string FlockIdentity(ParsedFlock flock) =>
            flock.Owner.Trim() + "|" + flock.Stamp.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Scans the target's directory for lock files naming this target and this row's owner, and
        /// records their identities with the current time, replacing any earlier set for the path.
        /// IO errors or no matches leave nothing recorded.
        /// </summary>
        private void NoteCloudRowReleased(string targetPath, CloudLock row)
        {
            var ownerKey = FlockOwnerKeyOf(row);
            if (ownerKey == null) return;

            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var dir = Path.GetDirectoryName(targetPath);
                if (dir == null || !Directory.Exists(dir)) return;
                var targetName = Path.GetFileName(targetPath);
                foreach (var file in Directory.EnumerateFiles(dir, "*.flock*"))
                {
                    if (TryParseFlockPath(file, out var flock)
                        && string.Equals(flock.TargetName, targetName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(flock.Owner.Trim(), ownerKey, StringComparison.OrdinalIgnoreCase))
                        ids.Add(FlockIdentity(flock));
                }
            }
            catch
            {
                return;
            }
            if (ids.Count == 0) return;

            lock (_gate)
            {
                _releasedFlocks[targetPath] = new ReleasedFlocks(ids, Clock());
            }
            Logger.Info($"[FloDriveLocks] {Path.GetFileName(targetPath)}: {row.Name} released the lock; its lock file ({ids.Count}) no longer counts while the deletion syncs.");
        }

        /// <summary>
        /// Removes only identities that start with this owner's key and a bar, and drops the path
        /// entry once it is empty; other owners' records stay.
        /// </summary>
        private void ForgetReleasedFlocks(string targetPath, CloudLock row)
        {
            var ownerKey = FlockOwnerKeyOf(row);
            if (ownerKey == null) return;
            var prefix = ownerKey + "|";
            lock (_gate)
            {
                if (!_releasedFlocks.TryGetValue(targetPath, out var released)) return;
                released.Ids.RemoveWhere(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (released.Ids.Count == 0) _releasedFlocks.Remove(targetPath);
            }
        }

        private bool IsReleasedFlock(string targetPath, ParsedFlock flock)
        {
            lock (_gate)
            {
                return _releasedFlocks.TryGetValue(targetPath, out var released) && released.Ids.Contains(FlockIdentity(flock));
            }
        }

        /// <summary>
        /// Entries are pruned by the time they were noted. The keys are listed first so the
        /// dictionary is not modified while it is being enumerated.
        /// </summary>
        private void PruneReleasedFlocks()
        {
            var now = Clock();
            lock (_gate)
            {
                foreach (var key in _releasedFlocks.Where(kv => now - kv.Value.At > FlockStaleAfter).Select(kv => kv.Key).ToList())
                    _releasedFlocks.Remove(key);
            }
        }

        private void NoteError(string message)
        {
            // Stored errors are cut to 200 characters.
            _lastError = message.Length > 200 ? message.Substring(0, 200) : message;
        }

        /// <summary>
        /// Returns null after disposal. Locks count as active only with a cloud user who is signed
        /// in or has an id source, and with no held folder left unwatched.
        /// </summary>
        internal FloSyncLockState? CurrentState()
        {
            if (_disposed) return null;

            int watched, held, unwatched;
            lock (_gate)
            {
                watched = _watched.Count;
                held = _heldFloSyncFolders;
                unwatched = _unwatchedHeldFolders;
            }

            var cloudReady = HasCloudUser && ((_supabase?.IsSignedIn ?? false) || CurrentUserIdSource != null);
            var active = cloudReady && unwatched == 0;
            var now = DateTime.UtcNow;
            // _inactiveSinceUtc keeps the time of the first inactive call and is reset only when a
            // later call finds the worker active again.
            if (active)
                _inactiveSinceUtc = null;
            else
                _inactiveSinceUtc ??= now;

            // A missing user takes precedence over unwatched folders, which take precedence over
            // the last recorded error.
            var error = _lastError;
            if (!cloudReady)
                error = "no signed-in user for cloud locks";
            else if (unwatched > 0)
                error = $"{unwatched} FloSync folder(s) not watched";

            return new FloSyncLockState(cloudReady, watched, held, unwatched, _lastCloudCheckUtc, error, _inactiveSinceUtc, now);
        }

        private void LogHourlySummaryIfDue()
        {
            var now = DateTime.UtcNow;
            // Logs at most once per SummaryEvery; the timestamp is updated before logging.
            if (now - _lastSummaryUtc < SummaryEvery) return;
            _lastSummaryUtc = now;
            Logger.Info("[FloDriveLocks] " + SummaryLine());
        }

        internal string SummaryLine()
        {
            int watched, foreignLocks, held, unwatched;
            lock (_gate)
            {
                watched = _watched.Count;
                foreignLocks = _foreignLockOwners.Count;
                held = _heldFloSyncFolders;
                unwatched = _unwatchedHeldFolders;
            }
            // The time of the last check is shown in local time once a successful poll has set
            // _lastCloudCheckUtc; until then only the result text appears.
            var lastCheck = _lastCloudCheckUtc is { } checkedAt
                ? $"{_lastCloudCheckResult} at {checkedAt.ToLocalTime():HH:mm:ss}"
                : _lastCloudCheckResult;
            return $"summary: watching {watched} folder(s) ({held} FloSync held, {unwatched} not watched), " +
                $"cloud user {(HasCloudUser ? "present" : "MISSING")}, last cloud check {lastCheck}, foreign locks applied {foreignLocks}";
        }

        /// <summary>
        /// Sets ReadOnly again on foreign-locked files that exist, are currently writable and have
        /// no live edit marker. A failure on one file is logged and the loop moves on; provenance
        /// is saved once if anything changed, and the count of files changed is returned.
        /// </summary>
        internal int ReapplyForeignReadOnly()
        {
            List<KeyValuePair<string, string>> owners;
            lock (_gate) owners = _foreignLockOwners.ToList();

            var reapplied = 0;
            foreach (var (path, owner) in owners)
            {
                if (_disposed) break;
                try
                {
                    if (!File.Exists(path)) continue;
                    var attributes = File.GetAttributes(path);
                    if (attributes.HasFlag(FileAttributes.ReadOnly) || AnyLiveEditMarker(path)) continue;
                    File.SetAttributes(path, attributes | FileAttributes.ReadOnly);
                    // Recording the path in _foreignReadOnlyApplied marks the read-only flag as
                    // set here.
                    lock (_gate) _foreignReadOnlyApplied.Add(path);
                    reapplied++;
                    Logger.Info($"[FloDriveLocks] read-only re-applied (file was re-made): {Path.GetFileName(path)} (edited by {owner})");
                }
                catch (Exception ex)
                {
                    Logger.Warn("[FloDriveLocks] read-only re-apply failed for " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            if (reapplied > 0) SaveReadOnlyProvenance();
            return reapplied;
        }
    }
}
