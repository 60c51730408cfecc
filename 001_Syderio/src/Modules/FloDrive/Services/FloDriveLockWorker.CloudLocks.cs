/*
 * Watches lock-related files inside connected local folders and mirrors file-editing locks to a
 * cloud lock table over a REST API with PostgREST-style filters. Filesystem events and an initial
 * recursive scan send flock files, governed Office files and marker artifacts to separate handlers
 * on thread-pool tasks: a marker appearing schedules a flock confirm, and a marker vanishing
 * cancels that confirm and checks for a foreign lock. A cloud claim goes through an RPC, with a
 * direct insert as fallback, and its row id is recorded per folder and path. Heartbeat ticks keep
 * the recorded rows alive and re-claim open files that have none, and releases mark rows released
 * with a conditional PATCH. Lock state shared across these tasks is read and written under _gate,
 * and the connected-folder list is merged from FloSync connections and packs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;

namespace Syderio.Modules.FloDrive.Services
{
    public sealed partial class FloDriveLockWorker : IDisposable
    {
        /// <summary>
        /// Returns at once and does the walk on a thread-pool task. Any exception, such as a
        /// vanished folder or a denied subdirectory during enumeration, ends the whole scan and is
        /// only logged.
        /// </summary>
        private void ScanExistingArtifacts(FloDriveConnectedFolder folder)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var artifact in Directory
                        .EnumerateFiles(folder.LocalFolder, "*", SearchOption.AllDirectories)
                        .Where(p => IsLockArtifact(p) || IsFlockFile(p)))
                    {
                        // Flock files are handled inline as appearances and never reach the marker
                        // pipeline.
                        if (IsFlockFile(artifact)) { HandleFlock(artifact, appeared: true); continue; }
                        // For a "~$" owner marker naming another user and backed by a fabricated
                        // marker, the path is remembered in _fabricatedMarkers and skipped, so
                        // QueueArtifact ignores its later events too. A marker with no readable
                        // owner, or naming the current user, falls through to normal handling.
                        if (Path.GetFileName(artifact).StartsWith("~$", StringComparison.Ordinal))
                        {
                            var start = TryReadMarkerOwner(artifact);
                            if (start is not null
                                && !string.Equals(start, _userName, StringComparison.OrdinalIgnoreCase)
                                && IsFabricatedMarkerBacked(artifact))
                            {
                                lock (_gate) _fabricatedMarkers.Add(artifact);
                                continue;
                            }
                        }
                        // Each artifact is awaited before the next, so artifacts are handled one
                        // at a time in enumeration order.
                        await HandleArtifactAsync(folder, artifact, appeared: true).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[FloDriveLocks] scan failed for {folder.LocalFolder}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The checks run in a fixed order: disposal, flock files, governed files on appearance,
        /// fabricated markers, then the lock-artifact filter. Each accepted path is handed to a
        /// thread-pool task, and the method returns without waiting for it.
        /// </summary>
        private void QueueArtifact(FloDriveConnectedFolder folder, string path, bool appeared)
        {
            if (_disposed) return;
            if (IsFlockFile(path))
            {
                _ = Task.Run(() => HandleFlock(path, appeared));
                return;
            }
            if (appeared && IsGovernedTarget(path))
            {
                // A file landing in a governed extension is a real Office file, not a marker,
                // so the marker pipeline below never sees it. When someone else holds it,
                // mirror that into FloDrive exactly as an owner marker would.
                _ = Task.Run(() =>
                {
                    if (TryGetForeignLockInfo(path, out var owner, out var openedAt))
                        ApplyForeignLock(path, Path.GetFileName(path), owner, openedAt);
                });
                return;
            }
            // This runs before the artifact filter, so a path recorded by the scan as fabricated
            // is dropped even though it would pass IsLockArtifact.
            lock (_gate) if (_fabricatedMarkers.Contains(path)) return;
            if (!IsLockArtifact(path)) return;
            _ = Task.Run(async () => await HandleArtifactAsync(folder, path, appeared).ConfigureAwait(false));
        }

        /// <summary>
        /// A null target means the artifact maps to no lock target in this folder, and it is
        /// ignored. On appearance, the target's own-closed record is cleared and only a flock
        /// confirm is scheduled, so nothing is claimed here. On disappearance, the pending confirm
        /// is cancelled and the own marker is noted as gone. A foreign lock is then mirrored, but
        /// only while the user has no edit of their own open.
        /// </summary>
        private async Task HandleArtifactAsync(FloDriveConnectedFolder folder, string artifactPath, bool appeared)
        {
            try
            {
                var target = BuildLockTarget(folder, artifactPath);
                if (target is null) return;

                if (appeared)
                {
                    lock (_gate) _ownClosedSince.Remove(ToTargetPath(artifactPath));
                    ScheduleFlockConfirm(artifactPath, target.Value);
                    return;
                }
                CancelPendingFlock(artifactPath);
                var targetPath = ToTargetPath(artifactPath);
                NoteOwnMarkerGone(targetPath);
                if (!IsOwnEditOpen(targetPath) && TryGetForeignLockInfo(targetPath, out var owner, out var openedAt))
                    ApplyForeignLock(targetPath, Path.GetFileName(targetPath), owner, openedAt);
                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception ex) { Logger.Warn($"[FloDriveLocks] artifact handling failed: {ex.Message}"); }
        }

        // -------------------------------------------------------------------
        // Cloud lock ownership lives in the database. The lock is claimed via
        // the flodrive_claim_lock RPC, kept alive with flodrive_heartbeat_locks,
        // and released with a compare and swap on our own row.
        // -------------------------------------------------------------------
        private HttpClient CreateLockHttp()
        {
            // Each call builds a new authenticated client with the lock timeout, and every caller
            // disposes it with a using declaration.
            var http = _supabase.CreateAuthenticatedHttp();
            http.Timeout = LockHttpTimeout;
            return http;
        }

        /// <summary>
        /// Both the user id and the machine name must match. The same user on another machine
        /// therefore counts as a foreign holder for this check.
        /// </summary>
        private bool IsOwnRow(LockRow row) =>
            row.LockedBy == _userId
            && string.Equals(row.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Example: folder "Projects" and path "a/b.docx" give "Projects|a/b.docx", the key of
        /// _ownLockRows.
        /// </summary>
        private static string RowKey(FloDriveLockTarget target) => target.FolderName + "|" + target.RelativePath;

        /// <summary>
        /// Returns silently when not signed in or when the user id is empty. Otherwise the claim
        /// RPC is tried first; a 404 starts a pause and the same call continues into the direct
        /// insert. Any other RPC failure is logged and ends the call, and an RPC success never
        /// reaches the insert.
        /// </summary>
        private async Task PostLockAsync(FloDriveLockTarget target)
        {
            if (_supabase is null || !_supabase.IsSignedIn || _userId == Guid.Empty) return;
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);

            using var http = CreateLockHttp();
            // While the pause set after a 404 is running, the RPC is skipped and only the direct
            // insert below runs.
            if (Clock() >= _claimRpcMissingUntil)
            {
                var rpcBody = new Dictionary<string, object?>
                {
                    ["p_folder_name"] = target.FolderName,
                    ["p_relative_path"] = target.RelativePath,
                    ["p_name"] = _userName,
                    ["p_machine"] = Environment.MachineName
                };
                using var rpc = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/flodrive_claim_lock")
                {
                    Content = new StringContent(JsonSerializer.Serialize(rpcBody), Encoding.UTF8, "application/json")
                };
                using var rpcResponse = await http.SendAsync(rpc).ConfigureAwait(false);
                var rpcBodyText = await rpcResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 404 is taken to mean the RPC does not exist. There is no return here, so
                // control drops through to the insert after the ten-minute pause is set.
                if (rpcResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _claimRpcMissingUntil = Clock() + TimeSpan.FromMinutes(10);
                }
                else if (!rpcResponse.IsSuccessStatusCode)
                {
                    Logger.Warn($"[FloDriveLocks] claim rejected {(int)rpcResponse.StatusCode}: {rpcBodyText}");
                    return;
                }
                else
                {
                    var row = ParseLockRow(rpcBodyText);
                    if (row is null || row.Id == Guid.Empty)
                    {
                        Logger.Warn("[FloDriveLocks] claim returned no row.");
                        return;
                    }
                    // Only a row held by this user on this machine is recorded. The same user
                    // elsewhere is just logged, and another user's row raises a forced warning.
                    if (IsOwnRow(row))
                    {
                        lock (_gate) _ownLockRows[RowKey(target)] = row.Id;
                    }
                    else if (row.LockedBy == _userId)
                    {
                        // Our own user on a different machine already holds it.
                        Logger.Info($"[FloDriveLocks] {Path.GetFileName(target.RelativePath)} is already being edited by you on {row.Machine}; not claiming it here.");
                    }
                    else
                    {
                        ShowOtherLockWarning(row, force: true);
                    }
                    return;
                }
            }

            // The direct insert uses the table's column names rather than the RPC's p_ parameters,
            // and sends locked_by explicitly.
            var body = new Dictionary<string, object?>
            {
                ["folder_name"] = target.FolderName,
                ["relative_path"] = target.RelativePath,
                ["locked_by"] = _userId,
                ["locked_by_name"] = _userName,
                ["machine"] = Environment.MachineName
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/flodrive_locks")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            // Ask for the inserted row back so its id can be recorded for heartbeats and release.
            request.Headers.Add("Prefer", "return=representation");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var row = ParseLockRow(responseBody);
                // The id is recorded only when the returned row parses, has a non-empty id and
                // belongs to this user and machine.
                if (row is not null && row.Id != Guid.Empty && IsOwnRow(row))
                    lock (_gate) _ownLockRows[RowKey(target)] = row.Id;
                return;
            }

            // A 409 is treated as another unreleased lock on the same file, so the current holder
            // is looked up and shown.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                await WarnAboutActiveLockAsync(target).ConfigureAwait(false);
                return;
            }
            Logger.Warn($"[FloDriveLocks] insert rejected {(int)response.StatusCode}: {responseBody}");
        }

        /// <summary>
        /// Accepts a single object or an array, and takes an array's first element. Example: "[]"
        /// gives null, and "[{…},{…}]" gives the first row. A non-object, invalid JSON or a failed
        /// deserialize also gives null.
        /// </summary>
        private static LockRow? ParseLockRow(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var node = doc.RootElement;
                if (node.ValueKind == JsonValueKind.Array)
                {
                    if (node.GetArrayLength() == 0) return null;
                    node = node[0];
                }
                return node.ValueKind == JsonValueKind.Object
                    ? JsonSerializer.Deserialize<LockRow>(node.GetRawText(), JsonOptions)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The Interlocked exchange lets only one tick run at a time; an overlapping tick returns
        /// at once. The finally block resets the flag even after an exception.
        /// </summary>
        internal async Task HeartbeatTickAsync()
        {
            if (_disposed || Interlocked.Exchange(ref _heartbeating, 1) == 1) return;
            try
            {
                await EnsureAndHeartbeatOwnRowsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WarnCloudThrottled($"heartbeat tick failed: {ex.Message}");
            }
            finally { Interlocked.Exchange(ref _heartbeating, 0); }
        }

        /// <summary>
        /// Known rows are heartbeated before anything is re-claimed, so rows cleared by a short
        /// heartbeat count are re-posted in the same tick. The open paths are copied under _gate so
        /// no lock is held across the awaits.
        /// </summary>
        private async Task EnsureAndHeartbeatOwnRowsAsync()
        {
            if (_supabase is null || !_supabase.IsSignedIn || _userId == Guid.Empty) return;

            // Keep every claimed lock's row alive first.
            await HeartbeatKnownRowsAsync().ConfigureAwait(false);

            List<string> open;
            lock (_gate) open = _ownFlocks.Keys.ToList();

            // Re-claim anything still open that has no recorded row, so a failed
            // claim heals on the next tick instead of leaving the lock invisibly open.
            foreach (var path in open)
            {
                // Disposal is checked between claims, so a long list stops promptly once the
                // worker is disposed.
                if (_disposed) return;
                var target = TryBuildTarget(path);
                if (target is null) continue;
                bool haveRow;
                // Open files that already have a recorded row are skipped, so a claim is posted
                // only for a file whose earlier claim left no row.
                lock (_gate) haveRow = _ownLockRows.ContainsKey(RowKey(target.Value));
                if (haveRow) continue;
                try { await PostLockAsync(target.Value).ConfigureAwait(false); }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] cloud claim failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Sends every recorded row id in one RPC call, and the response is read as the number of
        /// rows refreshed. A 404 pauses heartbeats for ten minutes, and other failures go to the
        /// throttled warning.
        /// </summary>
        private async Task HeartbeatKnownRowsAsync()
        {
            if (_supabase is null) return;
            // The heartbeat RPC was found missing recently: don't retry until the pause is over.
            if (Clock() < _heartbeatRpcMissingUntil) return;
            List<Guid> ids;
            // Distinct keeps a single id from being sent twice when two keys hold the same row.
            lock (_gate) ids = _ownLockRows.Values.Distinct().ToList();
            if (ids.Count == 0) return;

            try
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = CreateLockHttp();
                var body = new { p_ids = ids };
                using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/flodrive_heartbeat_locks")
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                };
                using var response = await http.SendAsync(request).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // RPC missing: pause retries for ten minutes.
                    _heartbeatRpcMissingUntil = Clock() + TimeSpan.FromMinutes(10);
                    return;
                }
                if (!response.IsSuccessStatusCode)
                {
                    WarnCloudThrottled($"heartbeat rejected {(int)response.StatusCode}");
                    return;
                }
                var refreshed = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Example: three ids are sent and the body is "2", so every recorded row is
                // cleared. The re-claim loop then posts fresh claims for each file still open. A
                // body that is not an integer clears nothing.
                if (int.TryParse(refreshed.Trim(), out var count) && count < ids.Count)
                {
                    // One or more of our rows is gone.
                    lock (_gate) _ownLockRows.Clear();
                }
            }
            catch (Exception ex)
            {
                WarnCloudThrottled($"heartbeat failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The error note and the last check result are updated on every call, but the log line
        /// goes out at most once per five minutes. Example: failures at minutes 0, 2 and 6 are
        /// logged at 0 and 6. This uses DateTime.UtcNow, not Clock().
        /// </summary>
        private void WarnCloudThrottled(string message)
        {
            NoteError("cloud lock " + message);
            _lastCloudCheckResult = $"failed: {message}";
            if (DateTime.UtcNow - _lastCloudWarnUtc < TimeSpan.FromMinutes(5)) return;
            _lastCloudWarnUtc = DateTime.UtcNow;
            Logger.Warn($"[FloDriveLocks] cloud lock {message}");
        }

        /// <summary>
        /// The PATCH sets released_at to now, and only on a row that is still unreleased and
        /// belongs to this user. A failure is logged and not retried.
        /// </summary>
        private async Task ReleaseLockAsync(FloDriveLockTarget target)
        {
            // Take our own recorded row id, so the compare-and-swap below is anchored on the
            // exact row we claimed. The entry is dropped from the dictionary at the same time.
            Guid knownId;
            bool haveId;
            lock (_gate) haveId = _ownLockRows.Remove(RowKey(target), out knownId);

            // By this point the recorded id has already been removed, so when signed out the local
            // record is dropped with no cloud release.
            if (_supabase is null || !_supabase.IsSignedIn || _userId == Guid.Empty) return;
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);

            // Anchor on the row id when we have it; fall back to the natural key otherwise.
            var filter = haveId
                ? $"id=eq.{knownId}&locked_by=eq.{_userId}&released_at=is.null"
                : $"folder_name=eq.{Escape(target.FolderName)}&relative_path=eq.{Escape(target.RelativePath)}"
                  + $"&locked_by=eq.{_userId}&machine=eq.{Escape(Environment.MachineName)}&released_at=is.null";

            using var http = CreateLockHttp();
            var path = "/rest/v1/flodrive_locks?" + filter;
            var body = new { released_at = DateTimeOffset.UtcNow };
            using var request = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            // return=minimal asks for no body back, so only the status code is checked.
            request.Headers.Add("Prefer", "return=minimal");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return;
            var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Warn($"[FloDriveLocks] release rejected {(int)response.StatusCode}: {error}");
        }

        /// <summary>
        /// Releases every unreleased row for this user and this machine in a single PATCH. It does
        /// not clear _ownLockRows, and a failure is logged without the response body.
        /// </summary>
        private async Task ReleaseAllOwnLocksAsync()
        {
            if (_supabase is null || !_supabase.IsSignedIn || _userId == Guid.Empty) return;
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);

            using var http = CreateLockHttp();
            var path = $"/rest/v1/flodrive_locks?locked_by=eq.{_userId}&machine=eq.{Escape(Environment.MachineName)}&released_at=is.null";
            var body = new { released_at = DateTimeOffset.UtcNow };
            using var request = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Prefer", "return=minimal");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Logger.Warn($"[FloDriveLocks] release-all rejected {(int)response.StatusCode}.");
        }

        /// <summary>
        /// Looks up at most one unreleased row for the file, whoever holds it, and shows it through
        /// the forced warning. A failed lookup returns silently, and a JSON null body gives an
        /// empty list.
        /// </summary>
        private async Task WarnAboutActiveLockAsync(FloDriveLockTarget target)
        {
            if (_supabase is null || !_supabase.IsSignedIn || _userId == Guid.Empty) return;
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);

            using var http = CreateLockHttp();
            var path = "/rest/v1/flodrive_locks?select=id,folder_name,relative_path,locked_by,locked_by_name,machine,locked_at"
                       + "&folder_name=eq." + Escape(target.FolderName)
                       + "&relative_path=eq." + Escape(target.RelativePath)
                       + "&released_at=is.null&limit=1";
            using var response = await http.GetAsync(path).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var rows = JsonSerializer.Deserialize<List<LockRow>>(body, JsonOptions) ?? new();
            foreach (var row in rows) ShowOtherLockWarning(row, force: true);
        }

        /// <summary>
        /// Without force nothing is shown, and rows held by this user on any machine are skipped.
        /// </summary>
        private void ShowOtherLockWarning(LockRow row, bool force = false)
        {
            if (!force) return;
            if (row.LockedBy == _userId) return;
            // A lock that was never released looks exclusive forever and is
            // of no use to anyone; don't warn about stale ones.
            if (row.LockedAt is { } lockedAt && DateTimeOffset.UtcNow - lockedAt > StaleAfter) return;

            // The key covers folder, path and holder, so each holder of a file raises a balloon
            // only once while the key stays in _toasted.
            var rowKey = $"{row.FolderName}|{row.RelativePath}|{row.LockedBy}";
            lock (_gate)
            {
                if (!_toasted.Add(rowKey)) return;
            }

            // A blank holder name becomes "Someone", and a missing lock time shows as "recently".
            var name = string.IsNullOrWhiteSpace(row.LockedByName) ? "Someone" : row.LockedByName.Trim();
            // Example: "Plans/Q3/budget.xlsx" becomes "budget.xlsx" on Windows. A path ending in a
            // separator gives an empty name, so the full relative path is shown instead.
            var file = Path.GetFileName(row.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(file)) file = row.RelativePath;
            var since = row.LockedAt?.ToLocalTime().ToString("HH:mm") ?? "recently";
            var place = string.IsNullOrWhiteSpace(row.Machine) ? "" : $" on {row.Machine}";
            var body = $"{name} is editing {file}{place} (since {since}). Close your copy without saving, then reopen it after their lock clears.";

            // The balloon shows for 9000 ms. When there is no tray icon, no warning is shown at
            // all.
            try { _tray?.ShowBalloonTip(9000, "FloDrive file warning", body, ToolTipIcon.Warning); }
            catch (Exception ex) { Logger.Warn($"[FloDriveLocks] toast failed: {ex.Message}"); }
        }

        /// <summary>
        /// When set, this replaces the call to FloSyncFolders.ExistingFolders. A null result from
        /// it is treated as an empty list.
        /// </summary>
        internal Func<IReadOnlyList<(string Name, string LocalFolder)>>? FloSyncFolderSource { get; set; }

        /// <summary>
        /// A failure to read FloSync folders is recorded and treated as an empty list, so pack
        /// folders are still returned. In the merge, the Directory.Exists check is applied to pack
        /// folders.
        /// </summary>
        private List<FloDriveConnectedFolder> LoadConnectedFolders()
        {
            // One merged list: FloSync's own connections plus FloBack packs, deduped by
            // exact local path and kept only if the folder still exists.
            IReadOnlyList<(string Name, string LocalFolder)> floSync = Array.Empty<(string, string)>();
            try
            {
                var source = FloSyncFolderSource;
                floSync = source is not null
                    ? (source() ?? floSync)
                    : FloSyncFolders.ExistingFolders(FloSyncSite.Desktop(), null, null);
            }
            catch (Exception ex)
            {
                // Say why it is empty instead of silently returning nothing.
                NoteError("could not read the FloSync folder list: " + ex.Message);
            }
            var merged = MergeConnectedFolders(
                LoadPackFolders().Select(p => (p.FolderName, p.LocalFolder, p.FolderId)).ToList(),
                floSync,
                Directory.Exists);
            lock (_gate)
            {
                // The normalized FloSync paths are kept separately, with blank entries dropped and
                // case-insensitive duplicates removed.
                _lastFloSyncFolders = floSync.Select(f => NormalizeFolderPath(f.LocalFolder))
                    .Where(p => p.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            return merged.Select(m => new FloDriveConnectedFolder(m.Name, m.LocalFolder, m.FolderId)).ToList();
        }

        // Folder paths are compared exactly, and a drive root is a directory: trimming its
        // trailing separator would turn `O:\` into `O:`, which is not a directory at all.
        private static string NormalizeFolderPath(string path)
        {
            // Example: "  C:\Data\ " becomes "C:\Data", while "O:\" has length 3 and is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(path)) return "";
            var p = path.Trim();
            if (p.Length <= 3) return p; // a drive root keeps its separator
            return p.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Single source of truth for which folders the watcher arms: FloSync's own
        /// connection wins a tie, a FloBack pack only fills gaps. Folders are matched by
        /// normalized path. Exposed statically so the precedence can be tested.
        /// </summary>
        internal static List<(string Name, string LocalFolder, Guid? FolderId)> MergeConnectedFolders(
            IEnumerable<(string Name, string LocalFolder, Guid? FolderId)> packs,
            IEnumerable<(string Name, string LocalFolder)> floSync,
            Func<string, bool> exists)
        {
            // byPath keeps insertion order, and seen maps each normalized path to its index in
            // byPath. FloSync entries go in first, without an existence check and with no folder
            // id, and later FloSync duplicates are ignored. Example: FloSync ("Work","D:\Work\")
            // and packs ("Pack","d:\work",id1) and ("Other","E:\Other",id2), both existing, give
            // ("Work","D:\Work",id1) and ("Other","E:\Other",id2).
            var byPath = new List<(string Name, string LocalFolder, Guid? FolderId)>();
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var c in floSync)
            {
                var key = NormalizeFolderPath(c.LocalFolder);
                if (key.Length == 0 || seen.ContainsKey(key)) continue;
                seen[key] = byPath.Count;
                byPath.Add((c.Name, key, null));
            }

            foreach (var pack in packs)
            {
                var key = NormalizeFolderPath(pack.LocalFolder);
                if (key.Length == 0) continue;
                bool present;
                // A throwing existence check counts as a missing folder, so one bad path cannot
                // abort the merge.
                try { present = exists(key); }
                catch { present = false; }
                if (!present) continue;
                if (seen.TryGetValue(key, out var at))
                {
                    // Same folder as a connection: the connection's display name stands, the
                    // pack only contributes its folder id.
                    if (!byPath[at].FolderId.HasValue && pack.FolderId.HasValue)
                        byPath[at] = (byPath[at].Name, byPath[at].LocalFolder, pack.FolderId);
                    continue;
                }
                seen[key] = byPath.Count;
                byPath.Add((pack.Name, key, pack.FolderId));
            }
            return byPath;
        }

        private void LogWatchedChange(List<string> added, List<string> removed)
        {
            // Nothing is logged when no folders were added or removed.
            if (added.Count == 0 && removed.Count == 0) return;
            List<string> names;
            lock (_gate) names = _watched.Values.Select(w => w.Folder.FolderName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            var summary = string.Join(", ", names);
            // When the watched set has the same names and nothing was removed, repeated logging is
            // suppressed. The summary is still stored before startup has been logged, so the first
            // logged change is measured against it.
            if (summary == _lastWatchedSummary && removed.Count == 0) return;
            _lastWatchedSummary = summary;
            // Logged only once the start line has gone out, so "now watching" never precedes
            // "started".
            if (_startLogged)
            {
                if (added.Count > 0) Logger.Info("[FloDriveLocks] now watching: " + string.Join(", ", added));
                if (removed.Count > 0) Logger.Info("[FloDriveLocks] stopped watching: " + string.Join(", ", removed));
                // Always state the current set, so an empty set is visible too.
                Logger.Info($"[FloDriveLocks] watched folders ({names.Count}): {(names.Count == 0 ? "none" : summary)}");
            }
        }
    }
}
