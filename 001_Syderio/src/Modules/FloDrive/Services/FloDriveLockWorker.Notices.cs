/*
 * Tracks files that another user has locked: it makes them read-only here, watches editor windows
 * for those files, and offers a "now available" notice once a lock is gone. ApplyForeignLock
 * records the owner and starts a two-second notice timer. NoticeTick then runs NoticeCheck, which
 * shows the File in Use dialog; the user's choice can add the file to a waiting list kept on disk.
 * ClearForeignLock and each dialog choice re-run CheckWaitingForAvailable, which opens the "now
 * available" window. Shared state lives behind _gate, while file-system and window work runs
 * outside it on snapshots. A provenance JSON file records which files this PC made read-only, so
 * only those are made writable again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services;

public sealed partial class FloDriveLockWorker : IDisposable
{
    /// <summary>
    /// Runs the file-in-use notice timer while any foreign lock is known and
    /// stops it once none is left.
    /// </summary>
    private void UpdateNoticeTimer() {
        // Calls made after disposal do nothing, so the timer is not touched once the worker is
        // torn down.
        if (_disposed) return;
        bool start, wanted;
        // Under _gate, "start" is true only when the wanted state differs from the recorded one.
        // Repeated calls with the same owner count therefore leave the running timer's schedule
        // alone. Example: the first owner is added, so wanted is true while _noticeTimerOn is
        // false; start becomes true and the timer is armed.
        lock (_gate)
        {
            wanted = _foreignLockOwners.Count > 0;
            start = wanted != _noticeTimerOn;
            _noticeTimerOn = wanted;
        }
        if (!start) return;
        try
        {
            // An infinite due time and period stop the timer. If the timer was disposed
            // concurrently, the ObjectDisposedException from Change is ignored.
            var interval = wanted ? TimeSpan.FromSeconds(2) : Timeout.InfiniteTimeSpan;
            _noticeTimer.Change(interval, interval);
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// When set, each of these five delegates replaces a native step used below: window listing,
    /// the File in Use dialog, the available window, window closing and file opening. Null means
    /// the real step is used.
    /// </summary>
    internal Func<IReadOnlyList<EditorWindow>>? WindowSource { get; set; }
    internal Func<FileInUsePrompt, Task<FileInUseChoice>>? PromptOverride { get; set; }
    internal Func<string, Task<bool>>? AvailableOverride { get; set; }
    internal Action<nint>? CloseWindowOverride { get; set; }
    internal Action<string>? OpenFileOverride { get; set; }

    /// <summary>One timer tick; overlapping ticks are skipped.</summary>
    private void NoticeTick() {
        if (_disposed) return;
        // Exchange stores 1 and returns the old value. If that value was already 1, another tick
        // is still running, so this one returns without touching the flag; only the running tick
        // resets it in finally.
        if (Interlocked.Exchange(ref _noticeRunning, 1) == 1) return;
        try { NoticeCheck(); }
        catch (Exception ex) { Logger.Warn("[FloDriveLocks] notice tick failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _noticeRunning, 0); }
    }

    /// <summary>
    /// Takes a snapshot of path→owner pairs under _gate, so window enumeration and matching run
    /// without holding the lock. For each locked path, it asks the policy for the first editor
    /// window that shows the file name, passing every locked name as context.
    /// </summary>
    internal void NoticeCheck() {
        List<KeyValuePair<string, string>> locks;
        lock (_gate) locks = _foreignLockOwners.ToList();
        if (locks.Count == 0) return;
        var windows = WindowSource?.Invoke() ?? NativeWindows.GetEditorCandidates();
        var lockedNames = locks.Select(l => Path.GetFileName(l.Key)).ToList();
        foreach (var pair in locks) {
            string name = Path.GetFileName(pair.Key);
            var win = FloDriveLockPolicy.FirstEditorWindowShowing(
                windows, w => w.Title, w => w.ProcessName, name, lockedNames);
            bool fire;
            // Observe is called for every lock, including those with no window, so the tracker
            // sees both presence and absence. A prompt is raised only when Observe returns true
            // and a window was found.
            lock (_gate) fire = _fileInUse.Observe(pair.Key, win != null);
            if (!fire || win == null) continue;
            var prompt = new FileInUsePrompt(pair.Key, name, pair.Value,
                LockSinceLocal(pair.Key), win);
            Logger.Info($"[FloDriveLocks] File in Use shown: {name} (edited by {pair.Value}, opened in {win.ProcessName})");
            // The task is not awaited, so a slow dialog does not hold up the other locks or the
            // tick. AskFileInUseAsync catches dialog failures itself.
            _ = AskFileInUseAsync(prompt);
        }
    }

    /// <summary>Shows the File in Use dialog for a locked file and acts on the
    /// choice: the waiting list is updated, and on Cancel the editor window is
    /// closed when it holds only that document.</summary>
    private async Task AskFileInUseAsync(FileInUsePrompt prompt) {
        FileInUseChoice choice;
        try {
            // If the dialog throws, the method logs and returns. No choice is recorded and the
            // waiting list stays unchanged.
            var prompter = PromptOverride ?? ShowFileInUseWindowAsync;
            choice = await prompter(prompt).ConfigureAwait(false);
        } catch (Exception ex) {
            Logger.Warn("[FloDriveLocks] File in Use dialog failed: " + ex.Message);
            return;
        }
        Logger.Info($"[FloDriveLocks] File in Use choice for {prompt.FileName}: {choice}");
        bool added;
        // The persisted waiting list is loaded before Chose runs, so a new entry is merged with
        // the saved ones rather than replacing them. The file is written only when Chose reports
        // an addition.
        lock (_gate) {
            EnsureWaitingLoaded();
            added = _fileInUse.Chose(prompt.Path, prompt.Owner, choice,
                DateTimeOffset.UtcNow);
        }
        if (added) SaveWaiting();
        if (choice == FileInUseChoice.Cancel) {
            // Notepad's (or any single-document app's) window goes with the
            // copy; a Word or AutoCAD window holds OTHER documents a click
            // would silently abort — left open there.
            if (FloDriveLockPolicy.ClosesOnlyThatDocument(prompt.Window.ProcessName)) {
                // Posts a close to the window handle, or calls the test override. A failure is
                // logged and the flow continues to the availability check.
                try { (CloseWindowOverride ?? NativeWindows.PostClose)(prompt.Window.Handle); }
                catch (Exception ex) {
                    Logger.Warn("[FloDriveLocks] could not close " + prompt.FileName
                        + ": " + ex.Message);
                }
            } else {
                Logger.Info($"[FloDriveLocks] Cancel on {prompt.FileName} in {prompt.Window.ProcessName}: the program holds several documents in one window, left open");
            }
        }
        // A Cancel close can release the lock right away (Notepad)
        CheckWaitingForAvailable();
    }

    /// <summary>Since when the lock is held, in this machine's clock: the live
    /// cloud row's stamp when known, else the newest valid foreign .flock's.</summary>
    private DateTime? LockSinceLocal(string path) {
        // The cloud row's stamp is preferred and converted to local time. The flock's stamp comes
        // from its file name and is returned as is. A default stamp counts as unknown, and any
        // exception yields null.
        try {
            if (TryGetLiveCloudRow(path, out var row) && row.LockedAt != null)
                return row.LockedAt.Value.ToLocalTime().DateTime;
            if (TryGetBestValidForeignFlock(path, out var flock) && flock.Stamp != default)
                return flock.Stamp;
        } catch { }
        return null;
    }

    /// <summary>
    /// The flag is set before reading, so a missing or unreadable file still counts as loaded and
    /// is not retried. LoadWaiting then receives null. Both callers hold _gate around this call.
    /// </summary>
    private void EnsureWaitingLoaded() {
        if (_waitingLoaded) return;
        _waitingLoaded = true;
        string? raw = null;
        try { if (File.Exists(WaitingFilePath)) raw = File.ReadAllText(WaitingFilePath); }
        catch { }
        _fileInUse.LoadWaiting(raw, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The JSON is built under _gate, then written to a .tmp file and moved over the real one. An
    /// interrupted write leaves the previous list in place. Failures are only logged.
    /// </summary>
    private void SaveWaiting() {
        try {
            string json;
            lock (_gate) json = _fileInUse.SerializeWaiting();
            Directory.CreateDirectory(Path.GetDirectoryName(WaitingFilePath)!);
            var tmp = WaitingFilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, WaitingFilePath, overwrite: true);
        } catch (Exception ex) {
            Logger.Warn("[FloDriveLocks] waiting list save failed: " + ex.Message);
        }
    }

    /// <summary>Waiting entries whose lock is gone get the "now available"
    /// window; Open then opens the file.</summary>
    internal void CheckWaitingForAvailable() {
        if (_disposed) return;
        // Nothing happens before the start is logged, unless a test override is set.
        if (!_startLogged && LockStateTrustedOverride == null) return;
        // "relief" is true when the cloud state carries a local timestamp, or when there is no
        // cloud user and more than one minute has passed since start, or when the test override
        // says true. Example: no cloud user, 30 s after start, and no cloud stamp gives false. The
        // flag is passed to TakeAvailable.
        bool relief = Volatile.Read(ref _cloud).LocalAt != DateTimeOffset.MinValue
            || (!HasCloudUser
                && DateTime.UtcNow - _startedUtc > TimeSpan.FromMinutes(1))
            || LockStateTrustedOverride.GetValueOrDefault();
        List<FileInUseNoticeTracker.WaitingEntry> available;
        List<string> roots;
        HashSet<string> locked;
        int waitingN;
        // The lock checks below touch the file system and run outside _gate.
        lock (_gate) {
            EnsureWaitingLoaded();
            if (_fileInUse.Waiting.Count == 0) return;
            // The watched roots are copied under _gate so StillLocked can use them after the lock
            // is released.
            roots = WatchedRootsOverride?.Invoke().ToList() ?? _watched.Keys.ToList();
        }

        // A path counts as still locked when it lies under a watched root (prefix match,
        // case-insensitive) and either a live cloud row or a valid foreign flock exists for it.
        bool StillLocked(string path)
        {
            // A file outside every watched root is no longer held here
            if (!roots.Any(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase))) return false;
            if (TryGetLiveCloudRow(path, out _)) return true;
            return TryGetBestValidForeignFlock(path, out _);
        }

        // The count is taken before TakeAvailable and compared afterwards. Example: 3 entries
        // before and 1 after means the file is saved; an unchanged count skips the write.
        lock (_gate) waitingN = _fileInUse.Waiting.Count;
        locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<FileInUseNoticeTracker.WaitingEntry> waitingSnap;
        lock (_gate) waitingSnap = _fileInUse.Waiting.ToList();
        // Each waiting path is checked outside _gate, because these checks read the disk.
        foreach (var w in waitingSnap) if (StillLocked(w.Path)) locked.Add(w.Path);
        lock (_gate) available = _fileInUse
            .TakeAvailable(p => locked.Contains(p), relief, DateTimeOffset.UtcNow).ToList();
        int waitingAfter;
        lock (_gate) waitingAfter = _fileInUse.Waiting.Count;
        if (waitingAfter != waitingN) SaveWaiting();
        foreach (var w in available) {
            Logger.Info("[FloDriveLocks] now available: " + Path.GetFileName(w.Path));
            // Each notice is started without awaiting, so several available files each get their
            // own window.
            _ = TellAvailableAsync(w.Path);
        }
    }

    /// <summary>Overrides the watched-root listing (test seam; production:
    /// _watched.Keys).</summary>
    internal Func<IEnumerable<string>>? WatchedRootsOverride { get; set; }

    /// <summary>Test seam for the lock-state gate; null = the real gate.</summary>
    internal bool? LockStateTrustedOverride { get; set; }

    private async Task TellAvailableAsync(string path) {
        bool open;
        try {
            // A failed notifier is logged and the file is not opened. A false result means the
            // user did not choose Open.
            var notifier = AvailableOverride ?? ShowAvailableWindowAsync;
            open = await notifier(path).ConfigureAwait(false);
        } catch (Exception ex) {
            Logger.Warn("[FloDriveLocks] now-available window failed: " + ex.Message);
            return;
        }
        if (!open) return;
        try {
            // Without an override, the path is opened through the shell, which uses the program
            // associated with the file type.
            if (OpenFileOverride != null) OpenFileOverride(path);
            else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Exception ex) {
            Logger.Warn("[FloDriveLocks] could not open " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    private static Task<FileInUseChoice> ShowFileInUseWindowAsync(FileInUsePrompt p) {
        var app = System.Windows.Application.Current;
        // Without a WPF Application there is no UI; ReadOnly is returned at once, and no window is
        // closed.
        if (app == null) return Task.FromResult(FileInUseChoice.ReadOnly);
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // window's Closed handler on the dispatcher thread.
        var tcs = new TaskCompletionSource<FileInUseChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        app.Dispatcher.BeginInvoke(new Action(() => {
            try {
                // The dialog is placed over the editor window only when that window has a positive
                // width and height. Example: Left 100, Right 900, Top 50, Bottom 650 gives
                // Rect(100, 50, 800, 600); otherwise placement is null.
                var placement = p.Window.Right > p.Window.Left && p.Window.Bottom > p.Window.Top
                    ? new Rect(p.Window.Left, p.Window.Top,
                        p.Window.Right - p.Window.Left, p.Window.Bottom - p.Window.Top)
                    : (Rect?)null;
                var w = Views.FileInUseWindow.ForLocked(p.FileName, p.Owner, p.SinceLocal, placement);
                // The result is set when the window closes, so the caller awaits the user. A
                // failure while building the window faults the task, and the caller then logs it.
                w.Closed += (_, _) => tcs.TrySetResult(w.Choice);
                w.Show();
            } catch (Exception ex) { tcs.TrySetException(ex); }
        }));
        return tcs.Task;
    }

    private static Task<bool> ShowAvailableWindowAsync(string path) {
        var app = System.Windows.Application.Current;
        // With no Application, false is returned, so nothing is opened.
        if (app == null) return Task.FromResult(false);
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        app.Dispatcher.BeginInvoke(new Action(() => {
            try {
                var w = Views.FileInUseWindow.ForAvailable(Path.GetFileName(path));
                w.Closed += (_, _) => tcs.TrySetResult(w.OpenChosen);
                w.Show();
            } catch (Exception ex) { tcs.TrySetException(ex); }
        }));
        return tcs.Task;
    }

    /// <summary>
    /// Scans the target's folder for "*.flock*" names, which also matches the ".rsls" form. It
    /// keeps entries whose target name matches case-insensitively, that are not owned by this user,
    /// not released by this PC and not older than FlockStaleAfter. Any exception during the scan
    /// reports a lock by "another user" stamped now.
    /// </summary>
    private bool TryGetBestValidForeignFlock(string targetPath, out ParsedFlock active)
    {
        active = default;
        try {
            var dir = Path.GetDirectoryName(targetPath);
            if (dir == null || !Directory.Exists(dir)) return false;
            string want = Path.GetFileName(targetPath);
            _ = _flockOwnerKey;

            // Collect every foreign lock still inside the stale window, not
            // just the first one enumerated. The best is the one stamped latest.
            var candidates = new List<ParsedFlock>();
            // The released ids are copied under _gate so the directory enumeration runs without
            // the lock.
            HashSet<string>? released = null;
            lock (_gate) {
                if (_releasedFlocks.TryGetValue(targetPath, out var r))
                    released = new HashSet<string>(r.Ids, StringComparer.OrdinalIgnoreCase);
            }
            var releasedStillThere = released == null
                ? null : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in Directory.EnumerateFiles(dir, "*.flock*")) {
                if (!TryParseFlockPath(candidate, out var parsed)) continue;
                if (!string.Equals(parsed.TargetName, want, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsOwnOwner(parsed.Owner)) continue;
                // A flock this PC released is skipped while it is still on disk
                if (released != null && released.Contains(FlockIdentity(parsed))) {
                    releasedStillThere!.Add(FlockIdentity(parsed));
                    continue;
                }
                if (EffectiveFlockAge(candidate, parsed.Stamp) > FlockStaleAfter)
                    continue;
                candidates.Add(parsed);
            }
            if (released != null) {
                // Released flocks gone from disk no longer need remembering
                var gone = released.Where(id => !releasedStillThere!.Contains(id)).ToList();
                if (gone.Count > 0) lock (_gate) {
                    if (_releasedFlocks.TryGetValue(targetPath, out var r)) {
                        foreach (var id in gone) r.Ids.Remove(id);
                        if (r.Ids.Count == 0) _releasedFlocks.Remove(targetPath);
                    }
                }
            }
            if (candidates.Count == 0) return false;
            // The candidate with the latest stamp wins. Example: stamps of 09:00 and 10:30 give
            // the 10:30 flock.
            active = candidates.OrderByDescending(f => f.Stamp).First();
            return true;
        }
        catch {
            active = new ParsedFlock(Path.GetFileName(targetPath), "another user", DateTime.Now);
            return true;
        }
    }

    private void ApplyForeignLock(string targetPath, string targetName, string owner,
        bool fromCloud = false)
    {
        if (_disposed) return;
        // Any pending clear for this path is cancelled first, so a scheduled unlock cannot undo
        // the new lock.
        CancelForeignClear(targetPath);

        // This PC has the file open: the lock is not applied, the user is
        // warned about the simultaneous edit instead.
        if (AnyLiveEditMarker(targetPath)) {
            Logger.Info($"[FloDriveLocks] foreign flock for {targetName} ignored, this PC has it open (owner {owner})");
            ShowSimultaneousEditWarning(targetName, owner);
            return;
        }
        bool exists = File.Exists(targetPath);
        DeleteFabricatedOfficeMarker(targetPath);

        // Register the lock even when the file isn't downloaded on this PC yet.
        bool added;
        lock (_gate) {
            // "added" is false when the path is already locked; the owner is still updated to the
            // latest one. Only the first apply logs the outcome.
            added = _activeForeignLocks.Add(targetPath);
            _foreignLockOwners[targetPath] = owner;
        }
        UpdateNoticeTimer();
        UpdatePollRates();
        bool protStatus = false;
        if (exists) {
            try
            {
                var attr = File.GetAttributes(targetPath);
                // A file that is already read-only is not recorded in _foreignReadOnlyApplied, so
                // ClearForeignLock will not make it writable later.
                if (attr.HasFlag(FileAttributes.ReadOnly))
                {
                    // Already read-only; protection already in place.
                    protStatus = true;
                }
                else
                {
                    File.SetAttributes(targetPath, attr | FileAttributes.ReadOnly);
                    lock (_gate) _foreignReadOnlyApplied.Add(targetPath);
                    SaveReadOnlyProvenance();
                    protStatus = true;
                }
            }
            catch (Exception ex) { Logger.Warn("[FloDriveLocks] read-only set failed for " + targetName + ": " + ex.Message); }
        }
        if (added) {
            if (protStatus) Logger.Info($"[FloDriveLocks] locked read-only{(fromCloud ? " (cloud)" : "")}: {targetName} (edited by {owner})");
            else if (!exists) Logger.Info($"[FloDriveLocks] lock pending{(fromCloud ? " (cloud)" : "")} — {targetName} not downloaded here yet (edited by {owner}); will apply on first open");
            else Logger.Warn($"[FloDriveLocks] lock NOT enforced on {targetName} (edited by {owner}) — read-only could not be set");
        }
    }

    private void ClearForeignLock(string targetPath, string targetName, string owner)
    {
        DeleteFabricatedOfficeMarker(targetPath);

        bool prevActive, ourReadOnly;
        lock (_gate) {
            // Every per-path record is removed in one _gate section, so the notice timer and the
            // trackers see the lock vanish all at once.
            prevActive = _activeForeignLocks.Remove(targetPath);
            _foreignLockOwners.Remove(targetPath);
            _noticeShown.Remove(targetPath);   // re-locked later = new incident, notice again
            _cloudApplied.Remove(targetPath);
            // gone from every tier -> no file-in-use to report; an app still
            // holding it will be re-seen as a fresh incident on the next claim
            _fileInUse.Forget(targetPath);
        }
        CancelForeignClear(targetPath);
        UpdateNoticeTimer();
        UpdatePollRates();
        // The availability check runs only when the lock was active. It runs after the removal, so
        // this path no longer counts as locked.
        if (prevActive) CheckWaitingForAvailable();
        lock (_gate) { ourReadOnly = _foreignReadOnlyApplied.Remove(targetPath); }
        if (ourReadOnly) SaveReadOnlyProvenance();

        // Only a read-only flag this PC set is cleared; other attributes are kept by masking out
        // ReadOnly alone.
        if (ourReadOnly && File.Exists(targetPath))
        {
            try
            {
                var attr = File.GetAttributes(targetPath);
                if (attr.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(targetPath, attr & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex) { Logger.Warn("[FloDriveLocks] read-only clear failed: " + ex.Message); }
        }
        if (prevActive || ourReadOnly) Logger.Info($"[FloDriveLocks] unlocked: {targetName} ({owner} finished)");
    }

    /// <summary>Tray balloon, once per file and owner, when this PC has a file
    /// open that another user has just locked.</summary>
    private void ShowSimultaneousEditWarning(string targetName, string owner)
    {
        // The key combines the file name and owner. HashSet.Add returns false on a repeat, so the
        // balloon shows once per pair for as long as _toasted holds the key. With no tray icon,
        // nothing is shown.
        string key = "collision|" + targetName + "|" + owner;
        lock (_gate) {
            if (!_toasted.Add(key)) return;
        }
        try
        {
            _tray?.ShowBalloonTip(12000, "FloDrive editing conflict",
                owner + " is also editing " + targetName + ". Close your copy without saving, then reopen it after their lock clears.",
                ToolTipIcon.Error);
        }
        catch (Exception ex) { Logger.Warn("[FloDriveLocks] conflict warning failed: " + ex.Message); }
    }

    /// <summary>Parses "&lt;target&gt;.[&lt;owner&gt; yyyy-MM-dd HHmm].flock",
    /// optionally with a trailing ".rsls".</summary>
    internal static bool TryParseFlockPath(string flockPath, out ParsedFlock parsed)
    {
        parsed = default;
        string name = Path.GetFileName(flockPath);
        // The ".rsls" suffix is stripped before matching, so both forms parse to the same target.
        if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase))
            name = name[..^".rsls".Length];
        // The owner group is greedy, so it runs to the last space before the stamp; an owner name
        // may contain spaces. Surrounding spaces are trimmed.
        var m = Regex.Match(name,
            @"^(?<target>.+)\.\[(?<owner>.+) (?<stamp>\d{4}-\d{2}-\d{2} \d{4})\]\.flock$",
            RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        // The stamp must match "yyyy-MM-dd HHmm" exactly under the invariant culture; an
        // impossible value such as month 13 fails the parse. The result has an unspecified
        // DateTimeKind.
        if (!DateTime.TryParseExact(m.Groups["stamp"].Value, "yyyy-MM-dd HHmm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
            return false;
        parsed = new ParsedFlock(m.Groups["target"].Value, m.Groups["owner"].Value.Trim(), stamp);
        return true;
    }

    /// <summary>True when a flock owner is this user, by owner key or by the
    /// user's flock-safe name.</summary>
    private bool IsOwnOwner(string owner)
    {
        // Either form counts as this user: the owner key or the flock-safe user name, both
        // compared case-insensitively.
        return string.Equals(owner, _flockOwnerKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(owner, SafeFlockName(_userName), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Drops the "@domain" part of a lock owner for display only.</summary>
    internal static string DisplayOwner(string owner)
    {
        var at = owner.LastIndexOf('@');
        // "at > 0" leaves owners without '@', or starting with it, unchanged. Example: "name@host"
        // becomes "name".
        return at > 0 ? owner[..at] : owner;
    }

    /// <summary>Files this PC made read-only for a foreign lock, kept across
    /// restarts so only those are made writable again.</summary>
    private static string ReadOnlyProvenancePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio", "flodrive-readonly-owned.json");

    private static HashSet<string> LoadReadOnlyProvenance()
    {
        try
        {
            // A missing file, unreadable text or invalid JSON yields an empty case-insensitive
            // set. A JSON null also becomes an empty list.
            if (!File.Exists(ReadOnlyProvenancePath))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ReadOnlyProvenancePath))
                ?? new List<string>();
            return new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void SaveReadOnlyProvenance()
    {
        try
        {
            List<string> paths;
            lock (_gate) paths = _foreignReadOnlyApplied.ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(ReadOnlyProvenancePath)!);
            // Uses the same write-to-.tmp-then-move pattern as the waiting list, so an interrupted
            // save keeps the previous file.
            var tmp = ReadOnlyProvenancePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(paths));
            File.Move(tmp, ReadOnlyProvenancePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloDriveLocks] read-only provenance save failed: " + ex.Message);
        }
    }

    private static bool IsLockArtifact(string path)
    {
        string name = Path.GetFileName(path);
        string lower = Path.GetExtension(name).ToLowerInvariant();
        // The ".rsls" form is checked first and is never an artifact. Example: "x.dwl.rsls" gives
        // false, while "drawing.dwl2" gives true. A "~$" name counts only when IsOfficeExtension
        // accepts its lowercased extension.
        if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)) return false;
        // "~$": the Office owner-file form, for Office extensions only.
        if (name.StartsWith("~$", StringComparison.Ordinal) && IsOfficeExtension(lower)) return true;
        return lower is ".dwl" or ".dwl2" or ".lck";
    }
}
