/*
 * Moves a folder, or a single file, from inside SiteRoot into FloDrive Deleted Items by a rename
 * on the same volume, holding _lock the whole time. MoveIn checks the path, makes sure the box
 * root is ready and checks that both are on one volume. It then records the entry as Moving and
 * saves the index before the rename, so that Recover can tell after a stop whether the rename
 * happened. A failed rename takes the entry back out of the index. A successful one is finished by
 * FinishIn, which locks the folder and counts its files, and the finished entry is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>Moves a folder, deleted in another computer's Office FloDrive, into FloDrive Deleted Items without copying anything.</summary>
    /// <remarks>
    /// A failure is reported through the result, and the folder then stays where it is.
    /// </remarks>
    public DeletedBoxResult MoveIn(string sourceFull, DeletedBoxItem item)
    {
        lock (_lock)
        {
            string src;
            // GetFullPath resolves any ".." segments before the prefix check below. Trimming the
            // trailing backslash makes "X\" compare the same as "X".
            try { src = Path.GetFullPath(sourceFull).TrimEnd('\\'); }
            catch (Exception ex) { return DeletedBoxResult.Refuse("the path is not valid: " + ex.Message); }

            // Appending a backslash refuses SiteRoot itself and sibling folders: with SiteRoot
            // "D:\Site", both "D:\Site" and "D:\SiteX" fail, and only paths strictly inside it
            // pass.
            if (!src.StartsWith(SiteRoot + "\\", StringComparison.OrdinalIgnoreCase)) return DeletedBoxResult.Refuse("the folder is not inside " + SiteRoot);

            var asFile = File.Exists(src) && !Directory.Exists(src);
            // A source that is already gone is reported as success, with nothing moved and nothing
            // recorded.
            if (!asFile && !Directory.Exists(src)) return new DeletedBoxResult(true, false, "the folder is not on this computer");

            var boxed = EnsureRoot();
            if (boxed != null) return DeletedBoxResult.Refuse(boxed + ". The folder stays where it is and nothing was deleted");

            var sourceVolume = _volumeOf(src);
            var boxVolume = _volumeOf(Root);
            // A null from either volume lookup stops the move, because a rename can only be
            // trusted not to copy when both volumes are known to match.
            if (sourceVolume == null || boxVolume == null)
                return DeletedBoxResult.Fail("the disk of " + src + " or of FloDrive Deleted Items could not be told, so the folder stays where it is and nothing was deleted");
            if (!string.Equals(sourceVolume, boxVolume, StringComparison.OrdinalIgnoreCase))
                return DeletedBoxResult.Refuse(OtherDiskText(src));

            var list = Load(out var readError);
            if (list == null) return DeletedBoxResult.Fail(readError + ", so the folder stays where it is and nothing was deleted");

            var now = _now();
            // If the box name is taken on disk or by a listed entry, " (2)", then " (3)" and so on
            // is appended. The list is checked too because an entry still in Moving may not have
            // its folder yet.
            var boxName = BoxNameFor(item.Name, item.DeletedBy, now);
            var candidate = boxName;
            var n = 2;
            while (Directory.Exists(Path.Combine(Root, candidate)) || File.Exists(Path.Combine(Root, candidate))
                || list.Any(e => string.Equals(e.BoxName, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = boxName + " (" + n + ")";
                n++;
            }

            // The id is the first 12 hex characters of a new GUID. IsFile records whether the
            // source was a file, because MoveBack refuses to restore files.
            var entry = new DeletedBoxEntry(Guid.NewGuid().ToString("N")[..12], item.FolderId, item.Name, FloSyncAccess.CanonPath(item.RelativePath), candidate, now, item.DeletedBy)
            {
                State = DeletedBoxState.Moving,
                RemovedUtc = item.RemovedUtc,
                PlaceholdersOnly = item.PlaceholdersOnly,
                Takeover = item.Takeover,
                IsFile = asFile
            };
            list.Add(entry);
            // If this save fails, nothing has been renamed yet, so returning here leaves the
            // source untouched.
            try { Save(list); }
            catch (Exception ex) { return DeletedBoxResult.Fail("the list of FloDrive Deleted Items could not be written (" + ex.Message + "), so the folder stays where it is"); }

            var destination = BoxPath(entry);
            var problem = (string?)null;
            var failedOtherDisk = false;
            if (asFile)
            {
                // A file deleted on its own gets a folder of its own to be kept in; that folder is removed again when the move fails.
                try
                {
                    // The file keeps its own name inside a folder named after the box name.
                    // Directory.Delete below is not recursive, so it only removes that folder
                    // while it is still empty.
                    Directory.CreateDirectory(destination);
                    problem = Rename(src, Path.Combine(destination, Path.GetFileName(src)), out failedOtherDisk);
                }
                catch (Exception ex)
                {
                    problem = ex.Message;
                }

                if (problem != null)
                {
                    try { Directory.Delete(destination); } catch { }
                }
            }
            else
            {
                problem = Rename(src, destination, out failedOtherDisk);
            }

            if (problem != null)
            {
                // The recorded entry is given back, so the folder stays where it is.
                list.Remove(entry);
                try { Save(list); } catch { }
                // ERROR_NOT_SAME_DEVICE from the rename is reported as the same refusal as the
                // volume check above, not as a failure.
                if (failedOtherDisk) return DeletedBoxResult.Refuse(OtherDiskText(src));
                return DeletedBoxResult.Fail("it could not be moved into FloDrive Deleted Items (" + problem + "), it stays where it is");
            }

            // If the lock fails here, Locked stays false and Recover tries the lock again later.
            var locked = FinishIn(entry);
            Replace(list, locked);
            // If this save fails, the index still says Moving while the folder is already in the
            // box, and Recover finishes that entry.
            try { Save(list); }
            catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] the list of FloDrive Deleted Items could not be written after " + entry.Name + " moved in: " + ex.Message + " (it is sorted out at the next check)."); }
            return new DeletedBoxResult(true, false, "moved into the server's FloDrive Deleted Items as " + destination, locked);
        }
    }

    /// <summary>
    /// This text is used both by the volume check before moving and when the rename reports a move
    /// across volumes.
    /// </summary>
    private string OtherDiskText(string src) =>
        src + " is on another disk than the server's FloDrive Deleted Items (" + Root + "). A folder is only ever moved into it" + " on the same disk, so it stays where it is and nothing was deleted. Set FloDrive Deleted Items to a folder on" + " that disk, or move the folder by hand.";
}
