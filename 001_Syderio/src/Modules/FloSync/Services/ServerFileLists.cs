using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// The RECEIVING server's complete list of what it holds for one folder, kept in
/// the sync's own status folder. It is what a retiring device checks before
/// emptying its copy -- and it is read from there only when the device can't
/// reach the server.
///
/// WHY WE KEEP SENDING IT. The takeover list goes to the cloud, and the cloud
/// also receives a LIVE index from the same device, and the live one overwrites
/// it. So by the time a device is retiring it holds a live index instead of a
/// takeover list, a 200 MB slice no longer looks complete, and cleanup is refused
/// FOREVER -- the queue empties, devices report done, and nothing is ever cleaned.
///
/// So, as Resilio Sync does (Flo-Sync-Internals.md section 4): once a device is
/// holding a COMPLETE list it keeps sending that list, and throttles it to once
/// every few hours when nothing changed. It also goes on its own power-up, because
/// a device that sits idle by design has no other reason to ask.
///
/// Written to the status folder, never the synced folder -- a user's drop folder
/// is not the application's storage. The file is Syderio's format, gzip JSON with
/// an extension of its own, so it is never mistaken for a data file.
public static class ServerFileLists
{
    /// <summary>
    /// File name inside the status folder; the extension keeps it from being taken for a synced
    /// data file.
    /// </summary>
    public const string FileName = "server-files.flosync";

