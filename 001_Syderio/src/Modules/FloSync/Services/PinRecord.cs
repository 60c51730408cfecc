using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The "always on this PC" record: a separate JSON file next to the folder
/// settings, listing relative paths smaller than the keep-all filter that should
/// end up real anyway. A file makes sense on its own (it points at a file in every
/// copy of the folder, the others included when it syncs back), a folder pin means the whole
/// tree minus what's filtered out. Not part of the folder JSON: the settings file
/// holds the name and the list of folders, that stays, this is an indication that's
/// made afterwards, per PC.
/// </summary>
public static class PinRecord
{
    /// <summary>
    /// Returns a case-insensitive set of normalized relative paths. A missing file, a file that
    /// isn't a JSON object with a "pinned" array, or a parse failure all give an empty set.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> Load(string file)
    {
        var set = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase);
        try
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
            {
                return set;
            }

            // Entries that aren't strings are skipped one by one. Only an exception anywhere in
            // the parse drops the whole record.
            if (System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(file))
                    is System.Text.Json.Nodes.JsonObject o
                && o["pinned"] is System.Text.Json.Nodes.JsonArray arr)
            {
                foreach (var n in arr)
                {
                    if (n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s))
                    {
                        // Paths that NormalizeRel rejects with null are dropped. Entries that
                        // differ only in case collapse into one.
                        var rel = ServerFileLists.NormalizeRel(s ?? "");
                        if (rel != null)
                        {
                            set.Add(rel);
                        }
                    }
                }
            }
        }
        catch
        {
            /* unreadable record: empty set, nothing forced local */
            set.Clear();
        }

        return set;
    }

    /// <summary>
    /// Writes the set out; an empty set removes the file. Via a temp file and a move,
    /// the hidden status watcher doesn't catch more than a finished file.
    /// </summary>
    public static bool Save(string file, System.Collections.Generic.IEnumerable<string> pinned)
    {
        if (string.IsNullOrEmpty(file))
        {
            return false;
        }

        string tmp = null;
        try
        {
            // Sorting gives a stable file content for the same set, whatever order the caller
            // enumerates in.
            var list = System.Linq.Enumerable.ToList
                (System.Linq.Enumerable.OrderBy(pinned, p => p, System.StringComparer.OrdinalIgnoreCase));
            // An empty set is stored as no file, which Load reads back as empty. Deleting a file
            // that is already absent still counts as success.
            if (list.Count == 0)
            {
                if (System.IO.File.Exists(file))
                {
                    System.IO.File.Delete(file);
                }

                return true;
            }

            var dir = System.IO.Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            var arr = new System.Text.Json.Nodes.JsonArray();
            foreach (var p in list)
            {
                arr.Add(p);
            }

            var root = new System.Text.Json.Nodes.JsonObject { ["pinned"] = arr };
            // A random eight-hex suffix keeps two concurrent saves from sharing one temp file.
            // Only the final Move is visible under the real name.
            tmp = file + "." + System.Guid.NewGuid().ToString("N")[..8] + ".tmp";
            System.IO.File.WriteAllText(tmp, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // The Move overwrites the target, so a reader sees either the old record or the new
            // one, never a partial write.
            System.IO.File.Move(tmp, file, true);
            return true;
        }
        catch
        {
            // Cleanup is best effort; the caller only learns false.
            try
            {
                if (tmp != null && System.IO.File.Exists(tmp))
                {
                    System.IO.File.Delete(tmp);
                }
            }
            catch
            {
                /* leftover temp files aren't found again */
            }

            return false;
        }
    }
}

/// <summary>
/// Head count of the cloud filter's placeholders under a folder, depth-first and
/// capped: the spot question must not sit on a whole library. The reconcile's own
/// listing is far more thorough and only matters once this says yes.
/// </summary>
public static class InPlaceFolderProbe
{
    /// <summary>
    /// Placeholders and items without their content under the folder. First asks
    /// the cloud filter, then one depth-first walk looks for items whose data is not
    /// on the disk. Capped: the walk must not sit on a whole library.
    /// </summary>
    public static bool HasPlaceholders(string folder, int cap = 5000)
    {
        try
        {
            if (!System.IO.Directory.Exists(folder))
            {
                return false;
            }

            // The cloud filter's own answer comes first. The manual walk below only runs when that
            // says no.
            if (CloudFilesRoot.ContainsPlaceholders(folder, cap))
            {
                return true;
            }

            var n = 0;
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push(folder);
            // The cap counts entries seen across the whole walk, not per folder. With cap 5000,
            // the walk stops after 5000 entries even if the tree is deeper.
            while (stack.Count > 0 && n < cap)
            {
                foreach (var fi in new System.IO.DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                {
                    if (++n > cap)
                    {
                        break;
                    }

                    if (CloudFilesInPlace.IsDataNotOnDisk(fi.Attributes))
                    {
                        return true;
                    }

                    // Reparse-point directories are never descended into, so links and junctions
                    // can't loop the walk or lead out of the folder.
                    if ((fi.Attributes & System.IO.FileAttributes.Directory) != 0
                        && (fi.Attributes & System.IO.FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(fi.FullName);
                    }
                }
            }
        }
        catch
        {
            /* unreadable: no placeholders shown, the next tick tries again */
        }

        return false;
    }
}
