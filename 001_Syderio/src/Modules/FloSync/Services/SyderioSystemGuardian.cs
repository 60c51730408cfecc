using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Guard rules for the built-in folders under Syderio System.
/// </summary>
public static class SyderioSystemGuardian
{
    public static readonly IReadOnlyList<string> GuardedFolderIds = new[]
    {
        SyderioSystemLayout.CompanyFolderId,
        SyderioSystemLayout.PeopleFolderId
    };

    /// <summary>At most this many candidates are found in one pass.</summary>
    public const int MaxPerPass = 50;

    /// <summary>True for a file the guard watches: not hidden, not temporary, not a shell leftover.</summary>
    public static bool IsGuarded(string relative)
    {
        // A null or empty cleaned path is never guarded, so rooted paths and paths holding "." or
        // ".." segments fall out here.
        var rel = SyderioSystemLayout.CleanRelative(relative);
        if (string.IsNullOrEmpty(rel)) return false;

        var parts = rel.Split('\\');
        // A dot on any segment, not only the file name, takes the file out, so everything inside a
        // dot-folder is skipped.
        if (parts.Any(p => p.StartsWith('.'))) return false;

        var name = parts[^1];
        if (SyderioSystemLayout.IsOddName(name)) return false;
        // Shell leftovers are matched whole and without case, so "thumbs.db" is skipped too.
        if (string.Equals(name, "Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deleting a capture settings file in the Company folder is accepted; every other deletion
    /// is restored.
    /// </summary>
    public static SyderioGuardAction ActionFor(string folderId, string relative)
    {
        // A path that cleans to null is read as empty, which fails the prefix test below and so is
        // restored.
        var rel = SyderioSystemLayout.CleanRelative(relative) ?? "";
        // The trailing backslash makes only files inside CaptureSettings count; the folder itself,
        // or a sibling such as "CaptureSettingsOld", is restored.
        if (folderId == SyderioSystemLayout.CompanyFolderId &&
            rel.StartsWith(SyderioSystemLayout.CaptureSettingsName + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return SyderioGuardAction.AcceptDelete;
        }

        return SyderioGuardAction.Restore;
    }

    /// <summary>
    /// Guarded files here that have no entry in the global list. Folders starting with a dot are
    /// skipped whole; so is the Company folder's Installer folder. Bounded by max results and by
    /// walkLimit files visited.
    /// </summary>
    public static IReadOnlyList<string> Candidates(
        string folderPath,
        IReadOnlyDictionary<string, GlobalEntry> global,
        int max = MaxPerPass,
        int walkLimit = 50000,
        string? folderId = null)
    {
        var found = new List<string>();
        if (!Directory.Exists(folderPath)) return found;

        // Only the Company folder has an Installer folder to skip; for every other folder this
        // stays null and no subfolder can equal it.
        var installer = folderId == SyderioSystemLayout.CompanyFolderId
            ? Path.Combine(folderPath, SyderioSystemLayout.InstallerName)
            : null;

        var seen = 0;
        var pending = new Stack<string>();
        pending.Push(folderPath);
        // The walk is depth-first and stops as soon as max results are found, so one pass returns
        // at most max paths.
        while (pending.Count > 0 && found.Count < max)
        {
            var dir = pending.Pop();
            string[] subdirs, files;
            try
            {
                subdirs = Directory.GetDirectories(dir);
                files = Directory.GetFiles(dir);
            }
            catch
            {
                continue;
            }

            foreach (var subdir in subdirs)
            {
                // Dot-folders and Installer are never pushed, so nothing under them is visited or
                // counted against walkLimit.
                if (!Path.GetFileName(subdir).StartsWith('.') &&
                    !string.Equals(subdir, installer, StringComparison.OrdinalIgnoreCase))
                {
                    pending.Push(subdir);
                }
            }

            foreach (var path in files)
            {
                // Counting happens before any filter, so skipped and listed files alike use up
                // walkLimit; at 50000 files the partial list so far is returned.
                if (++seen > walkLimit) return found;
                var rel = Path.GetRelativePath(folderPath, path);
                // Keys are the relative paths as GetRelativePath gives them, so a global entry
                // matches only under that same spelling and case the dictionary compares by.
                if (!IsGuarded(rel) || global.ContainsKey(rel)) continue;
                found.Add(rel);
                if (found.Count >= max) break;
            }
        }

        return found;
    }

    /// <summary>
    /// True when the record's global side is marked deleted while its local side is not.
    /// </summary>
    public static bool DeletedElsewhereButHere(JsonObject? info)
    {
        try
        {
            // Both sides must be JSON objects; a missing or differently shaped record counts as
            // not deleted elsewhere.
            if (info?["global"] is not JsonObject global || info["local"] is not JsonObject local)
            {
                return false;
            }

            // A missing flag reads as not deleted, and a non-boolean flag throws into the catch
            // below and yields false.
            var deleted = global["deleted"]?.GetValue<bool>() == true;
            var here = local["deleted"]?.GetValue<bool>() == true;
            return deleted && !here;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the file's last-write time to now, or one second past its current time when that is
    /// not earlier than now. True when the file exists to be refreshed.
    /// </summary>
    public static bool Touch(string folderPath, string relative, DateTime nowUtc)
    {
        try
        {
            var rel = SyderioSystemLayout.CleanRelative(relative);
            if (string.IsNullOrEmpty(rel)) return false;

            var path = Path.Combine(folderPath, rel);
            if (!File.Exists(path)) return false;

            // Bumping past the current time keeps the new write time strictly later even when the
            // file's clock is ahead, e.g. current 12:00:05 and now 12:00:00 gives 12:00:06.
            var current = File.GetLastWriteTimeUtc(path);
            File.SetLastWriteTimeUtc(path, nowUtc > current ? nowUtc : current.AddSeconds(1));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
