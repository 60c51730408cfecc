using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

// Reads the json stats lines that bisync writes while it runs and turns them
// into progress. Pure, no clock, no file system, so the tests do not need a
// computer.
namespace Syderio.Modules.FloSync.Services
{
    public static class CloudBisyncStats
    {
        // A stats line is a json object that starts with "{" and carries a
        // "stats" object, so the shape is checked before the parse.
        public static bool IsStatsLine(string line)
            => line is not null && line.Length > 20 && line[0] == '{'
               && line.Contains("\"stats\":{", StringComparison.Ordinal);

        // Null for a line that is not stats, since the caller asks about every line.
        public static CloudStatsSample Parse(string line)
        {
            // Cheap text check first, so most log lines never reach the json parser.
            if (!IsStatsLine(line)) return null;
            try
            {
                // A line that parses to an array or a value is not an object, and yields null here
                // like a broken line.
                var stats = JsonNode.Parse(line) as JsonObject;
                var o = stats?["stats"] as JsonObject;
                if (o is null) return null;

                // The transfers in hand: their speeds are summed, and the
                // names of the first ten are kept.
                double inFlight = 0;
                int active = 0;
                var names = new List<string>();
                // A missing or non-array "transferring" leaves zero active transfers and no names.
                if (o["transferring"] is JsonArray xs) foreach (var x in xs)
                {
                    // Entries that are not objects are skipped and not counted as active.
                    if (x is not JsonObject t) continue;
                    active++;
                    inFlight += Num(t["speed"]);
                    // Only the first ten names are cleaned and kept; active still counts every
                    // transfer.
                    if (names.Count < 10)
                    {
                        var n = FloSyncBusyFiles.CleanPath(Text(t["name"]));
                        if (n is not null) names.Add(n);
                    }
                }
                // Every missing or non-numeric field reads as zero, and fractions are cut off by
                // the casts, so 12.9 bytes becomes 12.
                return new CloudStatsSample(
                    (long)Num(o["bytes"]), (long)Num(o["totalBytes"]),
                    Num(o["speed"]), inFlight,
                    active, Num(o["elapsedTime"]),
                    (long)Num(o["checks"]), (long)Num(o["totalChecks"]),
                    (int)Num(o["transfers"]), (int)Num(o["totalTransfers"]),
                    (long)Num(o["listed"]),
                    names.Count > 0 ? names : null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Null for a missing node or one that is not a json string, such as a number.
        /// </summary>
        private static string Text(JsonNode n)
        { try { return n?.GetValue<string>(); } catch { return null; } }

        /// <summary>
        /// Zero for a missing node or one that is not a json number, so one bad field does not drop
        /// the whole sample.
        /// </summary>
        private static double Num(JsonNode n)
        { try { return n is null ? 0 : n.GetValue<double>(); } catch { return 0d; } }

        // How fast it is going right now, in bytes per second: the highest of
        // rclone's own speed, the sum of the transfers in hand, and the change
        // in bytes since the previous sample over the time between them.
        // Never below zero.
        public static double Rate(CloudStatsSample previous, CloudStatsSample current)
        {
            // With no previous sample this is the whole rate, so the first sample still shows a
            // speed.
            double rate = System.Math.Max(current.Speed, current.TransferringSpeed);

            // The change since the previous sample only counts when time went
            // forward and the byte counter did not go back.
            if (previous is not null && current.ElapsedSeconds > previous.ElapsedSeconds
                && current.Bytes >= previous.Bytes)
                rate = System.Math.Max(rate,
                    (current.Bytes - previous.Bytes) / (current.ElapsedSeconds - previous.ElapsedSeconds));

            // Guards against negative speeds in the stats themselves.
            return System.Math.Max(0, rate);
        }

        // Turns stats lines into progress, keeping the previous sample for the rate.
        public sealed class Tracker
        {
            /// <summary>
            /// Null until the first stats line, so the first sample has no delta rate.
            /// </summary>
            private CloudStatsSample _previous;

            public CloudRunProgress Feed(string line, DateTime nowUtc)
            {
                var sample = Parse(line);
                // A line that is not stats leaves the previous sample as it was, so the next rate
                // still spans from the last real sample.
                if (sample is null) return null;
                // For example 10 MB at 20 s then 16 MB at 23 s gives 2 MB/s, unless rclone's own
                // or the summed transfer speed is higher.
                var rate = Rate(_previous, sample);
                _previous = sample;
                return new CloudRunProgress(rate, sample.Transferring, sample.Bytes, sample.TotalBytes,
                    nowUtc, sample.Transfers, sample.TotalTransfers, sample.Names);
            }
        }
    }
}
