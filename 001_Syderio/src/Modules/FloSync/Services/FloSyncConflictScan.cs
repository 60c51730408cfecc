/*
 * Finds conflict copies under a sync root and renames the ones this device made to readable names.
 * Scan keeps files whose names contain "conflict", makes each path relative to the root, and keeps
 * only those for which KeyOf, ClearNameOf and OriginalNameOf all return a value. RenameOwnCopies
 * parses each name and keeps this device's copies inside the folder. Before moving one, it waits
 * until the copy is at least ten seconds old, picks a free clear name, and makes sure no other
 * process has it open. It then lets FloSyncDuplicateCopies and the rename ledger veto the move,
 * and records the move in the ledger afterwards.
 */
namespace Syderio.Modules.FloSync.Services;

public static partial class FloSyncConflicts
{
    public static List<FloSyncConflictCopy> Scan(string root, IEnumerable<FloSyncDeviceView>? devices, int max = 200)
        => Scan(root, EnumerateFiles(root), devices, max);

    public static List<FloSyncConflictCopy> Scan(string root, IEnumerable<string> files,
        IEnumerable<FloSyncDeviceView>? devices, int max = 200)
    {
        var list = new List<FloSyncConflictCopy>();
        var deviceList = devices?.ToList();
        // Trimming first and then appending leaves exactly one trailing backslash, so slicing by
        // its length gives a relative path: root "C:\a\" and file "C:\a\b\x.txt" give "b\x.txt".
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        foreach (var full in files)
        {
            var name = Path.GetFileName(full);
            // This is an ordinal, case-sensitive pre-filter that runs before the parsing helpers.
            if (!name.Contains("conflict", StringComparison.Ordinal)) continue;

            // A file outside the root falls back to its bare file name.
            var rel = full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? full[rootFull.Length..] : name;
            var key = KeyOf(rel);
            var clearName = ClearNameOf(rel, deviceList);
            var original = OriginalNameOf(rel);
            // If any helper returns null, the file is dropped without a log entry.
            if (key is null || clearName is null || original is null) continue;

            list.Add(new FloSyncConflictCopy(rel, clearName, original, key));
            // The limit is checked after Add, so a max of zero or less still returns one match.
            if (list.Count >= max) break;
        }
        return list;
    }

    public static List<(string OriginalRel, string ClearRel)> RenameOwnCopies(
        string root, string ownDeviceId, IEnumerable<FloSyncDeviceView>? devices,
        Func<bool> allowed, DateTime nowUtc, Action<string>? log = null,
        FloSyncRenameLedger? ledger = null)
    {
        // Testing the arguments first avoids walking the whole tree when renaming is off.
        if (string.IsNullOrEmpty(ownDeviceId) || !allowed()) return [];
        return RenameOwnCopies(root, EnumerateFiles(root).ToList(), ownDeviceId, devices, allowed, nowUtc, log, ledger);
    }

    public static List<(string OriginalRel, string ClearRel)> RenameOwnCopies(
        string root, IEnumerable<string> files, string ownDeviceId,
        IEnumerable<FloSyncDeviceView>? devices, Func<bool> allowed, DateTime nowUtc,
        Action<string>? log = null, FloSyncRenameLedger? ledger = null)
    {
        var renamed = new List<(string, string)>();
        // allowed is called only here, once per pass, and not again for each file.
        if (string.IsNullOrEmpty(ownDeviceId) || !allowed()) return renamed;
        var deviceList = devices?.ToList();
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";

        // The list is copied first because the moves below change the directory that a lazy walk
        // would still be reading.
        foreach (var full in files.ToList())
        {
            var p = TryParse(Path.GetFileName(full));
            if (p is null || !IsOwnCopy(ownDeviceId, p.ShortId) || !IsInsideFolder(root, full)) continue;

            try
            {
                // A copy written at 12:00:05 is still 7 s old at 12:00:12, so it is skipped and
                // retried on a later pass. A write time in the future also gives a negative age
                // and is skipped.
                if (nowUtc - File.GetLastWriteTimeUtc(full) < TimeSpan.FromSeconds(10)) continue;

                var dir = Path.GetDirectoryName(full)!;
                // The candidate name is tested against both files and directories in the same
                // folder.
                var target = Path.Combine(dir,
                    MakeUnique(BuildClearName(p, deviceList),
                               n => File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n))));
                if (!IsInsideFolder(root, target)) continue;

                // Opening with FileShare.None throws IOException while another process holds the
                // file. The catch below then leaves the file for a later pass.
                using (new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.None)) { }

                // A non-null result means the copy was handled as a duplicate, so it is not
                // renamed.
                if (FloSyncDuplicateCopies.TryDrop(full, p.OriginalFileName, log) is not null) continue;

                var ledgerKey = FloSyncRenameLedger.CheckBeforeRename(
                    ledger ?? FloSyncRenameLedger.Current, full, p.OriginalFileName, out var skip, log);
                if (skip) continue;

                File.Move(full, target);
                renamed.Add((full[rootFull.Length..], target[rootFull.Length..]));
                log?.Invoke("[FloSync] conflict copy renamed: " + full[rootFull.Length..] + " -> " + target[rootFull.Length..]);
                // The key from CheckBeforeRename is passed through so the ledger can pair the
                // check with this move.
                FloSyncRenameLedger.AfterRename(ledger ?? FloSyncRenameLedger.Current, full, target, p.OriginalFileName, ledgerKey);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return renamed;
    }
}
