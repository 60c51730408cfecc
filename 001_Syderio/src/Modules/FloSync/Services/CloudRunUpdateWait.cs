using System;
using System.Globalization;
using System.IO;
using System.Linq;

// An update of the program waits while a cloud upload of the given machine is
// running, as its member file in the cloud folder shows. The wait is given up
// between 01:00 and 05:00 and after a longest wait, so an update always
// happens in the end. Switched off by Enabled, below.
namespace Syderio.Modules.FloSync.Services
{
    // One cloud provider's upload that is still running.
    public sealed record CloudRunNow(CloudProvider Provider, string Folder, DateTime RunningUtc)
    {
        // "the Google Drive upload", with " of " and the folder when the
        // folder is known.
        public string What => "the " + Provider.DisplayName() + " upload"
            + (string.IsNullOrEmpty(Folder) ? "" : " of " + Folder);
    }

    /// <summary>
    /// Every file read here is wrapped so that a failure lets the update go, never holds it back.
    /// </summary>
    public static class CloudRunUpdateWait
    {
        // The wait is switched off.
        public const bool Enabled = false;

        // The longest an update waits for an upload.
        public static readonly TimeSpan MaxWait = TimeSpan.FromHours(8);

        // How fresh a running member's latest stamp must be for the run to
        // count, so a marker left behind by a run that stopped without
        // removing it is not waited on.
        public static readonly TimeSpan OwnMarkerFresh = TimeSpan.FromMinutes(15);

        // Between 01:00 and 05:00 local time, when an update does not wait.
        public static bool InNightWindow(DateTime nowLocal) => nowLocal.Hour is >= 1 and < 5;

        // A member is running when it has a running marker that is not older
        // than the longest run, and its latest stamp (marker, update or
        // progress) is fresh and not more than five minutes in the future.
        public static bool IsRunNow(CloudMember m, DateTime nowUtc)
        {
            // No marker, or one older than the longest run, is never running, whatever the other
            // stamps say.
            if (m.RunningUtc is not { } r || nowUtc - r > CloudMemberStore.LongRunningFor)
                return false;
            // The newest of marker, update and progress stamps decides freshness.
            var when = r;
            if (m.UpdatedUtc > when) when = m.UpdatedUtc;
            if (m.Progress is { } p && p.AtUtc > when) when = p.AtUtc;
            // For example a stamp 10 minutes old counts, 16 minutes old does not; one more than 5
            // minutes ahead of now, from a skewed clock, does not count.
            return nowUtc - when <= OwnMarkerFresh && when - nowUtc <= TimeSpan.FromMinutes(5);
        }

        // The first provider with a running upload of this machine in this
        // cloud folder, or null for none of them, which includes a cloud
        // folder that cannot be read, since reading it must never hold an
        // update back.
        public static CloudRunNow FindRunning(string cloudFolder, string machine, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(cloudFolder)) return null;
            try
            {
                // The first provider with a match wins, in enum order, even if another has a newer
                // run.
                foreach (CloudProvider p in Enum.GetValues<CloudProvider>())
                {
                    var folder = CloudMemberStore.FolderIn(cloudFolder, p);
                    // A provider whose folder does not exist is skipped without reading.
                    if (!Directory.Exists(folder)) continue;
                    var m = CloudMemberStore.ReadAll(folder, p)
                        .Where(x => !x.IsLegacy
                            && string.Equals(x.Machine, machine, StringComparison.OrdinalIgnoreCase)
                            && IsRunNow(x, nowUtc))
                        .OrderByDescending(x => x.RunningUtc)
                        .FirstOrDefault();
                    // RunningUtc is set here, since IsRunNow returns false when it is null.
                    if (m is not null) return new CloudRunNow(p, m.CurrentFolder?.Name, m.RunningUtc!.Value);
                }
            }
            catch
            {
                // Ignore a file system that will not read the cloud list.
            }
            return null;
        }

        // What the wait does at this moment: a reason to wait on, or null to
        // let the update go now. The night window and the time already waited
        // are what keep an update from never happening.
        public static string Decide(CloudRunNow run, DateTime nowLocal, DateTime nowUtc, DateTime? waitingSinceUtc)
        {
            // No run, or the night window, lets the update go and ignores the time already waited.
            if (run is null || InNightWindow(nowLocal)) return null;
            // After eight hours of waiting the update goes even with an upload running.
            if (waitingSinceUtc.HasValue && nowUtc - waitingSinceUtc.Value >= MaxWait) return null;
            return "update waits for " + run.What + " to finish";
        }

        // Looks for a running upload and decides: the reason to wait, with
        // the hours left, or null to go on. The start of the wait is kept in
        // the wait file and removed when nothing is running.
        public static string Check(string cloudFolder, string machine, string waitFile, DateTime nowLocal, DateTime nowUtc)
        {
            try
            {
                var run = FindRunning(cloudFolder, machine, nowUtc);
                var since = ReadSince(waitFile);
                var reason = Decide(run, nowLocal, nowUtc, since);
                // The wait file goes only when nothing runs; in the night window or past the
                // longest wait it stays.
                if (run is null)
                {
                    // Nothing running now. A wait from before is over, and
                    // so is the time it started.
                    TryDelete(waitFile);
                    return null;
                }

                // The first time a wait is decided, its start is written down.
                if (reason is null) return null;
                if (since is null)
                {
                    // The folder of the wait file may not exist yet on a first wait.
                    Directory.CreateDirectory(Path.GetDirectoryName(waitFile));
                    File.WriteAllText(waitFile, nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    since = nowUtc;
                }
                // For example a wait that began 5 h 20 min ago leaves 2 h 40 min, shown as "3 more
                // hours".
                var left = MaxWait - (nowUtc - since.Value);
                return reason + " (at most " + Math.Max(0, Math.Ceiling(left.TotalHours)).ToString("0", CultureInfo.InvariantCulture)
                    + " more hours, or between 01:00 and 05:00)";
            }
            catch { return null; }
        }

        // When the wait started, from the wait file. Null when there is no
        // wait right now, or the file cannot be read.
        static DateTime? ReadSince(string file)
        {
            try
            {
                if (!File.Exists(file)) return null;
                // The stamp is read as UTC, and one without a zone is taken as UTC too.
                return DateTime.TryParse(File.ReadAllText(file).Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var w)
                    ? DateTime.SpecifyKind(w, DateTimeKind.Utc)
                    : null;
            }
            catch { return null; }
        }

        // Removes the wait file, ignoring any error.
        static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}
