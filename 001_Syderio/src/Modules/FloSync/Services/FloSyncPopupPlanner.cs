/*
 * Tracks successive FloSync snapshots and returns at most one tray balloon per Observe call,
 * keeping anything that cannot be shown yet in pending lists and flags. Each call compares the new
 * snapshot with the previous one to find fresh events. It records conflict keys and removal ids it
 * has seen, so each is queued once. Removals go first unless a disk balloon is due, then disk,
 * then conflicts, an error, and updated files. All balloons share one throttle clock in
 * _lastShown, and turning popups off drops everything pending.
 */
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A balloon the tray shows.</summary>
public sealed record FloSyncPopup(string Title, string Text, bool IsError);

/// <summary>
/// Decides, snapshot by snapshot, which balloon the tray shows, at most one per Throttle.
/// </summary>
public sealed class FloSyncPopupPlanner
{
    private const string Title = "FloSync";

    /// <summary>
    /// Minimum gap between two balloons, checked against _lastShown by Observe, TakeRemovalPopup
    /// and TakeDiskPopup.
    /// </summary>
    public static readonly TimeSpan Throttle = TimeSpan.FromSeconds(30);

    private readonly Func<DateTime> _clock;
    /// <summary>
    /// The previous snapshot and its error state, used to find fresh events and to raise an error
    /// balloon only on the change into error.
    /// </summary>
    private FloSyncSnapshot? _prev;
    private bool _prevErr;
    private bool _pendingError;
    private bool _pendingDisk;
    /// <summary>
    /// Seeded from the constructor and read back through DiskBalloonShownUtc;
    /// FloSyncDiskSpace.BalloonDue compares the clock against it.
    /// </summary>
    private DateTime? _diskShownUtc;
    /// <summary>
    /// MinValue means nothing has been shown yet, so the first balloon skips the throttle.
    /// </summary>
    private DateTime _lastShown = DateTime.MinValue;
    private readonly HashSet<string> _seenConflicts = new();
    private readonly List<(string File, string Copy)> _pendingConflicts = new();
    private readonly List<(string File, string? Folder)> _pendingFiles = new();
    /// <summary>
    /// Removal ids stay here after their balloon, so a notice repeated in later snapshots is never
    /// shown twice.
    /// </summary>
    private readonly HashSet<string> _seenRemovals = new(StringComparer.Ordinal);
    private readonly List<RemovalNotice> _pendingRemovals = new();

    public FloSyncPopupPlanner(Func<DateTime>? clock = null, DateTime? diskBalloonShownUtc = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
        _diskShownUtc = diskBalloonShownUtc;
    }

    /// <summary>When the disk-full balloon was last shown, UTC.</summary>
    public DateTime? DiskBalloonShownUtc => _diskShownUtc;

