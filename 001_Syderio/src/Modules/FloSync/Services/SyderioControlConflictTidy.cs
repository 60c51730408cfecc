using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Put aside the conflict copies a card build leaves behind.
///
/// <para>
/// When two copies of the Syderio folder meet, the sync program keeps whichever was changed later and
/// sets the other one aside next to it. The name it gives that copy carries a conflict marker.
/// </para>
/// <para>
/// This module clears those copies the way the rest of FloSync deletes. It does not delete a copy at
/// once. It puts the copy aside in the holding folder (see <see cref="RemovedCopiesStore"/>).
/// </para>
/// <para>
/// Only a conflict copy of a computer's own card (DESKTOP-XXXX.json) is moved. A conflict copy of any
/// other file is left where it is.
/// </para>
/// </summary>
public static class SyderioControlConflictTidy
{
    /// <summary>The subfolder of the holding folder that holds the conflict copies.</summary>
    public const string HoldingFolderName = "Syderio System Control";

    /// <summary>
    /// Moved, kept and failed are counts of conflict copies of cards only. Other files are not
    /// counted.
    /// </summary>
    public sealed record Result(int Moved, int Kept, int Failed);

    /// <summary>
    /// The folder that a removed copy is put under. It keeps the copy out of the tree that will be
    /// written again, and the copy can be seen there while it waits and got back. It lies under the
    /// access state folder. Null when the site has no access state folder.
    /// </summary>
    public static string? HoldingRootFor(FloSyncSite site)
    {
        var stateFolder = site.AccessStateFolder;
        // Both a null and an empty state folder give null, so no holding root is built from an
        // empty path.
        return string.IsNullOrEmpty(stateFolder)
            ? null
            : Path.Combine(stateFolder, "Removed copies");
    }

    /// <summary>
    /// Matches the marker the sync program puts into a conflict name: eight digits, a dash, six
    /// digits, then an optional tag of one to seven letters or digits. For example,
    /// "DESKTOP-AB12.sync-conflict-12345678-123456-X1Y2.json" gives "DESKTOP-AB12.json".
    /// </summary>
    private static readonly Regex ConflictPart = new(@"\.sync-conflict-\d{8}-\d{6}(-[A-Z0-9]{1,7})?",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The name of the file the conflict copy was made from. Null when the name does not hold a conflict
    /// marker in the form the sync program writes, which is two digit groups.
    /// </summary>
    public static string? OriginalNameOf(string conflictName)
    {
        if (string.IsNullOrEmpty(conflictName) || !ConflictPart.IsMatch(conflictName))
        {
            return null;
        }
        // Only the first marker is cut out. A name that holds two markers keeps the second one, so
        // its original is itself still a conflict name.
        string original = ConflictPart.Replace(conflictName, "", count: 1);
        // A name made only of the marker leaves nothing behind, and that counts as no original.
        return original.Length == 0 ? null : original;
    }

    /// <summary>True when a file name is a conflict copy of a computer's own card.</summary>
    public static bool IsCardConflictCopy(string name)
    {
        var original = OriginalNameOf(name);
        return original is not null && SyderioPerComputerFiles.IsPerComputerName(original);
    }

    /// <summary>
    /// Put aside, under the holding folder, every conflict copy of a computer's own card that is in the
    /// control.
    /// <para>
    /// A copy is put aside only when its original name is still in the folder. A copy without its
    /// original is kept.
    /// </para>
    /// <para>
    /// Only files are moved, never folders. Running this when there is nothing to tidy does nothing and
    /// returns zeroes.
    /// </para>
    /// <para>
    /// Returns a count of what was done. A failure on one file does not stop the rest. That file is left
    /// where it is and counted as failed. Errors are caught here and never reach the caller.
    /// </para>
    /// </summary>
    public static Result Run(string controlRoot, RemovedCopiesStore holding, Action<string>? log = null)
    {
        int moved = 0, kept = 0, failed = 0;
        try
        {
            // A missing root is not an error. It returns all zeroes.
            if (!Directory.Exists(controlRoot)) return new Result(0, 0, 0);
            foreach (var file in Walk(controlRoot))
            {
                try
                {
                    var name = Path.GetFileName(file);
                    if (!IsCardConflictCopy(name)) continue;   // another file's conflict file: not this module's to move
                    // Both null-forgiving operators hold here, since IsCardConflictCopy already
                    // proved the name has an original, and the file came from a directory listing.
                    var original = Path.Combine(Path.GetDirectoryName(file)!, OriginalNameOf(name)!);
                    // Without its original, the copy may be the only one left of that card, so it
                    // stays where it is and is counted as kept.
                    if (!File.Exists(original)) { kept++; continue; }
                    // The path relative to the control root keeps the tree layout inside the
                    // holding folder, so copies with the same name in different subfolders do not
                    // meet.
                    var relative = Path.GetRelativePath(controlRoot, file);
                    var put = holding.Put(file, relative, HoldingFolderName);
                    // Any state other than Done is counted as failed. The copy stays in place,
                    // so a later run meets it again.
                    if (put.State == BinPutState.Done)
                    {
                        moved++;
                        log?.Invoke("[FloSync] a conflict copy of a computer's own card was put aside for " +
                            30 + " days: " + relative + " (the card " +
                            Path.GetFileName(original) + " is there).");
                    }
                    else
                    {
                        failed++;
                        log?.Invoke("[FloSync] the conflict copy " + relative + " could not be put aside " +
                            "(tried again later): " + put.Message);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    log?.Invoke("[FloSync] the conflict copy " + Path.GetFileName(file) + " could not be put aside " +
                        "(tried again later): " + ex.Message);
                }
            }
        }
        catch
        {
            // A folder we cannot walk is like one we cannot read: nothing moved, and the next walk will
            // have another go.
        }
        return new Result(moved, kept, failed);
    }

    /// <summary>
    /// Every file in the tree whose name holds a conflict marker. Dot-folders are skipped.
    /// </summary>
    private static IEnumerable<string> Walk(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files, subDirs;
            try
            {
                // The wildcard only narrows the listing. The regex still decides what a conflict
                // copy is.
                files = Directory.GetFiles(dir, "*.sync-conflict-*");
                subDirs = Directory.GetDirectories(dir);
            }
            catch
            {
                // An unreadable folder is skipped along with everything below it, and the walk
                // goes on.
                continue;
            }
            foreach (var f in files) yield return f;
            foreach (var sub in subDirs)
            {
                // Dot-folders are never entered, so conflict copies inside them are never moved.
                if (!Path.GetFileName(sub).StartsWith('.')) pending.Push(sub);
            }
        }
    }
}
