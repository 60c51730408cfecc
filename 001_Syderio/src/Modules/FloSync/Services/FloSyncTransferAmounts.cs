using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Turns the transfer the service already watches into the numbers a person asks for: how
    /// much is done, and how fast.
    /// </summary>
    public static class FloSyncTransferAmounts
    {
        /// <summary>
        /// Cloud runs and LAN uploads share a word on purpose, and callers pick the constant by
        /// what they report.
        /// </summary>
        public const string CloudVerb = "Uploading";
        public const string DownloadVerb = "Downloading";
        public const string UploadVerb = "Uploading";

        public static string Files(long done, long total)
        {
            // Null, not a wrong fraction, when the counts cannot describe a done-of-total, such as
            // done above total.
            if (total <= 0 || done < 0 || done > total)
            {
                return null;
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            return done.ToString("N0", c) + " of " + total.ToString("N0", c) + (total == 1 ? " file" : " files");
        }

        /// <summary>A line like "Downloading 12.4 of 28 GB, 4,201 of 9,000 files". From what is
        /// still wanted and what the folder holds.</summary>
        public static string Download(long needBytes, long globalBytes, long? needFiles = null, long globalFiles = 0)
        {
            // Null when nothing is left to fetch. needBytes of zero means done, not 0% downloaded.
            if (needBytes <= 0 || globalBytes <= 0 || needBytes > globalBytes)
            {
                return null;
            }
            // The amount shown is what has arrived, for example 28 GB with 15.6 GB needed gives
            // 12.4 of 28 GB.
            string line = DownloadVerb + " " + CloudRunText.Amount(globalBytes - needBytes, globalBytes);
            // A null file count drops the files part. It is never read as zero needed.
            string more = needFiles is long n && n >= 0 ? Files(globalFiles - n, globalFiles) : null;
            return more == null ? line : line + ", " + more;
        }

        /// <summary>What a folder line says when this computer is pulling it.</summary>
        public static string DownloadOf(FloSyncFolderView f)
        {
            if (f.Health != FolderHealth.Syncing || f.NeedBytes <= 0)
            {
                return null;
            }
            // Only while the folder itself is in Resilio's Syncing. A folder that says
            // Indexing or Preparing is not downloading yet.
            if (!f.Status.StartsWith("Syncing", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return Download(f.NeedBytes, f.GlobalBytes, f.NeedFiles, f.GlobalFiles);
        }

        /// <summary>All of this PC's pulls summed into one line. The speed is deliberately not
        /// here: a sum of per-folder numbers is not the rate across every folder.</summary>
        public static string ThisPcDownload(IEnumerable<FloSyncFolderView> folders)
        {
            List<FloSyncFolderView> pulling = (folders ?? Array.Empty<FloSyncFolderView>())
                .Where(f => DownloadOf(f) != null).ToList();
            if (pulling.Count == 0)
            {
                return null;
            }
            // If any folder lacks a file count, the total would be too low, so the files part is
            // left out for all of them.
            long? files = pulling.All(f => f.NeedFiles != null) ? pulling.Sum(f => (long)f.NeedFiles!) : null;
            return Download(pulling.Sum(f => f.NeedBytes), pulling.Sum(f => f.GlobalBytes),
                files, pulling.Sum(f => f.GlobalFiles));
        }

        /// <summary>What a folder's line says while a cloud run is on: the folder, then how much
        /// is done, or that it is still checking. Null when nothing runs.</summary>
        public static string CloudRunLine(CloudCopySnapshot c)
        {
            if (c.CurrentFolder == null || (!c.RunInProgress && c.State != CloudCopyState.Syncing))
            {
                return null;
            }
            string folder = CloudRunText.FolderPrefix(c.CurrentFolder);
            // When the total is known and done is within it, the amount is shown. Otherwise only
            // the bytes done are shown.
            if (c.Transferring && c.BytesTotal > 0 && c.BytesDone <= c.BytesTotal)
            {
                return folder + ": " + CloudRunText.Amount(c.BytesDone, c.BytesTotal);
            }
            if (c.Transferring)
            {
                return folder + ": " + CloudRunText.Bytes(c.BytesDone);
            }
            return folder + ": checking...";
        }

        /// <summary>What the cloud's tile says while it runs: the folder it is on, then how many
        /// files are done, then the percentage and speed, one value on each line. Null when there
        /// is nothing running.</summary>
        public static string CloudTile(CloudCopySnapshot c)
        {
            if (c.CurrentFolder == null || (!c.RunInProgress && c.State != CloudCopyState.Syncing))
            {
                return null;
            }
            var lines = new List<string> { c.CurrentFolder.Name };
            if (!c.Transferring)
            {
                lines.Add("Checking...");
                return string.Join("\n", lines);
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool counted = c.FilesTotal > 0 && c.FilesDone >= 0 && c.FilesDone <= c.FilesTotal;
            if (counted)
            {
                lines.Add(c.FilesDone.ToString("N0", inv) + " / " + c.FilesTotal.ToString("N0", inv)
                    + (c.FilesTotal == 1 ? " file" : " files"));
            }
            string speed = FloSyncText.Speed(c.BytesPerSec);
            // The percentage leads the last line, and the comma is the gap between it and the speed.
            int? pct = Percent(c.BytesDone, c.BytesTotal) ?? (counted ? Percent(c.FilesDone, c.FilesTotal) : null);
            lines.Add(pct is int p ? p.ToString(inv) + "%, " + speed : speed);
            return string.Join("\n", lines);
        }

        /// <summary>Null when there is no total to take it from, which is not the same as zero.</summary>
        public static int? Percent(long done, long total)
        {
            // Floor keeps 99.9% at 99, so 100% appears only when done equals total.
            return total <= 0 || done < 0 || done > total ? (int?)null : (int)Math.Floor(done * 100.0 / total);
        }

        /// <summary>A line like "Uploading 34.8 of 110 GB, 17,492 of 17,805 files". Null when there
        /// is nothing to say yet.</summary>
        public static string CloudUpload(CloudCopySnapshot c)
        {
            if (!c.Transferring || c.BytesTotal <= 0 || c.BytesDone > c.BytesTotal)
            {
                return null;
            }
            string line = CloudVerb + " " + CloudRunText.Amount(c.BytesDone, c.BytesTotal);
            string more = Files(c.FilesDone, c.FilesTotal);
            return more == null ? line : line + ", " + more;
        }

        /// <summary>What this PC is sending over the LAN right now: its side of every connected
        /// link.</summary>
        public static double ThisPcUploadRate(FloSyncSnapshot s)
        {
            // With no row for this PC nothing can be matched, so the rate is zero.
            string me = s.Devices.FirstOrDefault(d => d.IsThisPc)?.DeviceId;
            if (string.IsNullOrEmpty(me))
            {
                return 0;
            }
            double sum = 0;
            // Each link counts once, in the direction that leaves this PC. A disconnected link
            // adds nothing.
            foreach (PcLink link in s.Links.Where(l => l.Connected))
            {
                if (string.Equals(link.A, me, StringComparison.OrdinalIgnoreCase))
                {
                    sum += link.AtoB;
                }
                else if (string.Equals(link.B, me, StringComparison.OrdinalIgnoreCase))
                {
                    sum += link.BtoA;
                }
            }
            return sum;
        }

        /// <summary>
        /// Drops only a comma that has a digit before it and exactly three digits after. So "2,140"
        /// turns into "2140", but ", 120" and "a, b" keep their commas.
        /// </summary>
        private static readonly Regex Thousands = new Regex(@"(?<=\d),(?=\d{3}\b)", RegexOptions.CultureInvariant);

        /// <summary>"88.29 of 100.00 GB, 2,140 of 9,000 files, 120.00 MB/s" as "88.29/100.00 GB,
        /// 2140/9000 files, 120.00 MB/s". Drops the thousands commas and turns every " of " into
        /// "/", for narrow places.</summary>
        public static string Short(string text) =>
            Thousands.Replace(text.Replace(" of ", "/", StringComparison.Ordinal), "");
    }
}
