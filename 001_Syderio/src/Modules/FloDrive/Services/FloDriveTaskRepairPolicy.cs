using System;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Decides whether the Settings page offers "Finish setting up FloDrive on this PC."
    ///
    /// • A standalone (farm-only) install never mounts Q:, so it must never offer this.
    /// • One ask per day: declining is remembered in user settings.
    /// </summary>
    public static class FloDriveTaskRepairPolicy
    {
        public const string MarkerPath = @"C:\ProgramData\Syderio\machine-task-repair.ok";
        public const string AskedSetting = "FloDrive.TaskRepairAskedUtc";
        public const string PromptTitle = "Finish setting up FloDrive on this PC";

        public static string PromptText(string productName) =>
            "FloDrive needs one more step on this computer, so the drive comes back by itself after a restart. " +
            "Windows will ask once for administrator permission.\n\n" +
            "Yes = finish now\nNo = not now (" + productName + " asks again tomorrow)";

        /// <summary>
        /// For example "2.1.0|2024-…T…Z" style text: the trimmed version, a bar, then round-trip
        /// UTC time.
        /// </summary>
        public static string MarkerText(string appVersion, DateTime utcNow) =>
            (appVersion ?? "").Trim() + "|" + utcNow.ToUniversalTime().ToString("o");

        /// <summary>True only when the marker says it succeeded for THIS version.</summary>
        public static bool SucceededFor(string markerText, string appVersion)
        {
            if (string.IsNullOrWhiteSpace(markerText)) return false;
            // Only the text before the first '|' matters; the timestamp after it is never read.
            string recordedVersion = markerText.Split('|')[0].Trim();
            if (recordedVersion.Length == 0) return false;          // unreadable marker → treat as not done
            // Any version change, even a minor one, brings the offer back; only case and
            // surrounding spaces are ignored.
            return string.Equals(recordedVersion, (appVersion ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldOffer(bool floDriveHere, bool farmOnly, string markerText, string appVersion,
                                       string lastAskedUtc, DateTime utcNow)
        {
            // Checked before the marker, so a farm-only install never offers even with no marker.
            if (!floDriveHere || farmOnly) return false;

            if (SucceededFor(markerText, appVersion)) return false;

            // Without a success marker, only the calendar holds back the next ask.
            if (DateTime.TryParse(lastAskedUtc, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime asked) &&
                utcNow.ToUniversalTime() - asked.ToUniversalTime() < AskEvery)
                return false;

            return true;
        }

        public static readonly TimeSpan AskEvery = TimeSpan.FromDays(1);
    }
}
