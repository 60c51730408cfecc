/*
 * Turns a FloSyncSnapshot into text lines for the transfer bar and tooltip, one for each cloud job
 * that is moving data. Lines walks the snapshot's cloud jobs in order, and RunnerName picks the
 * label for the computer running each one from the snapshot's device list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    public static class FloSyncTransferText
    {
        /// <summary>What the transfer bar and tooltip show: one line for each cloud job that is
        /// moving data, with who runs it, how much is done and how fast.</summary>
        public static IReadOnlyList<string> Lines(FloSyncSnapshot? s)
        {
            // A snapshot that reports a Problem gives no lines at all, the same as having no
            // snapshot.
            if (s == null || s.Problem != null)
            {
                return Array.Empty<string>();
            }
            var lines = new List<string>();
            foreach (CloudCopySnapshot c in s.Cloud)
            {
                // Jobs that are not transferring are skipped, and so are ConnectedHere jobs even
                // while they transfer.
                if (!c.Transferring || c.State == CloudCopyState.ConnectedHere)
                {
                    continue;
                }
                // When Amount returns an empty string the line holds only the speed: "<runner> to
                // <job name>: <speed>".
                string amount = CloudRunText.Amount(c.BytesDone, c.BytesTotal);
                lines.Add(RunnerName(s, c) + " to " + c.Name + ": "
                    + (amount.Length > 0 ? amount + ", " : "") + FloSyncText.Speed(c.BytesPerSec));
            }
            return lines;
        }

        private static string RunnerName(FloSyncSnapshot s, CloudCopySnapshot c)
        {
            // The device lookup ignores case. With no RunnerDeviceId, or no matching device, it
            // falls through to the machine name.
            FloSyncDeviceView? runner = c.RunnerDeviceId == null ? null
                : s.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, c.RunnerDeviceId, StringComparison.OrdinalIgnoreCase));
            // A device labelled "Server" is shown as "Server" only when it is not this PC.
            if (runner != null && !runner.IsThisPc && string.Equals(runner.UserLabel, "Server", StringComparison.OrdinalIgnoreCase))
            {
                return "Server";
            }
            if (runner != null)
            {
                return runner.IsThisPc ? "This PC" : runner.Name;
            }
            // The last resort is "A computer", used when the machine name is blank too.
            return string.IsNullOrWhiteSpace(c.RunnerMachine) ? "A computer" : c.RunnerMachine;
        }
    }
}
