/*
 * Deletes for good the box folders whose keep time is over. PurgeDue picks the Boxed entries that
 * are past PurgeAfterUtc and hands each box path to DeleteForGood. It drops an entry from the
 * index only when its folder is really gone, and saves once at the end. DeleteForGood refuses any
 * path not directly inside Root, then removes a link as a link or walks the tree with DeleteTree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>Deletes for good every folder whose time in FloDrive Deleted Items is over, and returns the entries deleted; what could not be done is in <paramref name="problems" />.</summary>
    public IReadOnlyList<DeletedBoxEntry> PurgeDue(out IReadOnlyList<string> problems)
    {
        var purged = new List<DeletedBoxEntry>();
        var found = new List<string>();
        // problems is the same list as found, so anything added later still reaches the caller.
        problems = found;
        lock (_lock)
        {
            var entries = Load(out var error);
            if (entries == null)
            {
                found.Add(error);
                return purged;
            }

            var now = _now();
            // ToList takes a snapshot because entries is changed inside the loop. Only Boxed
            // entries are purged; Moving and Restoring are left to Recover. With KeepDays 90, an
            // entry deleted at time T is due at T + 90 days.
            foreach (var entry in entries.Where(x => x.State == DeletedBoxState.Boxed && now >= PurgeAfterUtc(x)).ToList())
            {
                var problem = DeleteForGood(BoxPath(entry));
                // A folder that cannot be deleted stays listed and is tried again on the next
                // call.
                if (problem != null)
                {
                    found.Add("“" + entry.Name + "” could not be deleted from FloDrive Deleted Items yet: " + problem);
                }
                else
                {
                    entries.Remove(entry);
                    purged.Add(entry);
                }
            }

            if (purged.Count > 0)
            {
                try { Save(entries); }
                catch (Exception ex) { found.Add("the list of FloDrive Deleted Items could not be written: " + ex.Message); }
            }
        }
        return purged;
    }

    /// <summary>Deletes a folder directly inside FloDrive Deleted Items; a link is deleted as a link, never what it points at.</summary>
    private string DeleteForGood(string path)
    {
        try
        {
            var full = Path.GetFullPath(path).TrimEnd('\\');
            // The parent must equal Root exactly, so a path that resolves deeper or elsewhere is
            // never deleted.
            if (!string.Equals(Path.GetDirectoryName(full), Root, StringComparison.OrdinalIgnoreCase)) return "it is not directly in FloDrive Deleted Items";
            FloSyncWriteGuard.ThrowIfRefused(full);
            // A folder that is already gone counts as deleted.
            if (!Directory.Exists(full)) return null;
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                // A non-recursive delete of a reparse point removes the link without touching its
                // target.
                Directory.Delete(full, false);
                return null;
            }
            DeleteTree(full);
            // A folder that is still there after DeleteTree is reported as in use, not as success.
            return Directory.Exists(full) ? "something inside is still in use" : null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static void DeleteTree(string dir)
    {
        foreach (var sub in Directory.EnumerateDirectories(dir))
        {
            // Read-only is cleared first because File.Delete fails on read-only files. Subfolder
            // links are deleted as links, never entered.
            var attributes = File.GetAttributes(sub);
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(sub, attributes & ~FileAttributes.ReadOnly);
            if ((attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(sub, false);
            else DeleteTree(sub);
        }
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Delete(file);
        }
        // Everything inside has been removed by now, so a non-recursive delete is enough.
        Directory.Delete(dir, false);
    }
}
