/*
 * Decides how project records map onto folders on the Q: drive and supplies the path helpers a
 * migration needs. BuildPlans indexes existing folders and non-ignored empty files by their last
 * path segment, then gives each project, in name order, exactly one status: file-not-folder,
 * not-on-q, ambiguous, already-q or candidate. RebaseExistingDiskPath moves a stored path under a
 * new root and returns null whenever the result would fall outside it. The helpers query the live
 * file system, so results follow the disk state at call time.
 */
using Syderio.Modules.FloSync.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Services
{
    /// <summary>
    /// Name is matched, ignoring case, against the last segment of a folder or file path.
    /// </summary>
    internal sealed record QMigrationProject(Guid Id, string Name);

    /// <summary>
    /// TargetRoot is filled only for the already-q and candidate statuses and is null for the other
    /// three.
    /// </summary>
    internal sealed record QMigrationPlan(
        Guid ProjectId,
        string ProjectName,
        string? CurrentRoot,
        string? TargetRoot,
        string Status,
        string Message);

    internal sealed class QMigrationReport
    {
        public int Version { get; set; } = 1;
        public DateTime RunUtc { get; set; }
        public string User { get; set; } = "";
        public string Machine { get; set; } = "";
        public bool QHealthy { get; set; }
        public bool SignedIn { get; set; }
        public bool OutlookAvailable { get; set; }
        public int OutlookSourcesBefore { get; set; }
        public int OutlookSourcesAfter { get; set; }
        public bool RolledBack { get; set; }
        public List<QMigrationPlan> Projects { get; set; } = new();
    }

    internal static class QProjectPathMigrationLogic
    {
        public static List<QMigrationPlan> BuildPlans(
            IEnumerable<QMigrationProject> projects,
            IEnumerable<string> qDirectories,
            IReadOnlyDictionary<Guid, string?> currentPaths,
            IEnumerable<string>? qEmptyFiles = null)
        {
            // Paths that do not exist are dropped, and trailing separators are trimmed so that
            // "Q:\Jobs\Alpha\" groups under "Alpha". Repeats of one path collapse, so a list holds
            // more than one entry only when distinct folders share a name.
            var foldersByName = qDirectories.Where(Directory.Exists)
                .GroupBy(p => Path.GetFileName(p.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Only zero-length files outside the ignore list count, and when several share a name
            // the first one wins.
            var filesByName = (qEmptyFiles ?? Array.Empty<string>())
                .Where(IsEmptyFile)
                .GroupBy(p => Path.GetFileName(p.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var plans = new List<QMigrationPlan>();
            // Plans come out sorted by project name ignoring case, whatever the input order.
            foreach (var project in projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A project absent from currentPaths gets a null current root instead of an error.
                _ = currentPaths.TryGetValue(project.Id, out var rawCurrent);
                string? current = rawCurrent;

                // A blocking empty file is reported only when no folder of that name exists, so a
                // real folder takes precedence.
                if (!foldersByName.TryGetValue(project.Name, out var matches) || matches.Count == 0)
                {
                    if (filesByName.TryGetValue(project.Name, out var blockingFile))
                    {
                        plans.Add(new QMigrationPlan(project.Id, project.Name, current, null,
                            "file-not-folder", FileNotFolderMessage(blockingFile)));
                        continue;
                    }

                    plans.Add(new QMigrationPlan(project.Id, project.Name, current, null, "not-on-q",
                        "No exact Q: folder exists. Left unchanged."));
                    continue;
                }
                // Two or more same-named folders are never chosen between; the project stays as it
                // is.
                if (matches.Count != 1)
                {
                    plans.Add(new QMigrationPlan(project.Id, project.Name, current, null, "ambiguous",
                        $"{matches.Count} exact Q: folders exist. Left unchanged."));
                    continue;
                }

                // The target is normalised to a full path with no trailing separator, which is the
                // same form SamePath compares.
                string target = Path.GetFullPath(matches[0]).TrimEnd('\\', '/');
                if (SamePath(current, target))
                {
                    plans.Add(new QMigrationPlan(project.Id, project.Name, current, target, "already-q",
                        "Already linked to the exact Q: folder."));
                    continue;
                }

                plans.Add(new QMigrationPlan(project.Id, project.Name, current, target, "candidate",
                    "Exact active-project match found on Q:."));
            }
            return plans;
        }

        /// <summary>
        /// With a known old root, the path keeps its place relative to that root: old root
        /// C:\P\Alpha, disk path C:\P\Alpha\Docs\a.pdf and target Q:\Alpha give
        /// Q:\Alpha\Docs\a.pdf. A path outside the old root, or a blank disk path, gives null.
        /// </summary>
        public static string? RebaseExistingDiskPath(string? oldProjectRoot, string? oldDiskPath, string targetRoot, string projectName)
        {
            if (string.IsNullOrWhiteSpace(oldDiskPath)) return null;
            string oldPath = Path.GetFullPath(oldDiskPath);
            string target = Path.GetFullPath(targetRoot).TrimEnd('\\', '/');
            if (!string.IsNullOrWhiteSpace(oldProjectRoot))
            {
                string oldRoot = Path.GetFullPath(oldProjectRoot).TrimEnd('\\', '/');
                if (!SameOrChild(oldPath, oldRoot)) return null;
                string rel = Path.GetRelativePath(oldRoot, oldPath);
                string mapped = Path.GetFullPath(Path.Combine(target, rel));
                return SameOrChild(mapped, target) ? mapped : null;
            }

            // Without an old root, the first "\Name\" segment anchors the mapping:
            // D:\x\Alpha\Mail\m.msg with name Alpha and target Q:\Alpha gives Q:\Alpha\Mail\m.msg.
            // A path that ends at the folder itself has no trailing separator, so it yields null.
            string marker = Path.DirectorySeparatorChar + projectName.Trim() + Path.DirectorySeparatorChar;
            int i = oldPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string suffix = oldPath[(i + marker.Length)..];
            string mappedPath = Path.GetFullPath(Path.Combine(target, suffix));
            return SameOrChild(mappedPath, target) ? mappedPath : null;
        }

        /// <summary>
        /// The snapshots are equal only when they hold the same keys with ordinally identical
        /// values, so a change of letter case counts as a difference.
        /// </summary>
        public static bool OutlookSourcesEqual(
            IReadOnlyDictionary<Guid, string> before,
            IReadOnlyDictionary<Guid, string> after) =>
            before.Count == after.Count && before.All(kv =>
                after.TryGetValue(kv.Key, out var current) &&
                string.Equals(kv.Value, current, StringComparison.Ordinal));

        /// <summary>
        /// A null or blank side never matches, not even another blank one, and paths that
        /// GetFullPath rejects return false instead of throwing.
        /// </summary>
        public static bool SamePath(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(left).TrimEnd('\\', '/'),
                    Path.GetFullPath(right).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static string FileNotFolderMessage(string path) =>
            path + " is an empty file where a folder should be. " +
            "Resilio may archive the real folder on other computers. Left unchanged.";

        /// <summary>
        /// Any exception while reading the file information counts as not empty.
        /// </summary>
        public static bool IsEmptyFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists && info.Length == 0 && !EmptyFolderFiles.IsIgnoredName(info.Name);
            }
            catch
            {
                return false;
            }
        }

        private static bool SameOrChild(string candidate, string root)
        {
            string c = Path.GetFullPath(candidate).TrimEnd('\\', '/');
            string r = Path.GetFullPath(root).TrimEnd('\\', '/');
            // Appending the separator before StartsWith stops "Q:\Alpha2" from counting as inside
            // "Q:\Alpha".
            return string.Equals(c, r, StringComparison.OrdinalIgnoreCase)
                || c.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
