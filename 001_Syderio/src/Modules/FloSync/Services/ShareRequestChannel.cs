using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Carries "Share external with FloDrive" from Explorer to the running Syderio. Explorer starts
    /// a second copy with --share-external and the item's path; that copy leaves the path in this
    /// user's request folder and wakes the running copy, whose share host opens the card. With no
    /// copy running, the request waits in the folder for the host of the normal launch.
    /// </summary>
    public static class ShareRequestChannel
    {
        public const string Switch = "--share-external";

        /// <summary>This Windows profile's own request folder, one of FloSync's per-person items.</summary>
        public static string DefaultInbox { get; } = Path.Combine(FloSyncMachineState.DefaultUserRoot, "share-requests");

        /// <summary>The path given after --share-external, or null when the switch or the path is missing.</summary>
        public static string? PathArgument(IReadOnlyList<string> args)
        {
            for (int i = 0; i < args.Count - 1; i++)
                if (string.Equals(args[i], Switch, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim().Trim('"');
            return null;
        }

        /// <summary>
        /// Leaves the request for the share host and wakes the running copy through its show-window
        /// event. True when a running copy was woken, so this process may end.
        /// </summary>
        public static bool HandleSwitch(string path, string showWindowEventName, string? inbox, Action<string>? log)
        {
            try
            {
                string folder = inbox ?? DefaultInbox;
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".req");
                File.WriteAllText(file + ".tmp", path);
                File.Move(file + ".tmp", file);
                if (!EventWaitHandle.TryOpenExisting(showWindowEventName, out EventWaitHandle? running)) return false;
                using (running) running.Set();
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("[Share] the share request could not be handed on: " + ex.Message);
                return false;
            }
        }

        /// <summary>Takes the waiting requests out of the folder, oldest first.</summary>
        public static IReadOnlyList<string> TakeRequests(string? inbox = null)
        {
            string folder = inbox ?? DefaultInbox;
            var paths = new List<string>();
            if (!Directory.Exists(folder)) return paths;
            foreach (string file in Directory.GetFiles(folder, "*.req").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    string text = File.ReadAllText(file).Trim();
                    File.Delete(file);
                    if (text.Length > 0) paths.Add(text);
                }
                catch (IOException) { /* still being written: the next check takes it */ }
                catch (UnauthorizedAccessException) { }
            }
            return paths;
        }
    }
}
