using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

public sealed partial class FloDriveLockWorker : IDisposable
{
    private List<FloDriveConnectedFolder> LoadPackFolders()
    {
        try
        {
            string? json = _db.GetSetting("FloDrive.ConnectionPacksJson");
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<FloDriveConnectedFolder>();
            }
            return (from r in JsonSerializer.Deserialize<List<ConnectionPackDto>>(json!, JsonOptions) ?? new List<ConnectionPackDto>()
                    where r.IsSelected && !string.IsNullOrWhiteSpace(r.FolderName) && !string.IsNullOrWhiteSpace(r.LocalFolder)
                    select new FloDriveConnectedFolder(r.FolderName.Trim(), r.LocalFolder.Trim(), ParseCloudFolderId(r.PackPath))).ToList();
        }
        catch (Exception value)
        {
            Logger.Warn($"[FloDriveLocks] could not load connected folders: {value.Message}");
            return new List<FloDriveConnectedFolder>();
        }
    }

    private static Guid? ParseCloudFolderId(string? packPath)
    {
        if (string.IsNullOrWhiteSpace(packPath) || !packPath!.StartsWith("cloud:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (!Guid.TryParse(packPath.Substring("cloud:".Length), out Guid result))
        {
            return null;
        }
        return result;
    }

    private static FloDriveLockTarget? BuildLockTarget(FloDriveConnectedFolder folder, string artifactPath)
    {
        string targetPath = ToTargetPath(artifactPath);
        string? relativePath = FloDriveLockPolicy.BuildRelativePath(folder.LocalFolder, targetPath);
        if (relativePath == null)
        {
            return null;
        }
        return new FloDriveLockTarget(folder.FolderName, relativePath);
    }

    private static string ToTargetPath(string artifactPath) //PURPOSE: If this is Word's lock marker, return the real document path; otherwise return the artifact path.
    {
        string name = Path.GetFileName(artifactPath);
        string? dir = Path.GetDirectoryName(artifactPath);
        string ext = Path.GetExtension(name).ToLowerInvariant();

        // Office lock marker: strip the "~$" prefix to find the document it guards.
        if (name.StartsWith("~$", StringComparison.Ordinal) && IsOfficeExtension(ext))
        {
            string stripped = name.Substring(2);
            // No directory to join with: return the bare document name.
            if (string.IsNullOrWhiteSpace(dir))
            {
                return stripped;
            }
            string strippedPath = Path.Combine(dir!, stripped);
            // Non-Word types, or a name that exists as-is (or as a placeholder), need no guess.
            if (!IsWordDoc(ext) || File.Exists(strippedPath) || File.Exists(strippedPath + ".rsls"))
            {
                return strippedPath;
            }
            // Word's marker drops the first two characters of the document name, so try
            // a "??" guess and accept it only when exactly one file could be its target.
            try
            {
                // Take(3) caps the directory scan; anything above one is treated as ambiguous. The
                // .rsls placeholder names are trimmed back to the document path, and the marker
                // itself is excluded so it cannot match its own pattern.
                var candidates = Directory.EnumerateFiles(dir!, "??" + stripped)
                    .Concat(Directory.EnumerateFiles(dir!, "??" + stripped + ".rsls").Select(p => p[..^".rsls".Length]))
                    .Where(p => !string.Equals(p, artifactPath, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3).ToList();
                // Exactly one file matches the "??" pattern, so it is the document this marker was
                // made from.
                if (candidates.Count == 1) return candidates[0];
                // Several candidates: if exactly one is held open locally, that is the document;
                // otherwise do not lock a guessed name.
                var heldLocally = candidates.Where(IsDocumentHeldLocally).Take(2).ToList();
                if (heldLocally.Count == 1)
                {
                    return heldLocally[0];
                }
                if (candidates.Count > 1)
                {
                    Logger.Warn($"[FloDriveLocks] ambiguous Word marker '{name}' matches {candidates.Count} files; not locking a guessed name.");
                    // Returning the marker path rather than a guess means an ambiguous marker
                    // locks under its own name, never under some other user's document.
                    return artifactPath;
                }
            }
            catch { }
            // Reached when there are no candidates or the enumeration threw; the plain stripped
            // name is the fallback.
            return strippedPath;
        }

        // SKIP: CAD lock files (.dwl / .dwl2) are their own marker, not a document — map back to the drawing path.
        if (ext == ".dwl" || ext == ".dwl2")
        {
            string primary = Path.ChangeExtension(artifactPath, ".dwg");
            string secondary = Path.ChangeExtension(artifactPath, ".dxf");
            // Prefer the .dwg; use the .dxf only when it alone exists locally or as a placeholder.
            bool primaryVendored = File.Exists(primary) || File.Exists(primary + ".rsls");
            bool secondaryVendored = File.Exists(secondary) || File.Exists(secondary + ".rsls");
            // The .dxf is chosen only when it exists and no .dwg does. In every other case,
            // including when neither exists, the .dwg path is returned.
            return secondaryVendored && !primaryVendored ? secondary : primary;
        }

        // SKIP: AutoCAD Electrical .lck companion files map back to the paired drawing path for holder ownership.
        if (ext == ".lck")
        {
            // Dropping ".lck" from "a.dwg.lck" gives "a.dwg". A name with no directory joins to ""
            // and gives the bare name.
            string fallback = Path.Combine(dir ?? "", Path.GetFileNameWithoutExtension(name));
            return string.IsNullOrWhiteSpace(fallback) ? artifactPath : fallback;
        }

        // SKIP: Default — anything else maps to the artifact's own path unchanged.
        return artifactPath;
    }

    /// <summary>
    /// Returns now minus stamp unless the stamp runs ahead of now by more than FlockSkewTolerance;
    /// then it returns now minus the flock file's last-write time. Example: with a 5-minute
    /// tolerance and a stamp 2 minutes ahead, the age is -2 minutes, so the flock reads as fresh.
    /// With the stamp 30 minutes ahead, the age is measured from the file write time.
    /// </summary>
    internal static TimeSpan FlockEffectiveAge(DateTime stamp, DateTime flockFileLastWriteTime, DateTime now) //PURPOSE: Age used ONLY for staleness, skew-resistant: a literal stamp-vs-now age breaks when the machine that created the flock has a fast clock. If the stamp is ahead of now by more than tolerance, the creator's clock cannot be trusted at all, so measure from the flock file's OWN last-write time instead — honest in exactly this case because a skewed-but-alive holder still touched its flock recently.
    {
        return (stamp - now <= FlockSkewTolerance) ? (now - stamp) : (now - flockFileLastWriteTime);
    }

    private static DateTime SafeFlockFileWriteTime(string flockPath)
    {
        try
        {
            return File.GetLastWriteTime(flockPath);
        }
        catch
        {
            // When the write time cannot be read, now stands in, which gives an age of zero, so a
            // failed read never makes a claim look stale.
            return DateTime.Now;
        }
    }

    private TimeSpan EffectiveFlockAge(string flockPath, DateTime stamp)
    {
        DateTime now = DateTime.Now;
        // This check only drives the warning. FlockEffectiveAge repeats the same comparison, so
        // the age returned does not depend on whether the warning fires.
        if (stamp - now > FlockSkewTolerance)
        {
            bool firstSeen;
            lock (_gate)
            {
                // HashSet.Add returns false for a path already seen, so each skewed flock is
                // logged only once for the life of the worker.
                firstSeen = _skewWarnedFlocks.Add(flockPath);
            }
            if (firstSeen)
            {
                Logger.Warn($"[FloDriveLocks] CLOCK SKEW — {Path.GetFileName(flockPath)}'s stamp ({stamp:g}) " +
                    "is in the future; the creating machine's clock cannot be trusted, so staleness is judged from the lock file's own last-write time instead.");
            }
        }
        return FlockEffectiveAge(stamp, SafeFlockFileWriteTime(flockPath), now);
    }

    internal static bool IsReapableForeignLitter(DateTime stamp, DateTime flockFileLastWriteTime, DateTime now) //PURPOSE: Reap requires BOTH the stamp and the file themselves to be much older than the normal stale window.
    {
        // Both ages must exceed FlockLitterAfter. A fresh write time keeps the flock even when its
        // stamp is old, and a recent stamp keeps it even when the file is old.
        return now - stamp > FlockLitterAfter && now - flockFileLastWriteTime > FlockLitterAfter;
    }

    internal static FlockMintDecision DecideFlockMint(bool isOfficeExtension, bool targetExists, bool placeholderExists, bool documentHeldLocally, bool targetIsCloudPlaceholder = false) //PURPOSE: Pure mint decision for the "claim a file someone is editing" step.
    {
        // SKIP: The document exists only as a cloud placeholder — nothing is being edited locally.
        if (!targetExists && placeholderExists)
        {
            // A ".rsls" sibling with no local file means the document is only online, so no claim
            // is minted.
            return FlockMintDecision.SkipUndownloadedPlaceholder;
        }

        // SKIP: The target itself is a placeholder without local data.
        if (targetExists && targetIsCloudPlaceholder)
        {
            return FlockMintDecision.SkipUndownloadedPlaceholder;
        }

        // SKIP: An Office document no local process holds open — its marker is leftover, not proof of an edit.
        if (isOfficeExtension && targetExists && !documentHeldLocally)
        {
            // This runs after the two placeholder checks, so only a downloaded, unheld Office file
            // gets this verdict. Non-Office types still mint.
            return FlockMintDecision.SkipLeftoverMarker;
        }
        return FlockMintDecision.Mint;
    }

    private static string OfficeMarkerPath(string targetPath) //PURPOSE: Build the "~$" marker path; for Word the first two characters of the name are dropped.
    {
        string dir = Path.GetDirectoryName(targetPath) ?? "";
        string name = Path.GetFileName(targetPath);
        // Names of two characters or fewer keep the whole name, so Substring(2) never yields an
        // empty marker name.
        string marker = (IsWordDoc(Path.GetExtension(name).ToLowerInvariant()) && name.Length > 2) ? "~$" + name.Substring(2) : "~$" + name;
        return Path.Combine(dir, marker);
    }

    private static IEnumerable<string> OfficeMarkerCandidates(string targetPath)
    {
        string dir = Path.GetDirectoryName(targetPath) ?? "";
        string name = Path.GetFileName(targetPath);
        // The full-name form is always yielded. The Word short form is added second, so both
        // marker styles are checked.
        yield return Path.Combine(dir, "~$" + name);
        if (IsWordDoc(Path.GetExtension(name).ToLowerInvariant()) && name.Length > 2)
        {
            yield return Path.Combine(dir, "~$" + name.Substring(2));
        }
    }

    /// <summary>
    /// Is this document held open right now by some local process? Office and CAD
    /// applications keep their working file open, so an exclusive open attempt fails
    /// with an IOException while the document is in use. A missing file or a cloud
    /// placeholder without data is not held; any other error counts as not held.
    /// </summary>
    internal static bool IsDocumentHeldLocally(string targetPath) //PURPOSE: Return whether THIS computer currently holds the Office document open.
    {
        try
        {
            if (!File.Exists(targetPath))
            {
                return false;
            }
            if (CloudFilesInPlace.IsPlaceholderWithoutData(targetPath))
            {
                return false;
            }
            // An exclusive open fails with IOException while another handle is open. Success means
            // nobody holds the file, and the probe is released at once.
            using var probe = new FileStream(targetPath, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            // Any IOException counts as held, including sharing violations from a sync client.
            // Other exceptions, such as access denied, fall to the catch below as not held.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Existing Office marker siblings of a document no local process holds open. Null for non-Office targets or a held document.</summary>
    private static List<string>? DeadOfficeMarkers(string targetPath)
    {
        try
        {
            string ext = Path.GetExtension(targetPath).ToLowerInvariant();
            if (!IsOfficeExtension(ext))
            {
                return null;
            }
            if (IsDocumentHeldLocally(targetPath))
            {
                return null; // a real editor holds it — its marker is alive proof
            }
            // Returns an empty list, not null, when no marker file exists.
            return OfficeMarkerCandidates(targetPath).Where(File.Exists).ToList();
        }
        catch
        {
            return null;
        }
    }

    private bool AnyLiveEditMarker(string targetPath)
    {
        try
        {
            string ext = Path.GetExtension(targetPath).ToLowerInvariant();
            // For CAD files, marker presence alone does not count; only a live owning process
            // does.
            if (ext == ".dwg" || ext == ".dxf") //PURPOSE: CAD: only a .dwl marker whose owning process is still alive counts as a claim.
            {
                return CadEditMarkerPolicy.IsLiveLocalMarker(targetPath, Environment.MachineName, CadEditMarkerPolicy.GetLocalCadProcessStart());
            }
            if (!IsOfficeExtension(ext))
            {
                return false;
            }
            foreach (string candidate in OfficeMarkerCandidates(targetPath))
            {
                lock (_gate)
                {
                    // Markers this worker wrote itself are skipped, so a claim cannot justify
                    // itself through its own marker.
                    if (_fabricatedMarkers.Contains(candidate))
                    {
                        continue;
                    }
                }
                if (File.Exists(candidate))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // Errors report a live marker, which leans toward keeping a claim rather than dropping
            // it.
            return true; // unreadable is never evidence of absence
        }
    }

    private void WriteFabricatedOfficeMarker(string targetPath, string owner)
    {
        try
        {
            string markerPath = OfficeMarkerPath(targetPath);
            bool ours;
            lock (_gate)
            {
                ours = _fabricatedMarkers.Contains(markerPath);
            }
            // Never overwrites a marker another program wrote. Only an absent marker, or one
            // already ours, is written.
            if (File.Exists(markerPath) && !ours)
            {
                return;
            }
            // 52 characters keeps the single length byte within the 53-byte ANSI area, and the
            // UTF-16 copy within 104 bytes.
            if (owner.Length > 52)
            {
                owner = owner.Substring(0, 52);
            }
            byte[] record = new byte[162];
            byte[] asciiName = Encoding.Default.GetBytes(owner);
            // Layout: byte 0 holds the ANSI length, bytes 1–53 the ANSI name, bytes 54–55 the
            // little-endian character count, and bytes 56–159 the UTF-16 name. Example: "Ann"
            // gives record[0]=3 and record[54]=3, with 6 UTF-16 bytes at 56.
            record[0] = (byte)Math.Min(asciiName.Length, 53);
            Array.Copy(asciiName, 0, record, 1, Math.Min(asciiName.Length, 53));
            record[54] = (byte)(owner.Length & 0xFF);
            record[55] = (byte)((owner.Length >> 8) & 0xFF);
            byte[] unicodeName = Encoding.Unicode.GetBytes(owner);
            Array.Copy(unicodeName, 0, record, 56, Math.Min(unicodeName.Length, 104));
            lock (_gate)
            {
                // The path is recorded before the write, so a watcher event for the new file
                // already sees the marker as fabricated.
                _fabricatedMarkers.Add(markerPath);
            }
            File.WriteAllBytes(markerPath, record);
            File.SetAttributes(markerPath, FileAttributes.Hidden);
        }
        catch (Exception value)
        {
            Logger.Warn($"[FloDriveLocks] marker fabrication failed: {value.Message}");
        }
    }

    private void DeleteFabricatedOfficeMarker(string targetPath)
    {
        try
        {
            foreach (string candidate in OfficeMarkerCandidates(targetPath))
            {
                bool mine;
                lock (_gate)
                {
                    // Remove returns true only for paths we wrote, so a marker from a real editor
                    // is never deleted here.
                    mine = _fabricatedMarkers.Remove(candidate);
                }
                if (mine && File.Exists(candidate))
                {
                    File.SetAttributes(candidate, FileAttributes.Normal);
                    File.Delete(candidate);
                }
            }
        }
        catch (Exception value)
        {
            Logger.Warn($"[FloDriveLocks] marker cleanup failed: {value.Message}");
        }
    }

    internal static bool IsFlockFile(string path)
    {
        string name = Path.GetFileName(path);
        return name.EndsWith(".flock", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".flock.rsls", StringComparison.OrdinalIgnoreCase);
    }

    private string? CreateOwnFlock(string artifactPath, bool forceFresh = false)
    {
        try
        {
            string targetPath = ToTargetPath(artifactPath);
            lock (_gate)
            {
                // A remembered flock still on disk is reused unless forceFresh is set.
                if (!forceFresh && _ownFlocks.TryGetValue(targetPath, out string? existing) && File.Exists(existing))
                {
                    return existing;
                }
            }
            // Reuse an existing on-disk flock of ours rather than always minting a new one, so the same
            // document's lock does not reappear under a new name on every pass. forceFresh always mints.
            if (!forceFresh)
            {
                string? remembered;
                lock (_gate)
                {
                    _ownFlocks.TryGetValue(targetPath, out remembered);
                }
                if (remembered != null)
                {
                    string basePath = remembered.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)
                        ? remembered[..^".rsls".Length]
                        : remembered;
                    // Re-create a vanished claim under its own name when no own flock remains on disk.
                    if (FindOwnFlockOnDisk(targetPath) == null)
                    {
                        // The remembered name is recreated only when the directory holds no own
                        // flock; otherwise the on-disk one is adopted below.
                        using (File.Create(basePath)) { }
                        lock (_gate)
                        {
                            _ownFlocks[targetPath] = basePath;
                        }
                        NoteFlockChanged(basePath);
                        UpdatePollRates();
                        Logger.Info("[FloDriveLocks] re-created own lock (same name): " + Path.GetFileName(basePath));
                        return basePath;
                    }
                }
                string? onDisk = FindOwnFlockOnDisk(targetPath);
                if (onDisk != null)
                {
                    lock (_gate)
                    {
                        _ownFlocks[targetPath] = onDisk;
                    }
                    // After adopting one on-disk flock, extra own flocks for the same target are
                    // removed, leaving exactly one.
                    DeleteOtherOwnFlocks(targetPath, onDisk);
                    UpdatePollRates();
                    return onDisk;
                }
            }
            // Name format is "<target>.[<ownerKey> yyyy-MM-dd HHmm].flock". The stamp is parsed
            // back by the regex in IsFabricatedMarkerBacked and by FlockStampAge, so the format
            // must stay in step with both.
            string path = $"{targetPath}.[{_flockOwnerKey} {DateTime.Now:yyyy-MM-dd HHmm}]{".flock"}";
            using (File.Create(path))
            {
            }
            lock (_gate)
            {
                _ownFlocks[targetPath] = path;
                _markerLastSeen[targetPath] = Clock.Invoke();
            }
            DeleteOtherOwnFlocks(targetPath, path);
            NoteFlockChanged(path);
            UpdatePollRates();
            Logger.Info("[FloDriveLocks] created own lock: " + Path.GetFileName(path));
            return path;
        }
        catch (Exception value)
        {
            Logger.Warn($"[FloDriveLocks] flock create failed: {value.Message}");
            return null;
        }
    }

    private void ScheduleFlockConfirm(string artifactPath, FloDriveLockTarget target)
    {
        string targetPath = ToTargetPath(artifactPath);
        lock (_gate)
        {
            // Skipped when a confirm is already pending for this artifact or the target is already
            // claimed, so repeated file events start one timer at most.
            if (_disposed || _pendingFlocks.ContainsKey(artifactPath) || _ownFlocks.ContainsKey(targetPath))
            {
                return;
            }
            _pendingFlocks[artifactPath] = new Timer(_ =>
            {
                _ = ConfirmFlockAsync(artifactPath, target);
            }, null, FlockConfirmWindow, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task ConfirmFlockAsync(string artifactPath, FloDriveLockTarget target)
    {
        Timer? t;
        lock (_gate)
        {
            // The timer removes and disposes itself, so a later event for the same artifact can
            // schedule a new one.
            _pendingFlocks.Remove(artifactPath, out t);
        }
        t?.Dispose();
        if (_disposed || !IsLockArtifact(artifactPath) || !File.Exists(artifactPath))
        {
            return;
        }
        lock (_gate)
        {
            // Our own fabricated marker must not trigger a fresh claim.
            if (_fabricatedMarkers.Contains(artifactPath))
            {
                return;
            }
        }
        string targetPath = ToTargetPath(artifactPath);
        if (!AnyLiveEditMarker(targetPath))
        {
            return;
        }
        string ext = Path.GetExtension(targetPath).ToLowerInvariant();
        FlockMintDecision verdict = DecideFlockMint(IsOfficeExtension(ext), File.Exists(targetPath), File.Exists(targetPath + ".rsls"), IsDocumentHeldLocally(targetPath), CloudFilesInPlace.IsPlaceholderWithoutData(targetPath));
        if (verdict == FlockMintDecision.SkipUndownloadedPlaceholder)
        {
            Logger.Info($"[FloDriveLocks] not minting — {Path.GetFileName(targetPath)} is an undownloaded placeholder — not creating a lock");
            return;
        }
        if (verdict == FlockMintDecision.SkipLeftoverMarker)
        {
            Logger.Info($"[FloDriveLocks] not minting — no live editor holds {Path.GetFileName(targetPath)} (leftover marker)");
            return;
        }
        if (CreateOwnFlock(artifactPath) == null)
        {
            return;
        }
        // The document may have closed during the debounce — don't claim it then.
        if (_disposed || !IsOwnEditOpen(targetPath))
        {
            DeleteOwnFlock(artifactPath);
            return;
        }
        try
        {
            await PostLockAsync(target).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            // Local flock stays even when the cloud post fails.
            Logger.Warn("[FloDriveLocks] cloud claim failed (will retry on the heartbeat): " + ex.Message);
        }
    }

    private void CancelPendingFlock(string artifactPath)
    {
        Timer? t;
        lock (_gate)
        {
            _pendingFlocks.Remove(artifactPath, out t);
        }
        t?.Dispose();
    }

    private void DeleteOwnFlock(string artifactPath)
    {
        try
        {
            string targetPath = ToTargetPath(artifactPath);
            string? path;
            lock (_gate)
            {
                _ownFlocks.Remove(targetPath, out path);
            }
            if (path != null)
            {
                TryDeleteLockFile(path, "Office/CAD closed");
            }
            // Also sweeps own flocks that were never in the map, such as legacy names or leftovers
            // from earlier runs.
            DeleteOwnFlocksForTarget(targetPath);
        }
        catch (Exception value)
        {
            Logger.Warn($"[FloDriveLocks] flock delete failed: {value.Message}");
        }
    }

    private string? FindOwnFlockOnDisk(string targetPath)
    {
        // Newest stamp first; names whose stamp cannot be read sort last.
        return FindOwnFlocksOnDisk(targetPath).OrderBy(f =>
        {
            TimeSpan? age = FlockStampAge(Path.GetFileName(f));
            return age ?? TimeSpan.MaxValue;
        }).FirstOrDefault();
    }

    private List<string> FindOwnFlocksOnDisk(string targetPath)
    {
        try
        {
            string? dir = Path.GetDirectoryName(targetPath);
            if (dir == null || !Directory.Exists(dir))
            {
                return new List<string>();
            }
            string prefix = Path.GetFileName(targetPath) + ".[" + _flockOwnerKey + " ";
            string legacyPrefix = Path.GetFileName(targetPath) + ".[" + SafeFlockName(_userName) + " ";
            // Legacy user-name flocks count only while a live edit marker remains.
            return Directory.EnumerateFiles(dir, "*.flock*").Where(IsFlockFile).Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || (AnyLiveEditMarker(targetPath) && Path.GetFileName(f).StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private bool DeleteOwnFlocksForTarget(string targetPath)
    {
        bool allGone = true;
        foreach (string flock in FindOwnFlocksOnDisk(targetPath))
        {
            allGone &= TryDeleteLockFile(flock, "owner document closed");
        }
        return allGone;
    }

    private void DeleteOtherOwnFlocks(string targetPath, string keepPath)
    {
        foreach (string flock in FindOwnFlocksOnDisk(targetPath))
        {
            if (!string.Equals(flock, keepPath, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteLockFile(flock, "duplicate own lock");
            }
        }
    }

    private static bool TryDeleteLockFile(string path, string reason)
    {
        var lastError = (Exception?)null;
        // A sync client may briefly hold the lock file open; retry before giving up.
        for (int attempt = 1; attempt <= 6; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }
                FileAttributes attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
                File.Delete(path);
                // The file is re-checked because the delete may leave it in place while a handle
                // keeps it open.
                if (!File.Exists(path))
                {
                    NoteFlockChanged(path);
                    return true;
                }
            }
            catch (Exception value)
            {
                lastError = value;
            }
            if (attempt < 6)
            {
                Thread.Sleep(100 * attempt);
            }
        }
        Logger.Warn($"[FloDriveLocks] lock delete failed after retries ({reason}): {path} - {lastError?.Message ?? "file still exists"}");
        return false;
    }

    private static void NoteFlockChanged(string flockPath)
    {
        FlockChangedHook?.Invoke(flockPath);
        FloSyncWrites.Written(flockPath);
    }

    // Notified whenever a lock file is created or deleted.
    internal static Action<string>? FlockChangedHook { get; set; }

    // Whether a current foreign flock in the marker's folder claims the document this marker belongs to.
    private bool IsFabricatedMarkerBacked(string markerPath)
    {
        try
        {
            string? dir = Path.GetDirectoryName(markerPath);
            if (dir == null || !Directory.Exists(dir))
            {
                // When the folder is missing or unreadable, the marker is treated as backed, so
                // nothing is deleted on doubt.
                return true;
            }
            string owner = _flockOwnerKey;
            foreach (string flock in Directory.EnumerateFiles(dir, "*.flock*"))
            {
                string name = Path.GetFileName(flock);
                if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase))
                {
                    name = name[..^".rsls".Length];
                }
                Match m = Regex.Match(name, "^(?<target>.+)\\.\\[(?<owner>.+) (?<stamp>\\d{4}-\\d{2}-\\d{2} \\d{4})\\]\\.flock$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    continue;
                }
                // Flocks under our own owner key are skipped; only foreign claims back a marker.
                if (string.Equals(m.Groups["owner"].Value.Trim(), owner, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (DateTime.TryParseExact(m.Groups["stamp"].Value, "yyyy-MM-dd HHmm", null, System.Globalization.DateTimeStyles.AssumeLocal, out var stamp) && EffectiveFlockAge(flock, stamp) > FlockStaleAfter)
                {
                    continue; // an expired claim proves nobody edits now — the marker is litter
                }
                // The flock target is rebuilt into both marker spellings so that Word short-name
                // markers match.
                if (OfficeMarkerCandidates(Path.Combine(dir, m.Groups["target"].Value)).Any(c => string.Equals(c, markerPath, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    private void DeleteAllOwnFlocks()
    {
        List<KeyValuePair<string, string>> own;
        List<string> markers;
        lock (_gate)
        {
            own = _ownFlocks.ToList();
            // Both sets are cleared under the lock and then handled outside it, so the slow file
            // deletes never hold _gate.
            _ownFlocks.Clear();
            markers = _fabricatedMarkers.ToList();
            _fabricatedMarkers.Clear();
        }
        // Documents still open keep their claim; only closed documents lose it here.
        foreach (var kv in own)
        {
            if (IsOwnEditOpen(kv.Key))
            {
                Logger.Info($"[FloDriveLocks] preserved own lock during shutdown (document still open): {Path.GetFileName(kv.Key)}");
                continue;
            }
            TryDeleteLockFile(kv.Value, "Syderio shutdown with document closed");
            DeleteOwnFlocksForTarget(kv.Key);
        }
        foreach (string marker in markers)
        {
            try
            {
                if (File.Exists(marker))
                {
                    File.SetAttributes(marker, FileAttributes.Normal);
                    File.Delete(marker);
                }
            }
            catch (Exception value)
            {
                Logger.Warn($"[FloDriveLocks] legacy marker cleanup failed during shutdown: {marker} - {value.Message}");
            }
        }
    }

    private static string? TryReadMarkerOwner(string markerPath)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(markerPath);
            if (bytes.Length < 2)
            {
                return null;
            }
            // The length byte is capped at 0x35 (53), the same limit WriteFabricatedOfficeMarker
            // uses.
            int nameLength = bytes[0];
            if (nameLength <= 0 || nameLength > 0x35 || bytes.Length < 1 + nameLength)
            {
                return null;
            }
            return Encoding.Default.GetString(bytes, 1, nameLength).Trim();
        }
        catch
        {
            return null;
        }
    }

    internal static (List<string> SpecimenPaths, List<string> MarkerPaths) SplitLockArtifacts(IEnumerable<string> files) //PURPOSE: Split folder listing rows into .flock specimens and Office lock markers.
    {
        List<string> specimens = new List<string>();
        List<string> markers = new List<string>();
        foreach (string file in files)
        {
            string name;
            try
            {
                name = Path.GetFileName(file);
            }
            catch
            {
                continue;
            }
            // These are not else-if checks, so a name such as "~$x.flock" lands in both lists.
            if (name.StartsWith("~$", StringComparison.Ordinal))
            {
                markers.Add(file);
            }
            if (name.Contains(".flock", StringComparison.OrdinalIgnoreCase) && IsFlockFile(file))
            {
                specimens.Add(file);
            }
        }
        return (specimens, markers);
    }
}
