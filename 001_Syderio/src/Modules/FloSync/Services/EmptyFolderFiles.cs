using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Finds EMPTY FILES standing where folders should be in Resilio shares. Also handles the
/// folder lists and reports that computers leave for each other about them. This module only
/// WARNS, points at the right folder and carries the repair steps. It never changes, moves or
/// deletes anything in a share.
/// </summary>
public static class EmptyFolderFiles
{
    /// <summary>
    /// How often a computer checks its shares. The cost is walking local disk, not the
    /// network.
    /// </summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How often the share folder list is rewritten even when unchanged, so a computer that
    /// joined the network afterwards still gets the picture.
    /// </summary>
    public static readonly TimeSpan RewriteEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// How long a computer's report is honoured. Older reports are dropped when reading.
    /// </summary>
    public static readonly TimeSpan ReportMaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// How long a computer's copy of the shared list is trusted as a reason to exempt a
    /// folder. Costs only a suppressed warning, never a wrong one.
    /// </summary>
    public static readonly TimeSpan ServerListMaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// The most folders listed per share. Past this the walk stops adding folders and marks
    /// the share's list incomplete.
    /// </summary>
    public const int MaxFoldersPerShare = 300000;

    /// <summary>
    /// The evidence name of a finding from a peer log: Resilio TOLD SOMEONE a folder is a
    /// file, which is not proof that it was.
    /// </summary>
    public const string PeerLogEvidence = "peer-log";

    /// <summary>
    /// How many folder levels below a share the walk lists. Deeper is left alone.
    /// </summary>
    public const int MaxDepth = 3;
    private const int MaxFindings = 200;
    /// <summary>
    /// The cap is 256 MiB, and it applies both to the file on disk and to its inflated content.
    /// </summary>
    private const long MaxListBytes = 256L << 20;

    private static long _requests;
    public static long RequestCount => Interlocked.Read(ref _requests);

    /// <summary>
    /// Asks for an extra check of the shares; counted in <see cref="RequestCount"/>.
    /// </summary>
    public static void RequestCheck() => Interlocked.Increment(ref _requests);

