using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Watches the local sync folders for lock files (flocks) appearing and disappearing
    /// and turns them into a per-file lock state plus a tray balloon. A periodic sweep
    /// releases own locks once their document is closed and clears orphaned markers.
    /// </summary>
    public sealed partial class FloDriveLockWorker : IDisposable
    {
        /// <summary>Throttled to once a day — re-asserts each folder's IgnoreList and logs an
        /// informational notice if its IgnoreList excludes Office markers or stops flocks syncing (never blocks).</summary>
        private void CheckIgnoreListsIfDue()
        {
            var now = DateTime.UtcNow;
            // The first call always runs because the timestamp starts empty. After that the checks
            // run at most once per 24 hours, and only when a sweep happens to reach this point
            // after the day has passed.
            if (_lastIgnoreListCheckUtc.HasValue && now - _lastIgnoreListCheckUtc.Value < TimeSpan.FromDays(1)) return;
            _lastIgnoreListCheckUtc = now;

            List<FloDriveConnectedFolder> folders;
            // Folders are copied under the lock so that the slow file-system work below runs
            // without holding _gate.
            lock (_gate) folders = _watched.Values.Select(w => w.Folder).ToList();

            foreach (var folder in folders)
            {
                // Always (re)assert our rules for this folder.
                try { FloDriveIgnoreListManager.ApplyToFolder(folder.LocalFolder, folder.FolderName); }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] IgnoreList management failed for {folder.FolderName}: {ex.Message}"); }
            }

            // This second loop runs only after every folder's rules have been re-applied, so the
            // check reads the IgnoreList as it is after this pass.
            foreach (var folder in folders)
            {
                FloDriveIgnoreListChecker.Finding? finding;
                try { finding = FloDriveIgnoreListChecker.CheckFolder(folder.LocalFolder); }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] IgnoreList check failed for {folder.FolderName}: {ex.Message}"); continue; }
                // A null finding means there is nothing to report for this folder, and the folder
                // is silently skipped.
                if (finding == null) continue;
                if (finding.FlockFilesIgnored)
                {
                    Logger.Warn($"[FloDriveLocks] {folder.FolderName}'s Resilio IgnoreList ({finding.IgnoreListPath}) " +
                        $"has a rule that would stop lock files (.flock) from syncing on this machine — file locking is effectively disabled for this share here: " +
                        $"{string.Join(", ", finding.MatchingFlockPatterns)}");
                    // HashSet.Add returns false for a folder already warned, so the balloon
                    // appears once per folder per session while the log line repeats each day.
                    if (_ignoreListTrayWarnedThisSession.Add(folder.LocalFolder))
                    {
                        // The 15000 ms timeout is in milliseconds (15 seconds). With no tray icon
                        // the warning exists only in the log.
                        _tray?.ShowBalloonTip(15000, "File locking may be off",
                            $"{folder.FolderName}'s Resilio settings on this computer stop lock files from syncing, so opening a file here won't warn a colleague who already has it open. " +
                            $"Ask an administrator to check the Resilio ignore list.", ToolTipIcon.Warning);
                    }
                }
                if (!finding.OfficeMarkersIgnored)
                    Logger.Warn($"[FloDriveLocks] {folder.FolderName}'s Resilio IgnoreList ({finding.IgnoreListPath}) " +
                        $"does not exclude Office temporary files (~$/~ files) — those may sync unexpectedly and create false locks.");
            }
        }

        /// <summary>Janitor pass on all watched folders: releases own lock markers whose
        /// file is no longer open, and ages off fabricated markers whose owner is gone.</summary>
        private void SweepFlocks()
        {
            List<FloDriveConnectedFolder> folders;
            lock (_gate) folders = _watched.Values.Select(w => w.Folder).ToList();
            // Own flock names embed ".[" + owner + " " before the stamp. This key-based needle
            // finds flocks keyed by this user's lock key.
            var ownNeedle = ".[" + _flockOwnerKey + " ";
            // Fallback needle for flocks whose owner part is the sanitized user name rather than
            // the key.
            var ownSafeNeedle = ".[" + SafeFlockName(_userName) + " ";
            foreach (var folder in folders)
            {
                List<string> flocks, markers;
                try
                {
                    // One directory walk feeds both the flock pass and marker recovery.
                    (flocks, markers) = SplitLockArtifacts(Directory.EnumerateFiles(folder.LocalFolder, "*", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[FloDriveLocks] lock sweep could not list {folder.LocalFolder}: {ex.Message}");
                    continue;
                }
                try
                {
                    foreach (var flockPath in flocks)
                    {
                        // A fresh foreign flock whose lock has not been released is applied.
                        if (TryParseFlockPath(flockPath, out var fp) &&
                            !IsOwnOwner(fp.Owner) && EffectiveFlockAge(flockPath, fp.Stamp) <= FlockStaleAfter)
                        {
                            // The target is the sibling file named in the flock, resolved in the
                            // flock's own directory.
                            var foreignTargetPath = Path.Combine(Path.GetDirectoryName(flockPath)!, fp.TargetName);
                            if (!IsReleasedFlock(foreignTargetPath, fp))
                                ApplyForeignLock(foreignTargetPath, fp.TargetName, DisplayOwner(fp.Owner), fromCloud: false);
                        }

                        var fileName = Path.GetFileName(flockPath);
                        // Own flocks only (own key, or a legacy flock whose owner name is our user).
                        var ownNidx = fileName.LastIndexOf(ownNeedle, StringComparison.OrdinalIgnoreCase);
                        // LastIndexOf splits at the last match, so a target name that itself
                        // contains ".[" stays intact. An index of 0 would leave an empty target
                        // name, so it is treated as "not found".
                        if (ownNidx <= 0) ownNidx = fileName.LastIndexOf(ownSafeNeedle, StringComparison.OrdinalIgnoreCase);
                        if (ownNidx <= 0)
                        {
                            // Not an own flock: a foreign flock is reaped only when both its stamp
                            // and the file's last write time are older than 30 days.
                            if (TryParseFlockPath(flockPath, out var looseFlock) &&
                                !IsOwnOwner(looseFlock.Owner) &&
                                IsReapableForeignLitter(looseFlock.Stamp, SafeFlockFileWriteTime(flockPath), DateTime.Now) &&
                                TryDeleteLockFile(flockPath, "foreign lock litter older than 30 days"))
                                Logger.Info($"[FloDriveLocks] reaped foreign lock litter (>30 days old by both stamp and file): {Path.GetFileName(flockPath)}");
                            // A foreign flock never reaches the own-lock handling below.
                            continue;
                        }
                        var targetName = fileName.Substring(0, ownNidx);
                        var dir = Path.GetDirectoryName(flockPath)!;
                        var targetPath = Path.Combine(dir, targetName);

                        // EvaluateOwnClose also records when the close was first seen, so repeated
                        // sweeps measure the grace window from the first observation.
                        var close = EvaluateOwnClose(targetPath);
                        if (close == OwnCloseState.ClosedWaiting)
                        {
                            // ScheduleOwnReleaseCheck ignores the call while a timer for this path
                            // already exists, so each sweep does not stack timers.
                            ScheduleOwnReleaseCheck(targetPath);
                            continue;
                        }
                        if (close == OwnCloseState.ClosedDue)
                        {
                            // Closed past the grace window with no reopen signal.
                            var released = false;
                            // Every own flock for the target is deleted, not just this one, so
                            // duplicates from earlier refreshes do not keep the lock alive.
                            foreach (var target in FindOwnFlocksOnDisk(targetPath))
                                released |= TryDeleteLockFile(target, "owner document closed");
                            // Also release a stale-stamped own legacy lock if one is lingering.
                            if (File.Exists(flockPath) && TryParseFlockPath(flockPath, out var stalePkt) &&
                                EffectiveFlockAge(flockPath, stalePkt.Stamp) > FlockStaleAfter)
                                released |= TryDeleteLockFile(flockPath, "own stale legacy lock litter");
                            // Clearing the close timestamp means a later reopen starts a fresh
                            // grace window instead of inheriting an expired one.
                            lock (_gate) { _ownFlocks.Remove(targetPath); _ownClosedSince.Remove(targetPath); }
                            ReleaseRowFireAndForget(targetPath);
                            if (released)
                                Logger.Info($"[FloDriveLocks] released own lock (doc closed): {fileName}");
                            continue;
                        }

                        // Open: refresh our own long-lived flock before it ages into stale.
                        var stampAge = FlockStampAge(fileName);
                        // A name without a parsable stamp is never refreshed here. It stays as is
                        // until it is released on close.
                        if (stampAge == null || stampAge.Value <= FlockRefreshAfter) continue;

                        // Office can leave its old marker behind after the editor is gone:
                        // refreshing then would keep a phantom lock, so the leftover markers
                        // are removed and our own lock released instead.
                        var leftover = DeadOfficeMarkers(targetPath);
                        if (leftover != null && leftover.Count > 0)
                        {
                            foreach (var marker in leftover)
                            {
                                try
                                {
                                    // Markers can carry read-only or hidden attributes. Resetting
                                    // them to Normal first keeps File.Delete from failing on those
                                    // attributes.
                                    File.SetAttributes(marker, FileAttributes.Normal);
                                    File.Delete(marker);
                                }
                                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] leftover marker delete failed: {ex.Message}"); }
                            }
                            foreach (var target in FindOwnFlocksOnDisk(targetPath))
                                TryDeleteLockFile(target, "editor gone, leftover marker");
                            TryDeleteLockFile(flockPath, "editor gone, leftover marker");
                            lock (_gate) _ownFlocks.Remove(targetPath);
                            ReleaseRowFireAndForget(targetPath);
                            Logger.Info($"[FloDriveLocks] released own lock (Office left its marker behind, editor gone): {fileName}");
                            continue;
                        }

                        // The tracked entry is dropped so the recreated flock can be recorded
                        // under this target. The old file stays on disk until the fresh one is
                        // confirmed.
                        lock (_gate) _ownFlocks.Remove(targetPath);
                        CreateOwnFlock(targetPath, forceFresh: true);
                        // Recreate first, then delete the old flock, so close-release coverage is never lost.
                        string? freshFlock;
                        lock (_gate) _ownFlocks.TryGetValue(targetPath, out freshFlock);
                        // Stamps have minute precision ("yyyy-MM-dd HHmm"). A refresh within the
                        // same minute as the old flock yields the same file name, and deleting it
                        // would then remove the fresh lock.
                        if (freshFlock != null && !string.Equals(freshFlock, flockPath, StringComparison.OrdinalIgnoreCase))
                            TryDeleteLockFile(flockPath, "replaced by refreshed own lock");
                        // When CreateOwnFlock recorded nothing, no other own flock is removed, so
                        // the existing coverage stays.
                        if (freshFlock != null)
                            DeleteOtherOwnFlocks(targetPath, freshFlock);
                    }
                }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] flock sweep failed for {folder.LocalFolder}: {ex.Message}"); }

                // Marker recovery runs outside the flock guard: markers exist independently
                // of flocks. A marker whose document is being edited here without an own
                // flock gets its lock recovered.
                try
                {
                    foreach (var markerPath in markers)
                    {
                        if (!IsLockArtifact(markerPath)) continue;
                        // Markers this worker wrote itself for a foreign lock are never
                        // "recovered" as own locks.
                        lock (_gate) { if (_fabricatedMarkers.Contains(markerPath)) continue; }
                        var markerOwner = TryReadMarkerOwner(markerPath);
                        // A marker with no readable owner falls through and is treated like an own
                        // marker.
                        if (markerOwner != null && !string.Equals(markerOwner, _userName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Another user's marker is left alone while a writer backs it.
                            if (IsFabricatedMarkerBacked(markerPath)) continue;
                        }
                        var targetPath = ToTargetPath(markerPath);
                        // Only recover a marker whose target is being edited here and has no own flock.
                        if (!IsOwnEditOpen(targetPath)) continue;
                        // The in-memory check runs first because it is cheap. The disk lookup
                        // below covers flocks not yet tracked.
                        lock (_gate) { if (_ownFlocks.ContainsKey(targetPath)) continue; }
                        if (FindOwnFlockOnDisk(targetPath) != null) continue;
                        // Recovery runs on the thread pool so one slow artifact does not hold up
                        // the sweep of the remaining markers.
                        _ = Task.Run(async () =>
                        {
                            await HandleArtifactAsync(folder, markerPath, true).ConfigureAwait(false);
                        });
                    }
                }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] lock recovery failed for {folder.LocalFolder}: {ex.Message}"); }
            }

            // Fabricated markers that no writer backs any more are removed.
            List<string> fabricated;
            // The set is copied because the loop removes entries from it.
            lock (_gate) fabricated = _fabricatedMarkers.ToList();
            foreach (var marker in fabricated)
            {
                try
                {
                    if (IsFabricatedMarkerBacked(marker)) continue;
                    lock (_gate) _fabricatedMarkers.Remove(marker);
                    // The entry is forgotten even when the file is already gone, so a marker
                    // deleted elsewhere is not retried forever.
                    if (File.Exists(marker))
                    {
                        File.SetAttributes(marker, FileAttributes.Normal);
                        File.Delete(marker);
                    }
                    Logger.Info($"[FloDriveLocks] cleared orphaned lock marker (owner's flock gone): {Path.GetFileName(marker)}");
                }
                catch (Exception ex) { Logger.Warn($"[FloDriveLocks] fabricated-marker reap failed: {ex.Message}"); }
            }

            // Re-evaluate every read-only protected path each sweep so a removed lock
            // is noticed without waiting for the next event.
            List<string> armed;
            // This is a snapshot, since EvaluateForeignLock may add to or remove from the set
            // while it is iterated.
            lock (_gate) armed = _foreignReadOnlyApplied.ToList();
            foreach (var path in armed)
                EvaluateForeignLock(path, Path.GetFileName(path), "lock removed", explicitRelease: false);
        }

        /// <summary>Age of a flock from the creation stamp embedded in its file name,
        /// or null when no stamp can be parsed.</summary>
        private static TimeSpan? FlockStampAge(string flockName)
        {
            // The stamp must sit just before "].flock", with an optional ".rsls" suffix. An owner
            // containing spaces still matches because ".+" is greedy up to the last space before
            // the stamp.
            var m = Regex.Match(flockName, @"\[.+ (?<stamp>\d{4}-\d{2}-\d{2} \d{4})\]\.flock(\.rsls)?$", RegexOptions.IgnoreCase);
            if (m.Success && DateTime.TryParseExact(m.Groups["stamp"].Value, "yyyy-MM-dd HHmm",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var creation))
                return DateTime.Now - creation;
            return null;
        }

        private static string SafeFlockName(string name)
        {
            // Brackets are also replaced because they delimit the owner section of a flock name.
            // Leaving them in would break parsing of the name.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Replace('[', '_').Replace(']', '_').Trim();
        }

        private void HandleFlock(string flockPath, bool appeared)
        {
            try
            {
                var dir = Path.GetDirectoryName(flockPath);
                if (dir == null) return;
                if (!TryParseFlockPath(flockPath, out var parsed)) return;
            var owner = parsed.Owner;
            var targetPath = Path.Combine(dir, parsed.TargetName);
            var fileName = parsed.TargetName;

            if (IsOwnOwner(owner))
            {
                // File.Exists guards against the watcher reporting a flock that has already been
                // deleted again.
                if (appeared && File.Exists(flockPath) && IsOwnEditOpen(targetPath))
                {
                    // Own lock on a document being edited here: track it only when it
                    // is keyed by an address, so the close-release check can find it.
                    if (owner.Contains('@'))
                    {
                        lock (_gate) { _ownFlocks.TryAdd(targetPath, flockPath); _ownClosedSince.Remove(targetPath); }
                        UpdatePollRates();
                    }
                }
                else if (appeared && File.Exists(flockPath))
                {
                    // Own flock noticed but the document is NOT open here: an address-keyed
                    // flock, or any own flock older than the stale window, is released once
                    // the close grace has passed.
                    var ownIsOrigin = owner.Contains('@');
                    // Age uses EffectiveFlockAge, which takes the flock file itself as well as the
                    // parsed stamp.
                    var ownAged = EffectiveFlockAge(flockPath, parsed.Stamp) > FlockStaleAfter;
                    if (ownIsOrigin || ownAged)
                    {
                        var close = EvaluateOwnClose(targetPath);
                        if (close == OwnCloseState.ClosedDue)
                        {
                            // The catch sees only exceptions thrown before the first await. Later
                            // failures stay inside the discarded task.
                            try { _ = ReleaseOwnNowAsync(targetPath, flockPath, "cleaned own orphaned flock"); }
                            catch (Exception ex) { Logger.Warn($"[FloDriveLocks] orphan clean failed: {ex.Message}"); }
                        }
                        else if (close == OwnCloseState.ClosedWaiting)
                        {
                            // The flock path is passed along so the delayed check can delete this
                            // exact file when it releases.
                            ScheduleOwnReleaseCheck(targetPath, flockPath);
                        }
                    }
                }
                return;
            }

            // Another user's flock.
            if (appeared)
            {
                // Without a valid foreign flock the lock is re-evaluated; a stale stamp on a
                // freshly arrived flock is logged as a possible clock skew.
                if (!TryGetBestValidForeignFlock(targetPath, out var best))
                {
                    try
                    {
                        // tickAge is read from the stamp, fileAge from the file system. A stamp
                        // older than the stale window on a file written under 2 hours ago suggests
                        // the clocks disagree.
                        var tickAge = DateTime.Now - parsed.Stamp;
                        var fileAge = DateTime.Now - File.GetLastWriteTime(flockPath);
                        if (tickAge > FlockStaleAfter && fileAge < TimeSpan.FromHours(2))
                            Logger.Warn($"[FloDriveLocks] CLOCK SKEW? flock {Path.GetFileName(flockPath)} arrived {fileAge.TotalMinutes:F0} min ago " +
                                        $"but its stamp reads {tickAge.TotalHours:F0} h old — this PC's clock may be ahead; fresh locks will be ignored.");
                        else
                            Logger.Info($"[FloDriveLocks] ignoring stale or released flock ({owner}, {parsed.Stamp:g}): {Path.GetFileName(flockPath)}");
                    }
                    catch { Logger.Info($"[FloDriveLocks] ignoring stale or released flock ({owner}, {parsed.Stamp:g}): {Path.GetFileName(flockPath)}"); }
                    EvaluateForeignLock(targetPath, fileName, DisplayOwner(owner), explicitRelease: false);
                }
                else
                    ApplyForeignLock(targetPath, fileName, DisplayOwner(best.Owner), fromCloud: false);
            }
            else
            {
                // Removal: re-evaluate whether any foreign lock remains.
                EvaluateForeignLock(targetPath, fileName, DisplayOwner(owner), explicitRelease: false);
            }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloDriveLocks] flock handling failed: {ex.Message}");
            }
        }

        private void HandleFlockLegacy_Unused(string flockPath, bool appeared)
        {
            try
            {
                var name = Path.GetFileName(flockPath);
                // Optional .rsls suffix: parse the stem, don't choke on the suffix.
                if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - ".rsls".Length);
                var match = Regex.Match(name, @"^(?<target>.+)\.\[(?<owner>.+) (?<stamp>\d{4}-\d{2}-\d{2} \d{4})\]\.flock$", RegexOptions.IgnoreCase);
                if (!match.Success) return;
                var owner = match.Groups["owner"].Value.Trim();
                var dir = Path.GetDirectoryName(flockPath);
                if (dir == null) return;
                var targetPath = Path.Combine(dir, match.Groups["target"].Value);
                var displayName = match.Groups["target"].Value;

                if (string.Equals(owner, SafeFlockName(_userName), StringComparison.OrdinalIgnoreCase))
                {
                    // A flock WE own left over from a crashed/killed run has nobody to clean
                    // it up — remove it when the watcher reports it while our marker is gone.
                    if (appeared && !AnyLiveEditMarker(targetPath) && File.Exists(flockPath))
                    {
                        try { File.Delete(flockPath); Logger.Info($"[FloDriveLocks] cleaned own orphaned flock: {name}"); }
                        catch (Exception ex) { Logger.Warn($"[FloDriveLocks] orphan clean failed: {ex.Message}"); }
                    }
                    return;
                }

                if (appeared)
                {
                    // Ignore flocks that are clearly stale.
                    if (DateTime.TryParseExact(match.Groups["stamp"].Value, "yyyy-MM-dd HHmm",
                            null, System.Globalization.DateTimeStyles.AssumeLocal, out var stamp)
                        && DateTime.Now - stamp > FlockStaleAfter)
                    {
                        Logger.Info($"[FloDriveLocks] ignoring stale flock ({owner}, {stamp:g}): {name}");
                        return;
                    }

                    // The file is already open and being edited HERE: never attach a
                    // read-only protection to an own editor.
                    if (AnyLiveEditMarker(targetPath))
                    {
                        Logger.Info($"[FloDriveLocks] foreign flock for {displayName} ignored, this PC has it open (owner {owner})");
                        return;
                    }

                    var ext = Path.GetExtension(targetPath).ToLowerInvariant();
                    var ownedTargetExists = File.Exists(targetPath);
                    // The ".rsls" variant is probed only when the plain target is missing.
                    var rslsTargetExists = !ownedTargetExists && File.Exists(targetPath + ".rsls");
                    // Office formats announce the lock with a marker in the folder.
                    var ownConvention = IsOfficeExtension(ext);
                    if (ownConvention && (ownedTargetExists || rslsTargetExists))
                        WriteFabricatedOfficeMarker(targetPath, owner);
                    else if (ownedTargetExists)
                    {
                        // Non-Office formats: protect via the read-only attribute (best effort)
                        try
                        {
                            var attributes = File.GetAttributes(targetPath);
                            if (!attributes.HasFlag(FileAttributes.ReadOnly))
                            {
                                File.SetAttributes(targetPath, attributes | FileAttributes.ReadOnly);
                                // Only attributes set by this worker are recorded, so unlocking
                                // never clears a read-only flag the user set.
                                lock (_gate) _foreignReadOnlyApplied.Add(targetPath);
                            }
                        }
                        catch (Exception ex) { Logger.Warn($"[FloDriveLocks] read-only set failed: {ex.Message}"); }
                    }
                    Logger.Info($"[FloDriveLocks] locked: {displayName} (edited by {owner})");
                }
                else
                {
                    DeleteFabricatedOfficeMarker(targetPath);
                    bool hadReadOnly;
                    lock (_gate) hadReadOnly = _foreignReadOnlyApplied.Remove(targetPath);
                    if (hadReadOnly && File.Exists(targetPath))
                    {
                        try
                        {
                            var attributes = File.GetAttributes(targetPath);
                            if (attributes.HasFlag(FileAttributes.ReadOnly))
                                File.SetAttributes(targetPath, attributes & ~FileAttributes.ReadOnly);
                        }
                        catch (Exception ex) { Logger.Warn($"[FloDriveLocks] read-only clear failed: {ex.Message}"); }
                    }
                    Logger.Info($"[FloDriveLocks] unlocked: {displayName} ({owner} finished)");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloDriveLocks] flock handling failed: {ex.Message}");
            }
        }

        // A document counts as open here while its editor still holds it: DWG/DXF by the
        // live marker or a local hold, Office formats by the live marker and the time since
        // it was last seen.
        private bool IsOwnEditOpen(string targetPath)
        {
            var live = AnyLiveEditMarker(targetPath);
            var ext = Path.GetExtension(targetPath).ToLowerInvariant();
            // This branch covers .dwg and .dxf only. Every other extension takes the Office path
            // below.
            var wordOrXls = ext == ".dwg" || ext == ".dxf";
            if (wordOrXls)
            {
                // DWG/DXF: the local hold is only probed when no live marker is seen;
                // no result is cached.
                var notLocal = !live && IsDocumentHeldLocally(targetPath);
                return FloDriveLockPolicy.IsOwnEditStillOpen(live, notLocal);
            }
            // Office: remember when the marker was last seen live, so its absence can
            // be judged by how long it has been gone.
            var now = Clock.Invoke();
            TimeSpan? sinceLastSeen = null;
            lock (_gate)
            {
                // Only a live sighting updates the time. When the marker is absent, sinceLastSeen
                // stays null until a first sighting has been recorded.
                if (live) _markerLastSeen[targetPath] = now;
                else if (_markerLastSeen.TryGetValue(targetPath, out var t)) sinceLastSeen = now - t;
            }
            // The hold probe is passed as a delegate, so the policy decides whether it runs at
            // all.
            return FloDriveLockPolicy.IsOfficeEditOpen(live, sinceLastSeen,
                () => IsDocumentHeldLocally(targetPath));
        }

        /// <summary>Open while the document is still being edited here; otherwise records
        /// when the close was first seen and reports whether the grace window has passed.
        /// A close starts a grace window (reopen re-arms it), never an instant release.</summary>
        private OwnCloseState EvaluateOwnClose(string targetPath)
        {
            if (IsOwnEditOpen(targetPath))
            {
                // Seeing the document open again discards any pending close, which re-arms the
                // grace window.
                lock (_gate) _ownClosedSince.Remove(targetPath);
                return OwnCloseState.Open;
            }
            var now = Clock.Invoke();
            DateTimeOffset since;
            lock (_gate)
            {
                // Only the first observed close is stored. Later calls keep it, so the grace is
                // counted from that moment.
                if (!_ownClosedSince.TryGetValue(targetPath, out since))
                {
                    since = now;
                    _ownClosedSince[targetPath] = now;
                }
            }
            return FloDriveLockPolicy.ShouldReleaseOwnLock(since, now)
                ? OwnCloseState.ClosedDue
                : OwnCloseState.ClosedWaiting;
        }

        private FloDriveLockTarget? TryBuildTarget(string targetPath)
        {
            List<FloDriveConnectedFolder> folders;
            lock (_gate) folders = _watched.Values.Select(w => w.Folder).ToList();
            foreach (var folder in folders)
            {
                // A null result means the path is outside this folder. The first folder that
                // contains it wins.
                var relativePath = FloDriveLockPolicy.BuildRelativePath(folder.LocalFolder, targetPath);
                if (relativePath != null)
                    return new FloDriveLockTarget(folder.FolderName, relativePath);
            }
            // Null means the path lies under no watched folder.
            return null;
        }

        /// <summary>True when this PC holds any own lock state for the file: a tracked
        /// flock, a lock row, or an own flock on disk.</summary>
        private bool HasOwnLockState(string targetPath)
        {
            // Checks go from cheapest (memory) to most expensive (disk scan).
            lock (_gate) { if (_ownFlocks.ContainsKey(targetPath)) return true; }
            var t = TryBuildTarget(targetPath);
            if (t is { } target)
            {
                // The lock-row key is derived from folder name plus relative path, so a path
                // outside every watched folder cannot have a row.
                lock (_gate) { if (_ownLockRows.ContainsKey(RowKey(target))) return true; }
            }
            return FindOwnFlockOnDisk(targetPath) != null;
        }

        private void NoteOwnMarkerGone(string targetPath)
        {
            // A marker vanishing for a file this PC never locked needs no release check.
            if (!HasOwnLockState(targetPath)) return;
            // TryAdd keeps an earlier sighting time rather than moving it forward to now.
            lock (_gate) _markerLastSeen.TryAdd(targetPath, Clock.Invoke());
            EvaluateOwnClose(targetPath);
            ScheduleOwnReleaseCheck(targetPath);
        }

        private void ScheduleOwnReleaseCheck(string targetPath, string? extraFlock = null)
        {
            var delay = OwnReleaseRemaining(targetPath);
            lock (_gate)
            {
                // There is at most one pending check per path, and none are started after dispose.
                if (_disposed || _ownReleaseTimers.ContainsKey(targetPath)) return;
                _ownReleaseTimers[targetPath] = StartRecheck(delay,
                    () => _ = ReleaseOwnIfClosedAsync(targetPath, extraFlock));
            }
        }

        private TimeSpan OwnReleaseRemaining(string targetPath)
        {
            var now = Clock.Invoke();
            lock (_gate)
            {
                if (_ownClosedSince.TryGetValue(targetPath, out var since))
                {
                    // The delay is the rest of the grace plus slack. For example, with a 5-minute
                    // grace and a close seen 3 minutes ago, it is 2 minutes + slack; an already
                    // expired grace gives 0 + slack.
                    var rem = FloDriveLockPolicy.OwnReleaseGrace - (now - since);
                    return (rem < TimeSpan.Zero ? TimeSpan.Zero : rem) + FloDriveLockPolicy.RecheckSlack;
                }
            }
            // No recorded close means no grace to count down, so a fixed recheck delay is used.
            return FloDriveLockPolicy.OwnReleaseRecheckDelay;
        }

        private async Task ReleaseOwnIfClosedAsync(string targetPath, string? extraFlock)
        {
            IDisposable? timer;
            // The entry is removed before re-evaluating so that a ClosedWaiting result can
            // schedule a new timer past the ContainsKey guard.
            lock (_gate) { _ownReleaseTimers.Remove(targetPath, out timer); }
            timer?.Dispose();
            // This is checked after disposing the timer, so a check firing during dispose still
            // cleans up its own timer.
            if (_disposed) return;
            try
            {
                switch (EvaluateOwnClose(targetPath))
                {
                    case OwnCloseState.Open: return;
                    case OwnCloseState.ClosedWaiting:
                        // Still inside the grace window: a new check is scheduled for the
                        // remaining time and carries the same extra flock.
                        ScheduleOwnReleaseCheck(targetPath, extraFlock);
                        return;
                    default:
                        await ReleaseOwnNowAsync(targetPath, extraFlock, "closed for the grace period").ConfigureAwait(false);
                        return;
                }
            }
            catch (Exception ex) { Logger.Warn($"[FloDriveLocks] own release check failed: {ex.Message}"); }
        }
    }
}
