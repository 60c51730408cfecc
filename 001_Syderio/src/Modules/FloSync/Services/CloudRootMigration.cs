using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// The job folder in the cloud is now named "FloDrive"; it used to carry the
// old name. This moves the old folder over to the new name on the server,
// once, before the first run under the new one. When both exist nothing is
// moved or merged.
namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// At most one of Moved, BothExist and Cancelled is set; Error is null except on a failure.
    /// </summary>
    public sealed record CloudRootResult(bool Moved, bool BothExist, bool Cancelled, string Error);

    public static class CloudRootMigration
    {
        /// <summary>
        /// Compared with case kept, like every folder name here.
        /// </summary>
        public const string LegacyName = "Syderio FloSync";

        // So the warning about both folders is written once.
        static bool _bothWarned;

        // The same folder named under the old root, or null when the root is
        // not "FloDrive". Pure text.
        public static string LegacyRootOf(string cloudRoot)
        {
            // Null or empty roots give null, so no migration is tried.
            if (string.IsNullOrEmpty(cloudRoot)) return null;
            var t = cloudRoot.TrimEnd('/', '\\');
            // Both separators count, so "a\\b/FloDrive" splits at the last one either way.
            var i = t.LastIndexOfAny(new[] { '/', '\\' });
            var name = i < 0 ? t : t.Substring(i + 1);
            // Exact case: "flodrive" is not the new root and is left alone.
            if (!string.Equals(name, "FloDrive", StringComparison.Ordinal)) return null;
            // "x/y/FloDrive/" gives "x/y/Syderio FloSync"; a bare "FloDrive" gives just the old
            // name.
            return i < 0 ? LegacyName : t.Substring(0, i + 1) + LegacyName;
        }

        // The folder the job folder sits in, without a ending separator.
        public static string ParentOf(string cloudRoot)
        {
            // A root with no separator has an empty parent, which makes the listing the top of the
            // remote.
            var t = cloudRoot.TrimEnd('/', '\\');
            var i = t.LastIndexOfAny(new[] { '/', '\\' });
            return i < 0 ? "" : t.Substring(0, i);
        }

        public static CloudRootDecision Decide(bool newExists, bool legacyExists)
        {
            // Only an old folder can cause a move; the new one alone or neither means nothing to
            // do.
            if (!legacyExists) return CloudRootDecision.Nothing;
            return newExists ? CloudRootDecision.BothExist : CloudRootDecision.MoveLegacy;
        }

        // Whether a folder of this name is in an rclone lsf listing. Each line
        // has a "/" at the end; case is kept, since a cloud folder name in
        // different case is a different folder.
        public static bool ListHas(string lsfOutput, string name)
            => (lsfOutput ?? "").Replace("\r", "").Split('\n')
               .Select(l => l.Trim().TrimEnd('/'))
               .Any(l => string.Equals(l, name, StringComparison.Ordinal));

        /// <summary>
        /// One level of folders only, so names match against the parent's direct children.
        /// </summary>
        public static List<string> ListArgs(string cloudRoot) => new()
        {
            "lsf", "flocloud:" + ParentOf(cloudRoot), "--dirs-only", "--max-depth", "1",
            "--use-json-log",
        };

        public static List<string> MoveArgs(string cloudRoot, string legacyRoot) => new()
        {
            "moveto", "flocloud:" + legacyRoot, "flocloud:" + cloudRoot, "--use-json-log",
        };

        // Moved, or nothing to do, or neither side may be touched: a folder
        // under each name is not guessed at.
        public static async Task<CloudRootResult> EnsureAsync(
            string rcloneExe, IReadOnlyDictionary<string, string> env, KillOnCloseJob job,
            string cloudRoot, CancellationToken ct,
            Func<RcloneCall, CancellationToken, Task<RcloneRunResult>> runner = null)
        {
            var legacy = LegacyRootOf(cloudRoot);
            // Any root not ending in "FloDrive" is left alone, with no rclone call at all.
            if (legacy is null) return new CloudRootResult(false, false, false, null);

            // An injected runner replaces the real rclone process; it gets no kill job.
            Task<RcloneRunResult> Run(List<string> args, TimeSpan limit) =>
                runner is not null
                    ? runner(new RcloneCall(rcloneExe, args, env, limit, null, null), ct)
                    : RcloneRunner.RunAsync(rcloneExe, args, env, limit, job, ct);

            var listing = await Run(ListArgs(cloudRoot), TimeSpan.FromMinutes(5)).ConfigureAwait(false);
            // Cancellation is reported before any error, so a cancelled listing is never an error.
            if (listing.Cancelled) return new CloudRootResult(false, false, true, null);

            // Exit 3 or a directory that is not found give the same thing: the
            // parent folder itself was never created, so there is nothing to move.
            if (!listing.Success && listing.ExitCode != 3
                && !RcloneCommands.IsDirectoryNotFound(listing.StdErr))
                return new CloudRootResult(false, false, false,
                    "could not look at the cloud folders: " + RcloneCommands.SummarizeError(listing.StdErr, 300));

            // The last path part of each root, as the listing shows it, without the "/" rclone
            // adds.
            var newName = cloudRoot.TrimEnd('/', '\\');
            newName = newName.Substring(newName.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            var oldName = legacy.Substring(legacy.LastIndexOfAny(new[] { '/', '\\' }) + 1);

            // A listing that failed says neither is there, and moves nothing.
            var newExists = listing.Success && ListHas(listing.StdOut, newName);
            // A listing that failed with exit 3 or a missing folder still reaches here, and both
            // read as absent.
            var legacyExists = listing.Success && ListHas(listing.StdOut, oldName);
            var decision = Decide(newExists, legacyExists);

            switch (decision)
            {
                case CloudRootDecision.MoveLegacy:
                {
                    // The move runs only after the listing showed the old folder and not the new
                    // one.
                    var moved = await Run(MoveArgs(cloudRoot, legacy), TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                    // A cancelled move is not reported as a failure, so the caller may try again.
                    if (moved.Cancelled) return new CloudRootResult(false, false, true, null);
                    if (!moved.Success)
                        return new CloudRootResult(false, false, false,
                            "could not move the old cloud folder \"" + oldName + "\" to \"" + newName + "\": " + RcloneCommands.SummarizeError(moved.StdErr, 300));
                    FloSyncLog.WriteInfo("[FloSync] cloud folder \"" + oldName + "\" was moved to \""
                        + newName + "\" (server side); the next sync is a resync.");
                    return new CloudRootResult(true, false, false, null);
                }
                // Neither folder is touched; the new one is used as it is.
                case CloudRootDecision.BothExist:
                {
                    // Said only once, since the answer does not change.
                    if (!_bothWarned)
                    {
                        // Static and never reset, so the warning shows once per process for all
                        // roots.
                        _bothWarned = true;
                        FloSyncLog.WriteWarn("[FloSync] the cloud has both \"" + newName + "\" and the old \""
                            + oldName + "\". Nothing was moved or merged; \"" + newName + "\" is used and the old folder is left as it is.");
                    }
                    return new CloudRootResult(false, true, false, null);
                }
                default:
                    return new CloudRootResult(false, false, false, null);
            }
        }
    }
}
