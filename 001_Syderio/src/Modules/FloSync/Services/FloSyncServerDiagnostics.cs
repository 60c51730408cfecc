using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>One folder as the engine reports it: its status and errors
    /// (null when there was no answer) and why there was none.</summary>
    public sealed record FloSyncDiagFolder(string Id, string Label, JsonObject? Status,
        JsonObject? Errors, string? Problem = null);

    /// <summary>One entry of the home folder: a file, or a sub-folder with its
    /// total size and newest write.</summary>
    public sealed record FloSyncDiagFile(string Name, long Size, DateTime LastWriteUtc);

    /// <summary>
    /// Writes the admin server's engine report for the admin portal.
    ///
    /// The report is what was wrong: the folders as the engine reports them, the
    /// files actually in its home folder (so a placeholder can be seen next to a
    /// real file), and the stored log.
    ///
    /// THE LOG IS SAFE: Syncthing's GUI and API keys were the same value for some
    /// engines and went to logs as a command line, so any line naming the API key
    /// is withheld rather than trying to remove the key from inside the line. The
    /// portal relays this file to an admin's browser.
    ///
    /// THE LOG IS READ FROM ITS END. syncthing.log can grow large, so the report
    /// opens the file, seeks to the end, and reads backwards until 400 lines have
    /// been found.
    /// </summary>
    public static class FloSyncServerDiagnostics
    {
        /// <summary>
        /// The sub-folder that EnsureFolder creates and that the report is written into.
        /// </summary>
        public const string FolderName = "diagnostics";
        /// <summary>
        /// The report's file name. WriteAtomically also builds its temp names from this text, so
        /// the two must stay in step.
        /// </summary>
        public const string FileName = "engine-status.txt";

        /// <summary>The time the engine may spend reading the engine, per folder,
        /// for the five-minute report. The limit is NOT an abort: the engine's
        /// READ calls use no cancellation, so a bound that cancelled them would
        /// only stop the report reading their answers (statement 410). A folder
        /// still running when this budget is spent is recorded as "no answer" and
        /// the report is written from what has arrived — the report is what was
        /// wrong, so one stopped engine must never leave the last report standing.</summary>
        public static readonly TimeSpan EngineTimeBudget = TimeSpan.FromSeconds(60);

        /// <summary>Lines read from the end of syncthing.log into the report — the
        /// Logs action fetches the same count, so this is the longest tail an
        /// operator can ask for.</summary>
        public const int LogTailLines = 400;

        /// <summary>How often the report is written: 5 minutes.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

        /// <summary>The most errors written per folder — the ring the engine
        /// keeps is already bounded, but the report says so explicitly.</summary>
        public const int MaxFolderErrors = 20;

        /// <summary>The tail read is bounded: a tail cap stops a file with a very
        /// long maximum line length from being read far. 2 MiB keeps more than
        /// the 400 lines of a normal log. The tail reader loads a 64 KiB block at
        /// a time until it has found <see cref="LogTailLines"/> lines in it or
        /// this limit is reached.</summary>
        public const long MaxTailBytes = 2097152L;

        /// <summary>Stands in for a line that holds the engine's password.</summary>
        private const string RedactedLine = "[line hidden: it holds the API key]";

        /// <summary>Is a new report due? <paramref name="lastUtc"/> is the time
        /// of the last one written, or null if this process has written none.</summary>
        public static bool IsDue(DateTime nowUtc, DateTime? lastUtc) =>
            lastUtc is null || nowUtc - lastUtc.Value >= Interval;

        /// <summary>True when a log line must not be published: it names the
        /// engine's API key, or is the command line that carried it.</summary>
        public static bool MustRedact(string line) =>
            line.Contains("apikey", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("X-API-Key", StringComparison.OrdinalIgnoreCase);

        /// <summary>The report's text. P/Invoke-free and pure.</summary>
        public static string BuildText(DateTime nowUtc, string version, string? apiProblem,
            IReadOnlyList<FloSyncDiagFolder> folders, IReadOnlyList<FloSyncDiagFile> homeFiles,
            IReadOnlyList<string> logTail, string? homeProblem = null, string? logProblem = null)
        {
            var sb = new StringBuilder();
            // An invariant culture and an explicit 'Z' keep the timestamp identical whatever the
            // server's locale is.
            sb.Append("Written ").Append(nowUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
              .AppendLine(" by the FloDrive server");
            sb.Append("Engine version: ")
              .AppendLine(string.IsNullOrWhiteSpace(version) ? "unknown" : version);
            sb.AppendLine();

            sb.AppendLine("== Folders ==");
            // An API problem replaces only the "no folders" line. Any folders that were passed are
            // still listed below it.
            if (apiProblem != null)
                sb.Append("The engine's API was not reachable: ").AppendLine(apiProblem);
            else if (folders.Count == 0)
                sb.AppendLine("No folders configured.");
            foreach (var f in folders)
            {
                sb.Append("Folder ").Append(f.Label).Append(" (").Append(f.Id).AppendLine(")");
                if (f.Status != null)
                {
                    foreach (var field in new[] { "state", "stateChanged", "needFiles", "needBytes",
                        "globalFiles", "localFiles", "inSyncFiles", "pullErrors", "errors" })
                    {
                        sb.Append("  ").Append(field).Append(": ")
                          .AppendLine(Val(f.Status, field));
                    }
                }
                else
                    sb.Append("  status: no answer").AppendLine(f.Problem != null ? " (" + f.Problem + ")" : "");
                // When "errors" is missing or is not an array, this is null. A non-null Errors
                // object then prints "none".
                var errs = f.Errors?["errors"] as JsonArray;
                if (errs != null && errs.Count > 0)
                {
                    // For example, 35 errors print "first 20 of 35" and only the first 20 entries
                    // follow.
                    sb.Append("  folder errors (first ").Append(Math.Min(errs.Count, MaxFolderErrors))
                      .Append(" of ").Append(errs.Count).AppendLine("):");
                    foreach (var e in errs.Take(FloSyncServerDiagnostics.MaxFolderErrors))
                        sb.Append("    ").Append(Val(e as JsonObject, "path")).Append(": ")
                          .AppendLine(Val(e as JsonObject, "error"));
                }
                else if (f.Errors != null)
                    sb.AppendLine("  folder errors: none");
            }
            sb.AppendLine();

            sb.AppendLine("== Files in the home folder ==");
            if (homeProblem != null)
                sb.Append("Could not list the home folder: ").AppendLine(homeProblem);
            // Sub-folders are counted too. Total adds their recursive sizes, and the file count
            // includes them.
            long total = 0;
            // ordinal-compare, ignoring case (CA1310).
            foreach (var h in homeFiles.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase))
            {
                total += h.Size;
                sb.Append(h.Name).Append("  ")
                  .Append(h.Size.ToString("N0", CultureInfo.InvariantCulture)).Append(" bytes  ")
                  .AppendLine(h.LastWriteUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            }
            sb.Append("Total: ").Append(total.ToString("N0", CultureInfo.InvariantCulture))
              .Append(" bytes in ").Append(homeFiles.Count).AppendLine(" file(s)");
            sb.AppendLine();

            // The count is taken before redaction, so hidden lines are still counted and shown as
            // the placeholder.
            sb.Append("== Last ").Append(logTail.Count).AppendLine(" line(s) of syncthing.log ==");
            if (logProblem != null)
                sb.Append("Could not read the log: ").AppendLine(logProblem);
            foreach (var l in logTail)
                sb.AppendLine(MustRedact(l) ? RedactedLine : l);
            return sb.ToString();
        }

        private static string Val(JsonObject? o, string key)
        {
            if (o is null || !o.TryGetPropertyValue(key, out var v) || v is null) return "-";
            // A JsonValue prints its raw text, so strings appear without quotes. Objects and
            // arrays print as compact JSON.
            return v is JsonValue ? v.ToString() : v.ToJsonString();
        }

        /// <summary>
        /// The last <paramref name="lines"/> lines of a file. Reads backwards from the
        /// end, a 64 KiB block at a time, until enough lines have been found or
        /// <paramref name="bytesRead"/> reaches <paramref name="maxBytes"/>. A file
        /// with fewer lines is read in full.
        /// </summary>
        public static List<string> ReadLastLines(string path, int lines,
            out long bytesRead, long maxBytes = MaxTailBytes)
        {
            bytesRead = 0;
            var result = new List<string>();
            // A non-positive count returns at once and never opens the file, so a missing file
            // does not throw in that case.
            if (lines <= 0) return result;
            // The wide share flags let the engine keep writing, or rename and delete its log,
            // while the tail is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            long pos = fs.Length;
            var blocks = new List<byte[]>();
            int newlines = 0;
            // The loop needs one more newline than the lines wanted, because the earliest line in
            // the buffer may be partial. For 400 lines it stops after 401 newlines.
            while (pos > 0 && newlines <= lines && bytesRead < maxBytes)
            {
                // The cap is checked only before each block. The total read can pass maxBytes by
                // up to one block less one byte. The default of 2 MiB is exactly 32 whole blocks.
                int n = (int)Math.Min(65536L, pos);
                pos -= n;
                var b = new byte[n];
                fs.Seek(pos, SeekOrigin.Begin);
                int read = 0;
                while (read < n)
                {
                    int r = fs.Read(b, read, n - read);
                    if (r <= 0) break;
                    read += r;
                }
                bytesRead += read;
                for (int i = 0; i < read; i++) if (b[i] == (byte)'\n') newlines++;
                // A short read is trimmed so that no zero bytes from the unread part enter the
                // text.
                blocks.Insert(0, read == n ? b : b[..read]);
            }
            // The blocks are joined before decoding so that a UTF-8 character split across two
            // blocks decodes whole.
            var all = new byte[blocks.Sum(p => (long)p.Length)];
            int o = 0;
            foreach (var p in blocks) { Buffer.BlockCopy(p, 0, all, o, p.Length); o += p.Length; }
            var ls = Encoding.UTF8.GetString(all).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // When reading stopped before the start of the file, the first piece may begin
            // mid-line, or even mid-character, so it is dropped.
            if (pos > 0 && ls.Count > 0) ls.RemoveAt(0);               // partial first line
            // A file ending in a newline splits into a final empty string, which is not a line.
            if (ls.Count > 0 && ls[^1].Length == 0) ls.RemoveAt(ls.Count - 1); // trailing ""
            // Only the last `lines` entries are kept. A shorter file returns everything it has.
            result.AddRange(ls.Skip(Math.Max(0, ls.Count - lines)));
            return result;
        }

        /// <summary>
        /// Everything in the home folder, INCLUDING placeholder files (a
        /// placeholder is a file with FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS set).
        /// A sub-folder is reported with its total size and newest write.
        /// </summary>
        public static List<FloSyncDiagFile> ListHomeFiles(string home)
        {
            var d = new DirectoryInfo(home);
            var result = d.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Select(f => new FloSyncDiagFile(f.Name, f.Length, f.LastWriteTimeUtc))
                .ToList();
            // An error while listing the top level propagates to the caller. An error inside one
            // sub-folder only cuts short that folder's size and newest write.
            foreach (var sub in d.EnumerateDirectories())
            {
                long size = 0;
                DateTime last = sub.LastWriteTimeUtc;
                try
                {
                    foreach (var f in sub.EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        size += f.Length;
                        if (f.LastWriteTimeUtc > last) last = f.LastWriteTimeUtc;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // The trailing backslash marks the entry as a folder in the report.
                result.Add(new FloSyncDiagFile(sub.Name + "\\", size, last));
            }
            return result;
        }

        /// <summary>Creates the machine-owned diagnostics folder and grants Users
        /// read and execute (list) on it, inherited by its sub-folders and files
        /// (OI|CI), so a standard user can read the reports it holds.</summary>
        public static void EnsureFolder(string dir)
        {
            Directory.CreateDirectory(dir);
            // The ACL calls are Windows-only. Elsewhere the folder is just created.
            if (!OperatingSystem.IsWindows()) return;
            var d = new DirectoryInfo(dir);
            var acl = d.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            // Read+execute WITH inheritance. Without OI|CI the reports this folder
            // serves were unreachable for a standard user. The same bits are
            // re-applied every cycle, so the grant is idempotent. Administrators/SYSTEM
            // keep their full inheritable access.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                users, System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            // AddAccessRule merges into an equal existing rule, so repeated runs do not pile up
            // duplicate entries.
            d.SetAccessControl(acl);
        }

        /// <summary>Writes <c>engine-status.txt</c> atomically: a random temp
        /// name in the same folder, then Move(overwrite). Replacing a locked
        /// target throws and the old report stays.</summary>
        public static void WriteAtomically(string dir, string text)
        {
            var path = Path.Combine(dir, FileName);
            // The temp file sits in the same folder so that the move stays on one volume and
            // replaces the report in one step. The GUID keeps concurrent writers from colliding.
            var tmp = Path.Combine(dir, "engine-status.txt." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // UTF-8 is written without a byte-order mark, so the first line starts with plain
                // text.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                File.Move(tmp, path, true);
            }
            finally
            {
                // This runs only when the move did not happen. A failed delete is ignored and can
                // leave a stray .tmp file behind.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