    /// <summary>
    /// A null FolderStatus is read as empty, so only a non-empty Problem or a status starting with
    /// "Error" in any case counts.
    /// </summary>
    private static bool IsError(FloSyncSnapshot s) =>
        !string.IsNullOrEmpty(s.Problem) ||
        (s.FolderStatus ?? "").StartsWith("Error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Event identity for diffing snapshots; two events equal in ticks, action, file and folder id
    /// count as one.
    /// </summary>
    private static string Id(FloSyncEventView e) =>
        e.TimeLocal.Ticks + "|" + e.Action + "|" + e.File + "|" + e.FolderId;

    /// <summary>
    /// Prefixing the folder id keeps the same conflict key in two folders apart; a null folder or
    /// "flosync-test" keeps the bare key.
    /// </summary>
    private static string? ConflictKey(FloSyncEventView e)
    {
        var key = FloSyncConflicts.KeyOf(e.File);
        return key != null && e.FolderId != null && e.FolderId != "flosync-test"
            ? e.FolderId + "|" + key
            : key;
    }

    /// <summary>Takes in a new snapshot and returns the balloon to show now, if any.</summary>
    public FloSyncPopup? Observe(FloSyncSnapshot snapshot, bool popupsOn)
    {
        // The old state is captured before it is overwritten, because everything below compares
        // against it.
        var prev = _prev;
        var prevErr = _prevErr;
        _prev = snapshot;
        _prevErr = IsError(snapshot);

        var prevEvents = new HashSet<string>((prev?.Events ?? new List<FloSyncEventView>()).Select(Id));
        // On the first snapshot nothing counts as fresh, since there is nothing to compare with.
        var fresh = prev == null
            ? new List<FloSyncEventView>()
            : snapshot.Events.Where(e => !prevEvents.Contains(Id(e))).ToList();

        var conflicts = new List<(string Key, string Original, string Copy)>();
        // Conflicts come from the snapshot's copy list and from fresh events; both feed one seen
        // set, so a key found both ways is queued once.
        foreach (var copy in snapshot.ConflictCopies)
            conflicts.Add((copy.Key, copy.OriginalName, copy.ClearName));
        foreach (var e in fresh)
        {
            var key = ConflictKey(e);
            var original = FloSyncConflicts.OriginalNameOf(e.File);
            var clear = FloSyncConflicts.ClearNameOf(e.File, snapshot.Devices);
            // An event is skipped unless key, original name and clear name are all known.
            if (key != null && original != null && clear != null)
                conflicts.Add((key, original, clear));
        }

        // The first snapshot only records what is already there.
        var first = prev == null;
        // The key is marked seen even on the first snapshot or with popups off, so those conflicts
        // never pop up later.
        foreach (var (key, original, clear) in conflicts)
            if (_seenConflicts.Add(key) && !first && popupsOn)
                _pendingConflicts.Add((original, clear));

        // Unlike conflicts, removals are queued on the first snapshot too; a null list is read as
        // empty.
        foreach (var notice in snapshot.RemovalNotices ?? Array.Empty<RemovalNotice>())
            if (_seenRemovals.Add(notice.Id) && popupsOn)
                _pendingRemovals.Add(notice);

        // Pending items are dropped but the seen sets are kept, so nothing from a period with
        // popups off surfaces later.
        if (!popupsOn)
        {
            _pendingConflicts.Clear();
            _pendingFiles.Clear();
            _pendingError = false;
            _pendingDisk = false;
            _pendingRemovals.Clear();
            return null;
        }

        // No warning cancels a pending disk balloon; a warning sets it only when BalloonDue says
        // so, and otherwise leaves the flag as it was.
        if (string.IsNullOrEmpty(snapshot.DiskWarning))
            _pendingDisk = false;
        else if (FloSyncDiskSpace.BalloonDue(_diskShownUtc, _clock()))
            _pendingDisk = true;

        // Removals wait while a disk balloon is pending; if throttled, the call falls through to
        // the checks below.
        if (_pendingRemovals.Count > 0 && !_pendingDisk)
        {
            var removal = TakeRemovalPopup();
            if (removal is not null) return removal;
        }

        // The first snapshot shows only a due disk balloon; an existing error is recorded in
        // _prevErr without a balloon.
        if (first)
            return _pendingDisk ? TakeDiskPopup(snapshot) : null;

        // An error is queued only on the change from no error to error, and dropped once the error
        // clears.
        if (IsError(snapshot) && !prevErr) _pendingError = true;
        if (!IsError(snapshot)) _pendingError = false;

        foreach (var e in fresh)
        {
            if (FloSyncConflicts.KeyOf(e.File) != null ||
                string.Equals(e.Action, "downloading", StringComparison.OrdinalIgnoreCase))
                continue;
            // A trailing separator is stripped first, so "docs/a.txt/" gives "a.txt" where
            // backslash is the path separator.
            var name = Path.GetFileName(e.File.Replace('/', '\\').TrimEnd('\\'));
            // Empty names and names starting with ".st" in any case are not announced.
            if (name.Length != 0 && !name.StartsWith(".st", StringComparison.OrdinalIgnoreCase))
                _pendingFiles.Add((name, e.FolderName));
        }

        if (_pendingDisk)
        {
            var disk = TakeDiskPopup(snapshot);
            if (disk is not null) return disk;
        }

        if (_pendingConflicts.Count == 0 && !_pendingError && _pendingFiles.Count == 0)
            return null;

        var now = _clock();
        // While throttled, items stay queued and are merged later; three files queued over three
        // calls give "3 files updated in ...".
        if (_lastShown != DateTime.MinValue && now - _lastShown < Throttle)
            return null;
        _lastShown = now;

        FloSyncPopup popup;
        // Conflicts win over an error, which wins over files, but all three queues are cleared
        // below whichever is shown.
        if (_pendingConflicts.Count == 1)
            popup = new FloSyncPopup(Title, _pendingConflicts[0].File + " was changed on two PCs at once. Both versions kept, see '" + _pendingConflicts[0].Copy + "'.", false);
        else if (_pendingConflicts.Count > 1)
            popup = new FloSyncPopup(Title, $"{_pendingConflicts.Count} files were changed on two PCs at once. Both versions kept, see Conflict copies in FloSync.", false);
        else if (_pendingError)
            popup = new FloSyncPopup(Title, "FloSync has a problem. Open Syderio to see it.", true);
        else
        {
            // A null folder name reads as "FloSync Test"; files in "Docs" and "Photos" give "2
            // files updated in FloSync".
            var folders = _pendingFiles.Select(f => f.Folder ?? "FloSync Test").Distinct(StringComparer.Ordinal).ToList();
            var where = folders.Count == 1 ? folders[0] : Title;
            popup = _pendingFiles.Count == 1
                ? new FloSyncPopup(Title, _pendingFiles[0].File + " updated in " + where, false)
                : new FloSyncPopup(Title, $"{_pendingFiles.Count} files updated in {where}", false);
        }

        _pendingConflicts.Clear();
        _pendingFiles.Clear();
        _pendingError = false;
        return popup;
    }

    private FloSyncPopup? TakeRemovalPopup()
    {
        var now = _clock();
        // A clock that has gone back before _lastShown does not hold the balloon back.
        if (_lastShown != DateTime.MinValue && now >= _lastShown && now - _lastShown < Throttle)
            return null;
        _lastShown = now;

        // Several notices give a count and whether any kept files; a single notice gets its own
        // text.
        var popup = _pendingRemovals.Count != 1
            ? new FloSyncPopup(Title, RemovalText.Balloon(_pendingRemovals.Count, _pendingRemovals.Any(r => r.Kept > 0)), false)
            : new FloSyncPopup(Title, RemovalText.Balloon(_pendingRemovals[0]), false);
        _pendingRemovals.Clear();
        return popup;
    }

    private FloSyncPopup? TakeDiskPopup(FloSyncSnapshot snapshot)
    {
        var now = _clock();
        if (_lastShown != DateTime.MinValue && now >= _lastShown && now - _lastShown < Throttle)
            return null;
        _lastShown = now;
        // Recording the time here is what stops BalloonDue from asking again right away.
        _diskShownUtc = now;
        _pendingDisk = false;
        return new FloSyncPopup(Title,
            snapshot.DiskWarning ?? "A disk on this computer is full. New files that do not fit are waiting. Free up space on this computer.",
            true);
    }
}
