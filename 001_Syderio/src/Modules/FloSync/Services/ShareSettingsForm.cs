using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The Sharing tab on the Admin screen, as the page holds it while the superadmin fills it in.
    /// </summary>
    public sealed class ShareSettingsForm
    {
        // -------- the company's numbers --------

        public bool SharingEnabled { get; set; } = true;

        /// <summary>True lets everyone share outside; otherwise managers only.</summary>
        public bool EveryoneMayShare { get; set; }

        /// <summary>
        /// Numbers are held as text so the page can show exactly what was typed; ToSettings parses
        /// and checks them.
        /// </summary>
        public string DefaultDays { get; set; } = "30";

        /// <summary>Empty means no longest allowed length is chosen.</summary>
        public string MaxDaysText { get; set; } = "";

        public bool AllowNoEndDate { get; set; } = true;

        public bool PasswordRequired { get; set; }

        public bool UploadsDefault { get; set; } = true;

        public string MaxFileGb { get; set; } = "2";

        public string MaxLinkGb { get; set; } = "20";

        public string PerLinkMbit { get; set; } = "20";

        public string TotalMbit { get; set; } = "50";

        /// <summary>File endings, typed with commas between them.</summary>
        public string BlockedTypes { get; set; } = string.Join(", ", ShareSettings.DefaultBlockedExtensions);

        /// <summary>The <c>never_share</c> list, one folder per line.</summary>
        public string NeverShare { get; set; } = "";

        /// <summary>
        /// What address the page shows. Only read from the settings; the page never turns it back
        /// into a host, so a half-filled page cannot leave a link pointing nowhere.
        /// </summary>
        public string PublicAddressText { get; private set; } = NoAddress;

        /// <summary>
        /// Shown in place of an address whenever ShareHost.Clean rejects the stored host.
        /// </summary>
        public const string NoAddress = "Not set up yet. The company's main PC (the server) fills this in once it is set up for sharing.";

        /// <summary>
        /// One GB here is 2^30 bytes, so "0.5" becomes 536870912 bytes.
        /// </summary>
        public const long BytesPerGb = 1073741824L;

        /// <summary>
        /// About ten years; the same bound is used for both the usual and the longest length.
        /// </summary>
        public const int MaxDays = 3650;

        /// <summary>
        /// The same range, 1 to 100000, is used for both speed fields.
        /// </summary>
        public const int MaxMbit = 100000;

        // -------- load from / apply to the settings the cloud holds --------

        public static ShareSettingsForm From(ShareSettings s)
        {
            return new ShareSettingsForm
            {
                SharingEnabled = s.SharingEnabled,
                EveryoneMayShare = s.EveryoneMayShare,
                DefaultDays = s.DefaultExpiryDays.ToString(CultureInfo.InvariantCulture),
                MaxDaysText = s.MaxExpiryDays is int m ? m.ToString(CultureInfo.InvariantCulture) : "",
                AllowNoEndDate = s.AllowNoExpiry,
                PasswordRequired = s.PasswordRequired,
                UploadsDefault = s.UploadsDefault,
                MaxFileGb = Gb(s.MaxFileBytes),
                MaxLinkGb = Gb(s.MaxLinkBytes),
                PerLinkMbit = s.PerLinkMbit.ToString(CultureInfo.InvariantCulture),
                TotalMbit = s.TotalMbit.ToString(CultureInfo.InvariantCulture),
                BlockedTypes = string.Join(", ", s.BlockedExtensions),
                NeverShare = string.Join(Environment.NewLine, s.NeverSharePaths),
                PublicAddressText = ShareHost.Clean(s.PublicHost) is string host
                    ? "https://" + host + "/s/..."
                    : NoAddress,
            };
        }

        /// <summary>GB for the page, as typed back: "2" rather than "2.0", up to three places.</summary>
        public static string Gb(long bytes) =>
            (bytes / (double)BytesPerGb).ToString("0.###", CultureInfo.InvariantCulture);

        // -------- apply the page to the settings row --------

        /// <summary>
        /// Checks every number and word before anything leaves this PC, so the page says why instead
        /// of the save failing. null when a value is wrong, with the plain sentence to show in
        /// <paramref name="problem"/>.
        /// </summary>
        public ShareSettings? ToSettings(ShareSettings current, out string problem)
        {
            problem = "";

            // The checks run in page order and stop at the first problem, so only one sentence is
            // shown at a time.
            if (!Days(DefaultDays, out var defaultDays))
            {
                problem = "The usual link length must be a whole number of days from 1 to " + MaxDays + ".";
                return null;
            }
            int? maxDays = null;
            if (!string.IsNullOrWhiteSpace(MaxDaysText))
            {
                if (!Days(MaxDaysText, out var m))
                {
                    problem = "The longest link length must be a whole number of days from 1 to " + MaxDays + ", or empty for no limit.";
                    return null;
                }
                maxDays = m;
            }
            // Only compared when a limit is set; with no limit any valid usual length passes.
            if (maxDays is int mm && defaultDays > mm)
            {
                problem = "The usual link length cannot be longer than the longest link length.";
                return null;
            }

            if (!Size(MaxFileGb, out var fileBytes))
            {
                problem = "The largest upload must be a size in GB, more than 0 (for example 2 or 0.5).";
                return null;
            }
            if (!Size(MaxLinkGb, out var linkBytes))
            {
                problem = "The total for one link must be a size in GB, more than 0 (for example 20).";
                return null;
            }
            // Equal values are allowed: one file may fill the whole link total.
            if (linkBytes < fileBytes)
            {
                problem = "The total for one link cannot be smaller than the largest upload.";
                return null;
            }

            if (!Mbit(PerLinkMbit, out var perLink))
            {
                problem = "The speed for one link must be a whole number of megabits per second from 1 to " + MaxMbit + ".";
                return null;
            }
            if (!Mbit(TotalMbit, out var total))
            {
                problem = "The speed for all links together must be a whole number of megabits per second from 1 to " + MaxMbit + ".";
                return null;
            }
            if (total < perLink)
            {
                problem = "The speed for all links together cannot be lower than the speed for one link.";
                return null;
            }

            var types = ParseTypes(BlockedTypes, out var typeProblem);
            if (types == null) { problem = typeProblem; return null; }

            var folders = ParseNeverShare(NeverShare, out var folderProblem);
            if (folders == null) { problem = folderProblem; return null; }

            // RowExists and PublicHost are copied from the current row, so this form can never
            // create a row or change the host.
            return new ShareSettings
            {
                RowExists = current.RowExists,
                SharingEnabled = SharingEnabled,
                WhoMayShare = EveryoneMayShare ? "everyone" : "managers",
                DefaultExpiryDays = defaultDays,
                MaxExpiryDays = maxDays,
                AllowNoExpiry = AllowNoEndDate,
                PasswordRequired = PasswordRequired,
                UploadsDefault = UploadsDefault,
                MaxFileBytes = fileBytes,
                MaxLinkBytes = linkBytes,
                PerLinkMbit = perLink,
                TotalMbit = total,
                BlockedExtensions = types,
                NeverSharePaths = folders,
                PublicHost = current.PublicHost,
            };
        }

        private static bool Days(string? text, out int days) =>
            int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days)
            && days >= 1 && days <= MaxDays;

        private static bool Mbit(string? text, out int mbit) =>
            int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out mbit)
            && mbit >= 1 && mbit <= MaxMbit;

        private static bool Size(string? text, out long bytes)
        {
            bytes = 0;
            // A comma is read as a decimal point, so "0,5" and "0.5" both mean half a GB; a
            // trailing "GB" is allowed.
            var t = (text ?? "").Trim().Replace(',', '.');
            if (t.EndsWith("GB", StringComparison.OrdinalIgnoreCase)) t = t[..^2].Trim();
            if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var gb)
                || gb <= 0 || gb > 1024m)
                return false;
            // Decimal arithmetic keeps this exact: the top value, 1024 GB, is 1099511627776 bytes,
            // well inside a long.
            bytes = (long)decimal.Round(gb * BytesPerGb, MidpointRounding.AwayFromZero);
            return bytes > 0;
        }

        /// <summary>
        /// File endings from the page: commas, semicolons, spaces or new lines between them, a leading
        /// dot is allowed and dropped. null when one is not plain letters and numbers.
        /// </summary>
        public static List<string>? ParseTypes(string? text, out string problem)
        {
            problem = "";
            var list = new List<string>();
            var parts = (text ?? "").Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // The leading dot is dropped and the text lowered, so ".EXE" and "exe" count as
                // the same entry.
                var t = part.Trim().TrimStart('.').ToLowerInvariant();
                if (t.Length == 0)
                    continue;
                // Only a to z and 0 to 9, at most 20 characters; the first entry that breaks this
                // rejects the whole list.
                if (t.Length > 20 || !t.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')))
                {
                    problem = "\"" + part.Trim() + "\" is not a file type. Write file types like exe or bat, with commas between them.";
                    return null;
                }
                // Duplicates are dropped and the first-seen order is kept.
                if (!list.Contains(t))
                    list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// One folder per line, as the owner wrote it on the company drive. null when a line is not a
        /// folder the sharing code can match.
        /// </summary>
        public static List<string>? ParseNeverShare(string? text, out string problem, char driveLetter = 'Q')
        {
            problem = "";
            var list = new List<string>();
            var lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var path = line.Trim();
                if (path.Length == 0)
                    continue;
                // The drive letter defaults to Q when the caller gives none; a path that cleans to
                // nothing is refused below.
                var clean = ShareRules.CleanOwnerPath(path, driveLetter);
                if (clean.Length == 0 || clean.Length > 400)
                {
                    problem = "\"" + path + "\" is not a folder on the company drive. Write one folder per line, for example Admin\\HR.";
                    return null;
                }
                // Duplicates ignore case, matching how folder names compare on Windows.
                if (!list.Contains(clean, StringComparer.OrdinalIgnoreCase))
                    list.Add(clean);
            }
            return list;
        }
    }
}
