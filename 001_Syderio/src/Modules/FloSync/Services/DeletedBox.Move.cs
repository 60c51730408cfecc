using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>Finishes a move into FloDrive Deleted Items: keeps the folder's own permissions, locks it and counts what it holds.</summary>
    private DeletedBoxEntry FinishIn(DeletedBoxEntry e)
    {
        var dir = BoxPath(e);

        // The permissions the folder had on the server are kept so that they can be put back when it goes back.
        var original = e.OriginalAcl ?? _security.Capture(dir);
        var problem = _security.Lock(dir);
        // The folder is kept anyway; Locked stays false so that Recover locks it later.
        if (problem != null) FloSyncLog.WriteWarn("[FloSync] " + e.Name + " is in FloDrive Deleted Items but could not be locked yet (" + problem + "); FloDrive Deleted Items itself is locked, it is tried again.");

        var (files, bytes) = Count(dir);
        // Locked is only true when the lock call worked.
        return e with { State = DeletedBoxState.Boxed, OriginalAcl = original, Locked = problem == null, Files = files, Bytes = bytes };
    }

    private static (long Files, long Bytes) Count(string dir)
    {
        long files = 0, bytes = 0;
        try
        {
            // Inaccessible parts are skipped, and AttributesToSkip 0 also counts hidden and system
            // files, so Files can be below the real count.
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0
            }))
            {
                files++;
                try { bytes += f.Length; }
                catch { /* a file that cannot be measured is still counted */ }
            }
        }
        catch { }
        return (files, bytes);
    }

    private static void Replace(List<DeletedBoxEntry> list, DeletedBoxEntry e)
    {
        var i = list.FindIndex(x => x.Id == e.Id);
        // An id that is not in the list is added, so Replace also works as an add.
        if (i < 0) list.Add(e);
        else list[i] = e;
    }

    /// <summary>Moves a folder between two places on the same disk without copying anything: a rename in the file system, which is a move while it stays on the same volume.</summary>
    private static string? Rename(string from, string to, out bool otherDisk)
    {
        otherDisk = false;
        // Refused before the call, because the rename must never merge into or replace something
        // already there.
        if (Directory.Exists(to) || File.Exists(to)) return "something named " + Path.GetFileName(to) + " is already there";

        // The \\?\ prefix lifts the 260-character limit and turns off name normalisation, so the
        // paths must already be full.
        if (MoveFileExW("\\\\?\\" + from, "\\\\?\\" + to, 0)) return null;

        var error = Marshal.GetLastWin32Error();
        // otherDisk is only true for ERROR_NOT_SAME_DEVICE; other errors come back as text alone.
        otherDisk = error == ErrorNotSameDevice;
        return new Win32Exception(error).Message;
    }

    /// <summary>Moves a folder back from FloDrive Deleted Items to its old place. A single file or a folder taken over from Resilio is not moved back.</summary>
    /// <param name="entryId">The entry to restore.</param>
    /// <param name="requestId">The request the restore was made in, or <c>null</c>.</param>
    /// <param name="requestedBy">Who the request is from.</param>
    public DeletedBoxResult MoveBack(string entryId, string requestId = null, string requestedBy = null)
    {
        lock (_lock)
        {
            var entries = Load(out var error);
            if (entries == null) return DeletedBoxResult.Fail(error);
            var entry = entries.FirstOrDefault(x => x.Id == entryId);
            if (entry == null) return DeletedBoxResult.Refuse("That folder is no longer in the server's FloDrive Deleted Items.");
            if (entry.Takeover) return DeletedBoxResult.Refuse(TakeoverRestoreText(entry.Name));
            if (entry.IsFile) return DeletedBoxResult.Refuse("“" + entry.Name + "” is a single file deleted everywhere: copy it back by hand" + " from the server's FloDrive Deleted Items (" + BoxPath(entry) + ").");

            var box = BoxPath(entry);
            var target = TargetPath(entry);
            // A stop after the rename but before the index was updated leaves this state; the
            // folder is reported as already back and the entry is left as it is.
            if (entry.State == DeletedBoxState.Restoring && !Directory.Exists(box) && Directory.Exists(target))
                return new DeletedBoxResult(true, false, "it is back in its old place", entry);
            if (!Directory.Exists(box)) return DeletedBoxResult.Refuse("“" + entry.Name + "” is missing from FloDrive Deleted Items (" + box + ").");

            // Fail before moving when the old place has become a path FloSync can no longer use, so the folder is never outside the box when it turns out unusable after all.
            if (FloSyncFolders.NormalizeRelativePath(entry.RelativePath, out var relativeUse) == null) return DeletedBoxResult.Refuse("its old place is not a place FloSync can use any more: " + relativeUse);
            // Nothing already at the old place is ever replaced; see NameTakenText.
            if (Directory.Exists(target) || File.Exists(target)) return DeletedBoxResult.Refuse(NameTakenText(entry.Name, target));
            var parent = Path.GetDirectoryName(target);
            // Missing parent folders are made again, so a folder whose parent was also deleted can
            // still go back.
            try { if (parent != null && !Directory.Exists(parent)) Directory.CreateDirectory(parent); }
            catch (Exception ex) { return DeletedBoxResult.Fail("its old place could not be made ready: " + ex.Message); }
            var fromVolume = _volumeOf(box);
            // The parent is used because the target itself does not exist yet.
            var toVolume = _volumeOf(parent ?? SiteRoot);
            // A volume that cannot be told counts as another disk, so a restore that would copy is
            // never tried.
            if (fromVolume == null || toVolume == null || !string.Equals(fromVolume, toVolume, StringComparison.OrdinalIgnoreCase))
                return DeletedBoxResult.Refuse("its old place (" + target + ") is not on the same disk as FloDrive Deleted Items, so it was not moved.");

            var moving = entry with { State = DeletedBoxState.Restoring, RestoreRequestId = requestId, RestoreBy = requestedBy };
            Replace(entries, moving);
            // Restoring is saved before the rename, so Recover can tell after a stop which side
            // the folder ended up on.
            try { Save(entries); }
            catch (Exception ex) { return DeletedBoxResult.Fail("the list of FloDrive Deleted Items could not be written: " + ex.Message); }

            var problem = Rename(box, target, out _);
            if (problem != null)
            {
                // The entry as it was before the restore is put back; if that save fails, Recover
                // finds the folder still in the box and sets it to Boxed.
                Replace(entries, entry);
                try { Save(entries); } catch { }
                return DeletedBoxResult.Fail("it could not be moved back (" + problem + "), it stays in FloDrive Deleted Items");
            }

            // The original permissions are put back, so the folder looks and behaves as it did before being deleted.
            var restored = _security.Restore(target, entry.OriginalAcl);
            if (restored != null) FloSyncLog.WriteWarn("[FloSync] " + entry.Name + " is back in " + target + " but its own permissions could not be put back: " + restored);

            // The entry stays in the index as Restoring; the caller removes it, for example with
            // Forget.
            return new DeletedBoxResult(true, false, "moved back to " + target, moving);
        }
    }

    /// <summary>The restore is refused while the folder's name is taken on the server: restoring into a name that is not free is the same as moving the other folder aside, and that is the server's decision.</summary>
    public static string NameTakenText(string name, string target) =>
        "A folder named “" + name + "” is on the server now (" + target + "). Rename or move that folder first, then restore again.";

    public static string TakeoverRestoreText(string name) =>
        "“" + name + "” was moved from Resilio. It is not restored with the button: ask for it to be put back by hand" + " from the server's FloDrive Deleted Items.";
}