    /// The cloud client allows [StringLength(2_000_000)] on FileList.Content, and
    /// the transfer service will not read a larger request body. So the store
    /// refuses to build one it could not also send.
    public const int MaxFiles = 2_000_000;
    /// <summary>
    /// Cap on the decompressed size and on the file read from disk, so a small gzip that expands
    /// hugely is refused before it is parsed.
    /// </summary>
    const long MaxBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Writes gzip JSON with a version field, a header and one [path, size, modified-ms] array per
    /// file, sorted by path, so the same list always gives the same bytes.
    /// </summary>
    public static byte[] Serialize(ServerFileList l)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed; the inner
        // using block must close before ToArray, or the gzip trailer is missing.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var w = new Utf8JsonWriter(gz))
        {
            w.WriteStartObject();
            w.WriteNumber("version", 1);
            w.WriteString("folderId", l.FolderId);
            w.WriteString("deviceId", l.DeviceId);
            w.WriteString("phase", l.Phase.ToString());
            w.WriteString("takenUtc", l.TakenUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            w.WriteBoolean("complete", l.Complete);
            w.WriteNumber("count", l.Files.Count);
            w.WriteStartArray("files");
            // Sorted case-insensitively to match the dictionary's comparer, so the order does not
            // depend on how the dictionary was filled.
            foreach (var f in l.Files.Values.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            {
                w.WriteStartArray();
                w.WriteStringValue(f.Path);
                w.WriteNumberValue(f.Size);
                // ModifiedUtc is treated as UTC whatever its Kind and stored as Unix milliseconds,
                // so any tick finer than a millisecond is lost on the round trip.
                w.WriteNumberValue(new DateTimeOffset(DateTime.SpecifyKind(f.ModifiedUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds());
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Returns null on any malformed, oversized, wrong-version or inconsistent input instead of
    /// throwing; a null list means there is nothing to protect with.
    /// </summary>
    public static ServerFileList? Parse(byte[] data)
    {
        try
        {
            using var raw = new MemoryStream(data);
            using var gz = new GZipStream(raw, CompressionMode.Decompress);
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            int n;
            // Decompresses in chunks and stops once MaxBytes is passed, so a decompression bomb is
            // never held whole in memory.
            while ((n = gz.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > MaxBytes) return null;
            }
            ms.Position = 0;
            using var doc = JsonDocument.Parse(ms);
            var r = doc.RootElement;
            if (r.GetProperty("version").GetInt32() != 1) return null;

            var folderId = r.GetProperty("folderId").GetString() ?? "";
            // The device id is trimmed and upper-cased before validation, the same form FromDisk
            // stores.
            var deviceId = (r.GetProperty("deviceId").GetString() ?? "").Trim().ToUpperInvariant();
            if (FloSyncFolders.ValidateId(folderId) != null || !FloSyncRegistry.IsValidDeviceId(deviceId))
                return null;
            if (!Enum.TryParse<TakeoverPhase>(r.GetProperty("phase").GetString(), out var phase)) return null;
            // A timestamp with no offset is read as UTC and the result is kept in UTC.
            if (!DateTime.TryParse(r.GetProperty("takenUtc").GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var taken))
                return null;

            var complete = r.GetProperty("complete").GetBoolean();
            var count = r.GetProperty("count").GetInt32();
            var files = new Dictionary<string, ServerFileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in r.GetProperty("files").EnumerateArray())
            {
                var text = row[0].GetString();
                // One bad or escaping path rejects the whole list rather than dropping that row.
                if (string.IsNullOrEmpty(text) || NormalizeRel(text) is not { } rel) return null;
                var size = row[1].GetInt64();
                var modMs = row[2].GetInt64();
                if (size < 0) return null;
                // A duplicate path under case-insensitive comparison overwrites the earlier row,
                // so the count check below then fails.
                files[rel] = new ServerFileEntry(rel, size, DateTimeOffset.FromUnixTimeMilliseconds(modMs).UtcDateTime);
            }
            // count is the writer's own file count; any mismatch, including duplicate paths,
            // rejects the list.
            if (files.Count != count) return null;   // truncated or tampered

            return new ServerFileList(folderId, deviceId, phase,
                DateTime.SpecifyKind(taken, DateTimeKind.Utc), complete, files);
        }
        catch { return null; }
    }

    public static ServerFileList? Read(string statusFolder)
        => Read(statusFolder, FileName);

    public static ServerFileList? Read(string statusFolder, string fileName)
    {
        if (string.IsNullOrEmpty(statusFolder)) return null;
        try
        {
            var p = Path.Combine(statusFolder, fileName);
            // Missing or oversized files give null before any read; the share flags let a
            // concurrent writer or the rename in Write proceed.
            if (!File.Exists(p) || new FileInfo(p).Length > MaxBytes) return null;
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return Parse(ms.ToArray());
        }
        catch { return null; }
    }

    public static void Write(string statusFolder, ServerFileList l)
        => Write(statusFolder, l, FileName);

    public static void Write(string statusFolder, ServerFileList l, string fileName)
    {
        Directory.CreateDirectory(statusFolder);
        var path = Path.Combine(statusFolder, fileName);
        // Write-then-rename: a crash never leaves a half-written file that would
        // be read back as a truncated list and protect the wrong copy.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Serialize(l));
        // The move replaces the existing file in one step; a stray .tmp from an earlier crash is
        // simply overwritten next time.
        File.Move(tmp, path, overwrite: true);
    }

    /// Rebuild the list from what is actually on disk, for a retire that runs
    /// with no usable file (first boot after the feature, cleared status folder).
    /// Skips service folders and links, as StaleCopyPlanner does.
    public static ServerFileList? FromDisk(string folderId, string deviceId, TakeoverPhase phase,
        string root, DateTime nowUtc)
    {
        // Complete is set to true only because the walk below read every directory; any unreadable
        // directory returns null instead of a partial list.
        if (!Directory.Exists(root)) return null;
        var files = new Dictionary<string, ServerFileEntry>(StringComparer.OrdinalIgnoreCase);
        // A trailing backslash is added so "C:\A" does not prefix-match "C:\AB".
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = new DirectoryInfo(stack.Pop());
            FileSystemInfo[] entries;
            try { entries = d.GetFileSystemInfos(); } catch { return null; }
            foreach (var e in entries)
            {
                if (e is DirectoryInfo sub)
                {
                    if (!StaleCopyPlanner.IsServiceFolder(sub.Name) &&
                        (sub.Attributes & FileAttributes.ReparsePoint) == 0)
                        stack.Push(sub.FullName);
                }
                else if (e is FileInfo f)
                {
                    // Stops at MaxFiles, the most a list can hold and still be sent.
                    if (files.Count >= MaxFiles) return null;   // too big to describe
                    var rel = f.FullName.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                        ? f.FullName.Substring(rootFull.Length) : f.Name;
                    files[rel] = new ServerFileEntry(rel, f.Length, f.LastWriteTimeUtc);
                }
            }
        }
        return new ServerFileList(folderId, deviceId.ToUpperInvariant(), phase, nowUtc,
            true, files);
    }

    /// Normalize to the plan's relative-path form (backslashes, no leading/trailing
    /// separator) and refuse anything that escapes the root.
    public static string? NormalizeRel(string path)
    {
        var r = path.Replace('/', '\\').Trim('\\');
        // Rooted paths, drive letters and colons (alternate data streams) are refused; "a//b" and
        // "a/./b" fail the next check.
        if (r.Length == 0 || Path.IsPathRooted(r) || r.Contains(':')) return null;
        if (r.Split('\\').Any(s => s.Length == 0 || s == "." || s == "..")) return null;
        return r;
    }

    /// Re-send cadence once a device has a complete list (Flo-Sync-Internals
    /// section 4: "once every few hours"; 500k files must not go every
    /// heartbeat). Also on load.
    public static readonly TimeSpan WriteEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// Oldest a stored list may be before it is no longer used; the check happens in callers.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
}
