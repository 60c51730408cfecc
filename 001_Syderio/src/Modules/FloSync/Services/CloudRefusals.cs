using System;

// The cloud's word for "not yet", kept apart from a real error, so a folder
// that is still being downloaded or checked is not a failure. Kept as text,
// since it travels with the last result. Pure, no clock, no file system, so
// the tests do not need a computer.
namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// A reason only counts as temporary when it starts with one of TemporaryStarts, so the texts
    /// below must begin with the same words.
    /// </summary>
    public static class CloudRefusals
    {
        // How soon to come back after a refusal, so a folder that was not yet
        // ready does not wait a whole interval for its turn.
        public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(60);

        // How long a folder may be "Waiting" before the refusal is reported
        // as an error.
        public static readonly TimeSpan WaitingGrace = TimeSpan.FromMinutes(15);

        // How long a folder may stay "Still syncing" before that is reported.
        public static readonly TimeSpan StillSyncingGrace = TimeSpan.FromHours(2);

        // The starts of every reason that names a folder which was not ready,
        // kept here so every reader takes them the same way.
        static readonly string[] TemporaryStarts =
        {
            "this PC is still getting every file of the folder",
            "the folder marker (.stfolder) is missing",
            "the cloud copy could not be checked",
            "could not check the account",
            "a \"Delete everywhere\" of files in this folder is being done",
        };

        /// <summary>
        /// These texts equal entries of TemporaryStarts, so reasons built from them read as
        /// temporary; OnlineOnlyText is not among them and reads as an error.
        /// </summary>
        public const string AccountNotCheckedText = "could not check the account";
        public const string KeepingText = "this PC is still getting every file of the folder";
        public const string OnlineOnlyText = "this computer keeps only placeholders of the folder, "
            + "so the folder cannot be copied to the cloud from here";

        // "... has not been copied to Google Drive since 11 Jul 19:33: it has
        // not finished syncing for 2 hours". The hours are the whole hours
        // waited, at least one.
        public static string StillSyncingTooLongText(string folderName, string providerName,
            DateTime? lastRunLocal, TimeSpan waitingFor)
        {
            // Whole hours rounded down, at least one: 2 h 50 min gives "2 hours", 20 min gives "1
            // hour".
            var hours = Math.Max(1, (int)Math.Floor(waitingFor.TotalHours));
            var since = lastRunLocal.HasValue
                ? lastRunLocal.Value.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "this computer started";
            return folderName + " has not been copied to " + providerName + " since " + since
                + ": it has not finished syncing for " + hours + (hours == 1 ? " hour" : " hours");
        }

        // True when the reason starts with one of the temporary reasons, in
        // any case.
        public static bool IsTemporary(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;
            // Leading spaces are ignored, but the start must match from the first non-space
            // letter.
            var r = reason.TrimStart();
            foreach (var start in TemporaryStarts)
                if (r.StartsWith(start, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The result text a member card reads: a refusal inside the grace
        // window is "waiting", a real error is always an error, and OK stays
        // "ok". Pure, so the rule is tested without a file system or a clock.
        public static string ResultText(CloudSyncResult res, TimeSpan waitingFor, TimeSpan grace)
        {
            // A temporary refusal past the grace, for example 16 minutes against a 15-minute
            // grace, becomes an error; exactly at the grace it still waits.
            if (!res.Ok && res.Temporary && waitingFor <= grace)
                return "waiting: " + res.Message;
            return res.Ok ? "ok" : "error: " + res.Message;
        }

        // "waiting" on its own or followed by a space or a colon, in any case.
        public static bool IsWaiting(string lastResult)
            => lastResult != null
               && lastResult.StartsWith("waiting", StringComparison.OrdinalIgnoreCase)
               && (lastResult.Length == 7 || lastResult[7] == ' ' || lastResult[7] == ':');

        // The refusal's own words, without the "waiting: " in front.
        public static string ReasonOf(string lastResult)
        {
            // Empty for a null or empty result, never null.
            if (string.IsNullOrEmpty(lastResult)) return "";
            var i = lastResult.IndexOf(':');
            // Cuts at the first colon, so "waiting: a: b" gives "a: b"; with no colon the whole
            // text is kept, trimmed.
            return (i >= 0 ? lastResult.Substring(i + 1) : lastResult).Trim();
        }

        // The words for "Waiting" the cards put after it in brackets.
        public static string WaitingText(string reason) => "Waiting (" + ShortReason(reason) + ")";

        // The refusal's own words, shortened for a card that has little room.
        public static string ShortReason(string reason)
        {
            // A null reason falls through to "will retry shortly".
            var r = reason ?? "";
            bool Has(string s) => r.Contains(s, StringComparison.OrdinalIgnoreCase);
            // Checked in this order, so a reason that names both the marker and a check shows as
            // the marker.
            if (Has(".stfolder") || Has("folder marker")) return "folder not ready";
            if (Has("could not be checked") || Has("could not check")) return "cloud not checked yet";
            if (Has("still getting every file")) return "getting every file";
            if (Has("still syncing")) return "folder still syncing";
            if (Has("another sync of this folder")) return "another sync is running";
            if (Has("not reached this PC")) return "sign-in not here yet";
            if (Has("Delete everywhere")) return "a delete is being done";
            return "will retry shortly";
        }

        // How soon to look again: the usual interval after a success, but
        // sooner after a refusal. Never slower than the usual interval.
        public static TimeSpan NextInterval(bool lastRunRefused, TimeSpan interval, TimeSpan retry)
            => lastRunRefused && retry < interval ? retry : interval;
    }
}