    /// <summary>
    /// Names a computer never reports: dot names and Resilio's own temporary and working
    /// files.
    /// </summary>
    public static bool IsIgnoredName(string name)
    {
        // An empty name counts as ignored, as does any dot name.
        if (string.IsNullOrEmpty(name) || name[0] == '.') return true;
        foreach (var tempSuffix in new[] { ".rsls", ".rsl", ".flock", ".!sync" })
            if (name.EndsWith(tempSuffix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A folder the walk must NOT descend into: any LINK (junction/symlink). If the check
    /// fails, the folder counts as a link.
    /// </summary>
    static bool IsLinkedFolder(string dir)
    {
        try { return ReparseLinks.IsRealLink(dir); }
        catch { return true; }
    }

    /// <summary>
    /// Walks one share: every folder down to <see cref="MaxDepth"/>, every zero-length file,
    /// nothing else. A file's contents are never read, only the directory entry.
    ///
    /// The list is marked incomplete when the share itself could not be opened or when it
    /// holds more than <see cref="MaxFoldersPerShare"/> folders, because a list that says
    /// "complete" while secretly short would exempt everyone else's copy.
    /// </summary>
    public static (HashSet<string> Folders, List<(string Path, DateTime Mtime)> EmptyFiles, bool Complete) Walk(string shareFolder)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var emptyFiles = new List<(string, DateTime)>();
        var complete = true;
        var queue = new Queue<(string Dir, string Rel, int Depth)>();
        queue.Enqueue((shareFolder, "", 0));

        // AttributesToSkip = None: hidden and system entries are listed too.
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };
        while (queue.Count > 0)
        {
            var (dir, rel, depth) = queue.Dequeue();
            try
            {
                foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opts))
                {
                    var name = entry.Name;
                    var childRel = rel.Length == 0 ? name : rel + @"\" + name;
                    if (entry is DirectoryInfo)
                    {
                        // Resilio's own contents are never a "folder" anyone might have lost.
                        if (name.Length == 0 || name[0] == '.' || name[0] == '$') continue;
                        // Once the cap is reached, further folders are skipped but the walk goes
                        // on, so empty files in queued folders are still found. The list is then
                        // marked incomplete.
                        if (folders.Count >= MaxFoldersPerShare) { complete = false; continue; }
                        folders.Add(childRel);
                        // Links are listed as folders but never entered, so a junction that loops
                        // or leaves the share cannot send the walk elsewhere. With MaxDepth 3, a
                        // share gets folders at depths 1 to 3, such as "A", "A\B" and "A\B\C".
                        if (depth + 1 < MaxDepth && !IsLinkedFolder(entry.FullName))
                            queue.Enqueue((entry.FullName, childRel, depth + 1));
                    }
                    else if (entry is FileInfo f && !IsIgnoredName(name))
                    {
                        long length;
                        // A file that vanishes or cannot be read between listing and Length is
                        // skipped, not reported.
                        try { length = f.Length; } catch { continue; }
                        if (length == 0) emptyFiles.Add((childRel, f.LastWriteTimeUtc));
                    }
                }
            }
            // The share itself could not be opened: the list may be short.
            catch { if (depth == 0) complete = false; }
        }
        return (folders, emptyFiles, complete);
    }

    /// <summary>
    /// The full path of one finding: the root, the share's name, the path inside it.
    /// </summary>
    public static string FullPath(string root, EmptyFolderFileFinding f) => root.TrimEnd('\\') + @"\" + f.Share + @"\" + f.RelativePath;

    /// <summary>
    /// Everything a computer has to say about its shares, in one pass over each.
    /// </summary>
    public static EmptyFolderFileScan Scan(string root, IEnumerable<string> shares, ServerFolderList? serverList)
    {
        var findings = new List<EmptyFolderFileFinding>();
        var walked = new List<ServerShareFolders>();
        var r = root.TrimEnd('\\');
        // Share names are deduplicated and sorted, so the same share set always gives the same
        // walk order and the same cap cut-off.
        foreach (var name in shares.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            var shareFolder = r + @"\" + name;
            var (folders, emptyFiles, complete) = Walk(shareFolder);
            walked.Add(new ServerShareFolders(name, complete, folders));
            // The server's own list is authoritative where it has a complete one; otherwise
            // the local archive copy decides.
            var theirs = serverList?.ShareOf(name);
            // Only a complete list may decide. An incomplete one could leave out the folder and so
            // hide a real finding, which is why it falls back to the archive.
            var useList = theirs is { Complete: true };
            foreach (var (path, mtime) in emptyFiles)
            {
                // The cap is checked per file, but it counts findings across all shares, so later
                // shares in name order may get none.
                if (findings.Count >= MaxFindings) break;
                string? evidence = null;
                // With a complete server list, the archive is never consulted, even when the
                // server list lacks the path.
                if (useList) { if (theirs!.Folders.Contains(path)) evidence = "server"; }
                else if (ArchiveHasFolder(shareFolder, path)) evidence = "archive";
                if (evidence is not null) findings.Add(new EmptyFolderFileFinding(name, path, evidence, mtime));
            }
        }
        return new EmptyFolderFileScan(findings, walked);
    }

    /// <summary>
    /// The local archive copy by name. Used for computers that have no complete server list.
    /// </summary>
    public static bool ArchiveHasFolder(string shareFolder, string relativePath)
    { try { return Directory.Exists(Path.Combine(shareFolder, ".sync", "Archive", relativePath)); } catch { return false; } }

    /// <returns>Evidence that Resilio TOLD a peer the folder is a file — not a report that it
    /// is one.</returns>
    public static EmptyFolderFileFinding? FromLogEvent(string root, ResilioLogEvent e, ServerFolderList? serverList)
    {
        try
        {
            var r = root.TrimEnd('\\') + @"\";
            // A path outside the root yields no finding. The trailing backslash stops "D:\Sync2"
            // from matching the root "D:\Sync".
            if (!e.FullPath.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return null;
            var parts = e.FullPath[r.Length..].Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // At least a share and one folder are needed, and "." or ".." anywhere rejects the
            // line.
            if (parts.Length < 2 || parts.Any(p => p == "." || p == "..")) return null;
            var share = parts[0];
            var path = string.Join(@"\", parts.Skip(1));

            // The log names paths, not shares. Without this a log line naming ANY folder under
            // the volume became evidence about it.
            if (!ResilioLetGo.IsResilioShare(r + share)) return null;

            // Only a folder that exists here, is on the server's complete list, or sits in
            // the share's archive counts.
            var theirs = serverList?.ShareOf(share);
            var onServer = theirs is { Complete: true } && theirs.Folders.Contains(path);
            // Any one of the three tests is enough. The checks run in order, so the archive is
            // only touched when the first two fail.
            if (!Directory.Exists(e.FullPath) && !onServer && !ArchiveHasFolder(r + share, path)) return null;
            return new EmptyFolderFileFinding(share, path, PeerLogEvidence, e.WhenUtc, e.Peer);
        }
        catch { return null; }
    }

    /// <summary>
    /// The folder lists of a scan, in the form that is written to the shared list file.
    /// </summary>
    public static IReadOnlyList<ServerShareFolders> ServerListFrom(EmptyFolderFileScan scan)
    {
        var shares = new List<ServerShareFolders>();
        foreach (var s in scan.Folders)
        {
            // The set is rebuilt here so adding findings does not alter the scan's own folder set.
            var list = new HashSet<string>(s.Folders, StringComparer.OrdinalIgnoreCase);
            // A finding's path is listed too, so it counts as a folder the same way.
            foreach (var f in scan.Findings.Where(f => string.Equals(f.Share, s.Name, StringComparison.OrdinalIgnoreCase)))
                list.Add(f.RelativePath);
            shares.Add(new ServerShareFolders(s.Name, s.Complete, list));
        }
        return shares;
    }

    /// <summary>
    /// The repair steps, separated so an alert can carry them and the server can log them.
    /// </summary>
    public static string FixSteps(string machine) =>
        $"Fix by hand with Robin's yes: 1) park the server's folder under an IgnoreList name, 2) delete the empty file on every computer, 3) check {machine}, 4) rename the server's folder back, 5) make the server's Resilio look again by adding and later removing a comment line in the share's .sync\\IgnoreList (keep a backup).";

    public static string AlertText(string machine, string fullPath) => $"{machine}: {fullPath} is an empty file where a folder should be. Resilio may archive the real folder on other computers. {FixSteps(machine)}";

    /// <summary>
    /// A peer-log warning names the evidence, not an archived Resilio copy — there may not be
    /// one.
    /// </summary>
    public static string PeerAlertText(string machine, string fullPath, string? peer, DateTime whenUtc) =>
        $"{machine}: Resilio was told by peer {(string.IsNullOrWhiteSpace(peer) ? "(not named in the log)" : peer)} at {whenUtc.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture)} to turn the folder {fullPath} into an empty file. Resilio may archive the real folder on other computers. {FixSteps(machine)}";

    public static string AlertText(string machine, string root, EmptyFolderFileFinding f) =>
        f.Evidence == PeerLogEvidence
            ? PeerAlertText(machine, FullPath(root, f), f.Peer, f.ModifiedUtc)
            : AlertText(machine, FullPath(root, f));

    /// <summary>
    /// The alerts for the server to carry, one per finding, ordered by computer.
    /// </summary>
    public static List<EmptyFolderFileAlert> Alerts(IEnumerable<EmptyFolderFileReport> reports)
    {
        var alerts = new List<EmptyFolderFileAlert>();
        foreach (var r in reports.OrderBy(r => r.Machine, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var f in r.Findings)
            {
                // One full-path spelling everywhere, so every alert spells a path the same way.
                var path = FullPath(r.Root, f);
                alerts.Add(new EmptyFolderFileAlert(r.DeviceId, r.Machine, path, AlertText(r.Machine, r.Root, f), r.UpdatedUtc));
            }
        }
        return alerts;
    }

    /// <summary>
    /// Where the reports live: a folder inside the Resilio report folder.
    /// </summary>
    public static string ReportFolder(string resilioReportFolder) => Path.Combine(resilioReportFolder, ReportFolderName);
    /// <summary>
    /// Invalid file-name characters become '_', so two different machine names can map to the same
    /// report file.
    /// </summary>
    private static string Safe(string x) { var bad = Path.GetInvalidFileNameChars(); return new string(x.Select(c => bad.Contains(c) ? '_' : c).ToArray()); }

    public static string Serialize(EmptyFolderFileReport r)
    {
        var findings = new JsonArray();
        foreach (var f in r.Findings.Take(MaxFindings)) findings.Add(new JsonObject { ["share"] = f.Share, ["path"] = f.RelativePath, ["evidence"] = f.Evidence, ["modifiedUtc"] = f.ModifiedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), ["peer"] = f.Peer });
        var json = new JsonObject { ["deviceId"] = r.DeviceId, ["machine"] = r.Machine, ["userName"] = r.UserName, ["server"] = r.IsServer, ["root"] = r.Root, ["findings"] = findings, ["updatedUtc"] = r.UpdatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) };
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    static bool TryUtc(string? text, out DateTime utc)
    {
        // AssumeUniversal and AdjustToUniversal together turn text without an offset into UTC and
        // convert text with one. On failure the value is DateTime.MinValue, which is then stamped
        // as UTC.
        var ok = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        // Kind is forced to UTC even when parsing fails, so a caller that ignores the result, as
        // Parse does for modifiedUtc, still gets a UTC value.
        utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return ok;
    }

    static bool IsSafeRelative(string? p, int maxParts = MaxDepth)
    {
        // Forward slashes and colons are refused outright, so only backslash-separated paths under
        // the share get through and a drive letter or stream name never does.
        if (string.IsNullOrWhiteSpace(p) || p.Length > 1024 || p.IndexOfAny(new[] { '/', ':' }) >= 0) return false;
        // Empty segments are refused, so a doubled, leading or trailing backslash fails, as do "."
        // and "..": a path can never climb out of its share.
        if (p.Split('\\').Any(x => x.Length == 0 || x == "." || x == "..")) return false;
        // The bound Walk stops at: a path with more components than the walk reaches down to
        // is never in its list.
        return p.Split('\\').Length <= maxParts;
    }

    /// <summary>
    /// Inbound: identity from these bytes only, bounded finding count, null for anything
    /// malformed.
    /// </summary>
    public static EmptyFolderFileReport? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var deviceId = o["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var machine = o["machine"]?.GetValue<string>()?.Trim() ?? "";
            var user = o["userName"]?.GetValue<string>()?.Trim() ?? "";
            var root = o["root"]?.GetValue<string>()?.Trim() ?? "";
            // Identity fields come only from the JSON. The file name, which is built from machine
            // and user, plays no part.
            if (!FloSyncRegistry.IsValidDeviceId(deviceId) || machine.Length == 0 || machine.Length > 64 || user.Length > 128 || root.Length == 0 || root.Length > 260) return null;
            if (!TryUtc(o["updatedUtc"]?.GetValue<string>(), out var updated)) return null;
            // Anything other than a JSON true, including a missing field or the string "true",
            // counts as not a server.
            var isServer = o["server"] is JsonValue sv && sv.TryGetValue<bool>(out var b) && b;

            var findings = new List<EmptyFolderFileFinding>();
            if (o["findings"] is JsonArray arr)
                foreach (var node in arr.Take(MaxFindings))
                {
                    if (node is not JsonObject f) continue;
                    var share = f["share"]?.GetValue<string>();
                    var path = f["path"]?.GetValue<string>();
                    var evidence = f["evidence"]?.GetValue<string>() ?? "";
                    // Findings are checked against 64 components, not MaxDepth, because a peer-log
                    // finding can name a folder deeper than the walk reaches.
                    if (string.IsNullOrWhiteSpace(share) || share.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || !IsSafeRelative(path, 64)) continue;
                    // A missing or bad modifiedUtc does not drop the finding. It keeps
                    // DateTime.MinValue as UTC.
                    TryUtc(f["modifiedUtc"]?.GetValue<string>(), out var m);
                    var peer = f["peer"]?.GetValue<string>();
                    // The peer name is cut to MaxFindings characters. The bound reuses that
                    // constant, 200, and is not tied to the finding count.
                    if (peer?.Length > MaxFindings) peer = peer[..MaxFindings];
                    findings.Add(new EmptyFolderFileFinding(share.Trim(), path!, evidence, m, peer));
                }
            return new EmptyFolderFileReport(deviceId!, machine, user, isServer, root, findings, updated);
        }
        catch { return null; }
    }

    public static string WriteOwn(string reportFolder, EmptyFolderFileReport r)
    {
        Directory.CreateDirectory(reportFolder);
        var file = Path.Combine(reportFolder, Safe(r.Machine) + "__" + Safe(r.UserName) + ".json");
        // The report is written to a temp file and then moved over the old one, so a reader never
        // sees a half-written report.
        var tmp = file + ".tmp"; File.WriteAllText(tmp, Serialize(r)); File.Move(tmp, file, true);
        return file;
    }

    /// <summary>
    /// Every report in the folder, one per computer: the newest wins, so a computer writing
    /// under two names cannot count twice.
    /// </summary>
    public static List<EmptyFolderFileReport> ReadAll(string reportFolder, DateTime nowUtc)
    {
        var byComputer = new Dictionary<string, EmptyFolderFileReport>(StringComparer.Ordinal);
        try
        {
            if (reportFolder is null || !Directory.Exists(reportFolder)) return new();
            foreach (var path in Directory.EnumerateFiles(reportFolder, "*.json"))
            {
                try
                {
                    // Files over 1 MiB are skipped before they are read.
                    if (new FileInfo(path).Length > 1 << 20) continue;
                    var r = Parse(File.ReadAllText(path));
                    // Age is measured from the report's own timestamp, so a stamp far in the
                    // future is never dropped as old.
                    if (r is null || nowUtc - r.UpdatedUtc > ReportMaxAge) continue;
                    // Reports are keyed by device id, not file name. When two files have the same
                    // UpdatedUtc, the first one read is kept.
                    if (!byComputer.TryGetValue(r.DeviceId, out var kept) || kept.UpdatedUtc < r.UpdatedUtc) byComputer[r.DeviceId] = r;
                }
                catch { /* one bad file must not hide the rest */ }
            }
        }
        catch { }
        return byComputer.Values.ToList();
    }

    /// <summary>
    /// A stable identity for a report's set of findings, so a change can be told from a
    /// repeat. Evidence is part of it.
    /// </summary>
    public static string KeyOf(IEnumerable<EmptyFolderFileFinding> findings) =>
        string.Join("|", findings.Select(f => (f.Share + @"\" + f.RelativePath).ToUpperInvariant() + ">" + f.Evidence).OrderBy(x => x, StringComparer.Ordinal));

    // ---------------------------------------------------------------- server folder list
    // GZip-compressed JSON, System.Text.Json only.

    /// <summary>
    /// Reads a list written by <see cref="SerializeServerList"/>, or null for anything
    /// malformed or oversize. A null list only means no exemption.
    /// </summary>
    public static ServerFolderList? ParseServerList(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var inflated = new MemoryStream();
            var buf = new byte[81920];
            int n;
            // The size is checked after each chunk, so a small compressed file that inflates past
            // MaxListBytes is stopped within one buffer of the limit.
            while ((n = gz.Read(buf, 0, buf.Length)) > 0) { inflated.Write(buf, 0, n); if (inflated.Length > MaxListBytes) return null; }
            inflated.Position = 0;
            var root = JsonDocument.Parse(inflated).RootElement;
            if (root.GetProperty("version").GetInt32() != 1) return null;
            var deviceId = (root.GetProperty("deviceId").GetString() ?? "").Trim().ToUpperInvariant();
            if (!FloSyncRegistry.IsValidDeviceId(deviceId)) return null;
            var machine = root.GetProperty("machine").GetString() ?? "";
            if (!TryUtc(root.GetProperty("updatedUtc").GetString(), out var updated)) return null;
            var shares = new List<ServerShareFolders>();
            foreach (var s in root.GetProperty("shares").EnumerateArray())
            {
                var name = s.GetProperty("name").GetString() ?? "";
                if (name.Length == 0 || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) return null;
                var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in s.GetProperty("folders").EnumerateArray())
                {
                    var p = f.GetString();
                    // A single bad folder path rejects the whole list rather than trimming it,
                    // since a trimmed list would still claim to be complete.
                    if (!IsSafeRelative(p)) return null; // one unsafe path invalidates the whole list
                    folders.Add(p!);
                }
                shares.Add(new ServerShareFolders(name, s.GetProperty("complete").GetBoolean(), folders));
            }
            return new ServerFolderList(deviceId, machine, updated, shares);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads <see cref="ServerListName"/> from a report folder, or null for any reason —
    /// missing, unreadable, oversize, malformed. Null simply means no exemption.
    /// </summary>
    public static ServerFolderList? ReadServerList(string? resilioReportFolder)
    {
        try
        {
            if (resilioReportFolder is null) return null;
            var path = Path.Combine(resilioReportFolder, ServerListName);
            if (!File.Exists(path) || new FileInfo(path).Length > MaxListBytes) return null;
            return ParseServerList(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    public static void WriteServerList(string resilioReportFolder, ServerFolderList l)
    {
        Directory.CreateDirectory(resilioReportFolder);
        var path = Path.Combine(resilioReportFolder, ServerListName);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, SerializeServerList(l));
        // The overwriting move replaces the list in a single step. A crash leaves the old list in
        // place, plus a stray .tmp file.
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// The file name of the share folder list inside the report folder.
    /// </summary>
    public const string ServerListName = "server-folders.flosync";
    public const string ReportFolderName = "empty-files";

    /// <summary>
    /// One machine's declared content per share, in sorted order so the same folder set
    /// always gives the same content.
    /// </summary>
    public static byte[] SerializeServerList(ServerFolderList l)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive, and the using blocks must end before ToArray so
        // the writer and the GZip trailer are flushed.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var w = new Utf8JsonWriter(gz))
        {
            w.WriteStartObject();
            w.WriteNumber("version", 1);
            w.WriteString("deviceId", l.DeviceId);
            w.WriteString("machine", l.Machine);
            w.WriteString("updatedUtc", l.UpdatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            w.WriteStartArray("shares");
            foreach (var s in l.Shares.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                w.WriteStartObject();
                w.WriteString("name", s.Name);
                w.WriteBoolean("complete", s.Complete);
                w.WriteStartArray("folders");
                // Folders are sorted so the same set always yields the same bytes.
                foreach (var f in s.Folders.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) w.WriteStringValue(f);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    public static string KeyOf(IReadOnlyList<ServerShareFolders> shares)
    {
        using var sha = SHA256.Create();
        var sb = new StringBuilder();
        foreach (var s in shares.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The '+' or '-' puts completeness into the key, so a list that becomes complete
            // counts as a change even if its folders stay the same.
            sb.Append(s.Name.ToUpperInvariant()).Append(s.Complete ? '+' : '-').Append('\n');
            // Folders are upper-cased before an ordinal sort, so they match the case-insensitive
            // set: "a\B" and "A\b" give one key.
            foreach (var f in s.Folders.Select(x => x.ToUpperInvariant()).OrderBy(x => x, StringComparer.Ordinal)) sb.Append(f).Append('\n');
        }
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}

/// <summary>
/// <see cref="IFolderTree"/> over a materialized list of folder paths, for paths that
/// already live in memory.
/// </summary>
public sealed class MemoryFolderTree : IFolderTree
{
    private readonly Dictionary<string, SortedSet<string>> _children = new(StringComparer.OrdinalIgnoreCase);

    public MemoryFolderTree(IEnumerable<string> folders)
    {
        foreach (var p in folders)
        {
            var path = FloSyncAccess.CanonPath(p);
            if (path.Length == 0) continue;
            var at = "";
            foreach (var part in path.Split('\\'))
            {
                if (!_children.TryGetValue(at, out var kids)) _children[at] = kids = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each prefix records its next component, so "A\B" registers "A" under the root
                // and "B" under "A". Sorted sets keep Children in order.
                kids.Add(part);
                at = at.Length == 0 ? part : at + @"\" + part;
            }
        }
    }

    public IReadOnlyList<string> Children(string relativePath) =>
        _children.TryGetValue(FloSyncAccess.CanonPath(relativePath), out var kids) ? kids.ToList() : new List<string>();
}
