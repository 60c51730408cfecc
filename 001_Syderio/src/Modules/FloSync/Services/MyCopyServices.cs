using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

// The "My copy" folder kind. Two pieces stand by themselves:
//
//   MyCopyFiles   — one file, read once, verified, written in place; plus the helpers that
//                   find and name copies set aside in the holding folder.
//
//   MyCopyJournal — the per-run record that survives a close: which files are already in
//                   their new place and which are not yet.
public sealed record MyCopyServerFile(string Rel, long Size, DateTime ModifiedUtc, string BlocksHash);

/// <summary>
/// Sha256 is empty whenever Ok is false. Reason is empty whenever Ok is true.
/// </summary>
public sealed record CopyCheck(bool Ok, string Sha256, long Size, string Reason);

public static class MyCopyFiles
{
    // One pass over the file: read, hash, and (in the same pass) write.
    public const int Buffer = 1024 * 1024;

    // The name the copy is written under while it is kept right: "~flocopy-", a random tag,
    // ".tmp". Random, so two runs never pick the same name.
    public static string TempNameBeside(string finalPath) =>
        Path.Combine(
            Path.GetDirectoryName(finalPath) ?? "",
            "~flocopy-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");

    // Copy one file to the target and prove it: the source is hashed while the copy is written,
    // the finished copy is read back and hashed again, and its size must be the source's size.
    // A source that changed while it was read is never a good copy.
    public static CopyCheck CopyVerified(string src, string dst, CancellationToken ct)
    {
        // This flips to true only once both streams are open. CreateNew throws if the target
        // already exists, so the catch blocks below never delete a file this call did not create.
        var wrote = false;
        try
        {
            var info = new FileInfo(src);
            var size = info.Length;
            var stamp = info.LastWriteTimeUtc;
            var created = info.CreationTimeUtc;
            string sourceHash;

            using (var reader = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read,
                Buffer, FileOptions.SequentialScan))
            using (var writer = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                Buffer, FileOptions.WriteThrough))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Both streams and the hash are open here, so from this point on a failure leaves
                // a partial target behind that has to be discarded.
                wrote = true;
                var buffer = new byte[Buffer];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked once per chunk, so a stop takes effect within one
                    // buffer (1 MiB) of data.
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                    writer.Write(buffer, 0, read);
                }

                // Flush(true) asks the OS to write through to the device before the copy is read
                // back, so the read-back hash is taken from what was stored.
                writer.Flush(true);
                sourceHash = Convert.ToHexString(sha.GetHashAndReset());
            }

            // Changed while it was being read? Then it never was a good copy.
            var now = new FileInfo(src);
            // This compares against the length and write time captured before the reader opened. A
            // change that keeps both the same is not caught here, but the hash on the copy only
            // proves the copy matches the bytes that were read.
            if (now.Length != size || now.LastWriteTimeUtc != stamp)
            {
                Discard(dst);
                return new CopyCheck(false, "", size, "it changed while it was copied");
            }

            // Prove the write: read the finished copy back and hash it.
            string copyHash;
            using (var again = new FileStream(dst, FileMode.Open, FileAccess.Read, FileShare.Read,
                Buffer, FileOptions.SequentialScan))
            {
                // The copy is read back through a fresh stream rather than reusing the writer's
                // data.
                copyHash = Convert.ToHexString(SHA256.HashData(again));
            }
            if (!string.Equals(copyHash, sourceHash, StringComparison.Ordinal)
                || new FileInfo(dst).Length != size)
            {
                Discard(dst);
                return new CopyCheck(false, "", size, "the copy did not match");
            }

            // The copy keeps the source's creation and write times.
            File.SetCreationTimeUtc(dst, created);
            // Write time is set last, because setting the creation time could itself update the
            // write time on some file systems.
            File.SetLastWriteTimeUtc(dst, stamp);
            return new CopyCheck(true, sourceHash, size, "");
        }
        catch (OperationCanceledException)
        {
            // A stop is not a diagnosis: the half-finished file goes (wrote=false means the
            // target was never created), and the stop propagates.
            if (wrote) Discard(dst);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            if (wrote) Discard(dst);
            // Size is reported as 0 here because the failure may come before the source length was
            // read.
            return new CopyCheck(false, "", 0, "it cannot be read or written (" + Short(ex) + ")");
        }
        catch (IOException ex)
        {
            if (wrote) Discard(dst);
            return new CopyCheck(false, "", 0,
                IsNoRoom(ex) ? "there is no room on the disk"
                : "it is open in another program or cannot be copied (" + Short(ex) + ")");
        }
    }

    /// <summary>
    /// Deletion errors are swallowed so that a cleanup failure never hides the real outcome of the
    /// copy.
    /// </summary>
    private static void Discard(string path)
    {
        // Clear the attributes first so a read-only or hidden leftover can still be deleted.
        try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
        catch { /* an abandoned temp file is found and removed next time */ }
    }

    private static bool IsNoRoom(IOException ex)
    {
        // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL, without dragging in Win32 here.
        var code = ex.HResult & 0xFFFF;
        // These are the low 16 bits of the HResult. 39 and 112 are the Windows disk-full codes
        // named above.
        return code == 39 || code == 112;
    }

    /// <summary>
    /// Messages are cut to 100 characters so a CopyCheck reason stays short.
    /// </summary>
    private static string Short(Exception ex) =>
        ex.Message.Length <= 100 ? ex.Message : ex.Message[..100];

    // Byte-for-byte comparison of two local files, both streamed off disk, never a single flat
    // buffer per file.
    public static bool SameBytes(string a, string b, CancellationToken ct = default)
    {
        try
        {
            var infoA = new FileInfo(a);
            var infoB = new FileInfo(b);
            // A missing file or a size difference decides the result without opening either file.
            if (!infoA.Exists || !infoB.Exists || infoA.Length != infoB.Length) return false;
            // The compared files may still be open elsewhere, so the readers deny nothing.
            var share = FileShare.ReadWrite | FileShare.Delete;
            using var fa = new FileStream(a, FileMode.Open, FileAccess.Read, share, Buffer, FileOptions.SequentialScan);
            using var fb = new FileStream(b, FileMode.Open, FileAccess.Read, share, Buffer, FileOptions.SequentialScan);
            var bufA = new byte[Buffer];
            var bufB = new byte[Buffer];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // ReadAtLeast fills the whole buffer unless the stream ends, so both files advance
                // in equal chunks. A plain Read can return short counts that differ between the
                // two streams even when the bytes are equal.
                var ra = fa.ReadAtLeast(bufA, bufA.Length, throwOnEndOfStream: false);
                var rb = fb.ReadAtLeast(bufB, bufB.Length, throwOnEndOfStream: false);
                // Equal lengths were checked up front, so unequal counts here mean one file
                // changed size while being read.
                if (ra != rb) return false;
                // Both streams are at end with every earlier chunk equal, so the files are
                // identical. Two empty files return true on the first pass.
                if (ra == 0) return true;
                if (!bufA.AsSpan(0, ra).SequenceEqual(bufB.AsSpan(0, rb))) return false;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // An unreadable file (share conflict, perms) is "not provably the same".
            return false;
        }
    }

    // Finds the first copy already set aside for this file: in any day folder of the holding
    // root, at the path HoldingTarget would compute for it or under any " (n)" collision suffix
    // of it, whose bytes are exactly the source's (not merely same-name or same-size).
    public static string FindHeld(string holdingRoot, string rel, string source, CancellationToken ct = default)
    {
        try
        {
            if (!Directory.Exists(holdingRoot)) return null;
            var relDir = Path.GetDirectoryName(rel) ?? "";
            var leaf = Path.GetFileName(rel);
            var baseName = Path.GetFileNameWithoutExtension(leaf);
            var ext = Path.GetExtension(leaf);
            // HoldingTarget appends " (n)" when a bare name is taken at the same folder + rel.
            var collide = new Regex(
                "^" + Regex.Escape(baseName) + @"( \(\d+\))?" + Regex.Escape(ext) + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Day folders come back in file-system order, so "first" means the first one found,
            // not the oldest or newest.
            foreach (var day in Directory.EnumerateDirectories(holdingRoot))
            {
                var dir = Path.Combine(day, relDir);
                if (!Directory.Exists(dir)) continue;
                // The name match is cheap and runs first, so the byte comparison only runs on
                // likely candidates.
                foreach (var file in Directory.EnumerateFiles(dir))
                    if (collide.IsMatch(Path.GetFileName(file)) && SameBytes(file, source, ct))
                        return file;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* an unreadable holding folder is not "already held" */ }
        return null;
    }

    // Where a set-aside file lands in the holding folder: a folder per local day, then the
    // relative path. A name already taken gets " (2)", " (3)" and so on.
    public static string HoldingTarget(string holdingRoot, DateTime nowUtc, string rel)
    {
        // The folder follows the local calendar day, so a UTC time just before midnight UTC can
        // fall on the next local day east of UTC.
        var day = nowUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var baseName = Path.Combine(holdingRoot, day, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(baseName)!);
        // A directory of the same name also counts as taken, because a file could not be created
        // at that path.
        if (!File.Exists(baseName) && !Directory.Exists(baseName)) return baseName;
        var dir = Path.GetDirectoryName(baseName)!;
        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        // The suffixes tried run from " (2)" through " (9999)". If all are taken, the method
        // throws rather than overwrite anything.
        for (var n = 2; n < 10_000; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("no free name for " + baseName);
    }
}

// One run's record. JSON Lines, one file per run.
// Lines are appended; nothing is ever rewritten in place.
public sealed class MyCopyJournal
{
    private readonly string _file;

    // Under FloSyncStateRoot.
    public static string DefaultFolder =>
        Path.Combine(FloSyncStateRoot.Folder, "my-copy");

    /// <summary>
    /// Nothing is created on disk here. The file appears with the first Append.
    /// </summary>
    public MyCopyJournal(string folder, string id)
    {
        Id = id;
        Folder = folder;
        _file = Path.Combine(folder, id + ".jsonl");
    }

    public string Id { get; }
    public string Folder { get; }
    public string FilePath => _file;
    public bool Exists => File.Exists(_file);

    /// <summary>
    /// Ids start with a UTC stamp (year first, zero-padded), so an ordinal sort of file names sorts
    /// runs by start time. The random suffix keeps two runs started in the same second apart.
    /// </summary>
    public static string NewId() =>
        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-"
        + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Compact output keeps each record on one line, which the JSON Lines format requires.
    /// </summary>
    private static readonly JsonSerializerOptions? Json = new() { WriteIndented = false };
    private readonly object _lock = new();

    // The last byte of a journal can be a torn, newline-less write after a crash. Appending
    // straight after it would merge this entry into that dead fragment's line, so a newline is
    // written first in that case. ReadAll skips unparseable lines.
    public void Append(JsonObject line)
    {
        // The lock only serializes calls on this instance. Two MyCopyJournal objects for the same
        // id each hold their own lock.
        lock (_lock)
        {
            Directory.CreateDirectory(this.Folder);
            // OpenOrCreate makes the journal file on the first append. FileShare.Read lets a
            // reader such as ReadAll in another instance see the file while it is being written.
            using var stream = new FileStream(_file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            var rewriteLast = false;
            if (stream.Length > 0)
            {
                // This reads only the final byte to decide whether the previous write ended
                // cleanly with a newline.
                stream.Seek(-1, SeekOrigin.End);
                var last = stream.ReadByte();
                rewriteLast = last != '\n';
            }
            stream.Seek(0, SeekOrigin.End);
            var bytes = Encoding.UTF8.GetBytes((rewriteLast ? "\n" : "")
                                             + line.ToJsonString(Json) + "\n");
            stream.Write(bytes);
            // Each line is flushed to the device before returning, so an entry that was appended
            // is still there after a crash.
            stream.Flush(true);
        }
    }

    public IReadOnlyList<JsonObject> ReadAll()
    {
        var result = new List<JsonObject>();
        lock (_lock)
        {
            if (!File.Exists(_file)) return result;
            using var stream = new FileStream(_file, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            foreach (var part in text.Split('\n'))
            {
                // Empty parts come from the trailing newline and from the extra newline written
                // after a torn line.
                if (part.Length == 0) continue;
                // A torn last line (crash mid-write) is not a record of anything.
                try { if (JsonNode.Parse(part) is JsonObject obj) result.Add(obj); }
                catch { /* skip */ }
            }
        }
        return result;
    }

    public void Start(string folderId, string folderName, string oldRoot, string driveRoot, string user, string mode) =>
        Append(new JsonObject { ["t"] = "start", ["id"] = Id, ["folderId"] = folderId,
            ["folder"] = folderName, ["old"] = oldRoot, ["drive"] = driveRoot,
            ["user"] = user, ["mode"] = mode,
            ["utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });

    public void AddFile(string how, string rel, long size,
        string? dest = null, string? hash = null, string? held = null, long ticks = 0)
    {
        var obj = new JsonObject { ["t"] = "file", ["how"] = how, ["rel"] = rel, ["size"] = size };
        if (dest != null) obj["dest"] = dest;
        if (hash != null) obj["hash"] = hash;
        if (held != null) obj["held"] = held;
        // A zero ticks value is left out of the record, not written as 0.
        if (ticks != 0) obj["ticks"] = ticks;
        Append(obj);
    }

    public void Gone(string rel, string to) =>
        Append(new JsonObject { ["t"] = "gone", ["rel"] = rel, ["to"] = to });

    public void Note(string kind, string rel, string text) =>
        Append(new JsonObject { ["t"] = "note", ["kind"] = kind, ["rel"] = rel, ["text"] = text });

    public void End(string state, string message = "") =>
        Append(new JsonObject { ["t"] = "end", ["state"] = state, ["message"] = message,
            ["utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });

    /// <summary>
    /// Only the first "start" line counts. This reads the whole file on every call.
    /// </summary>
    public JsonObject? StartLine() => ReadAll().FirstOrDefault(o => o["t"]?.GetValue<string>() == "start");

    // Runs with no "end" line: what this computer finds at start ("not finished yet").
    public static IReadOnlyList<MyCopyJournal> Unfinished(string folder)
    {
        var result = new List<MyCopyJournal>();
        try
        {
            if (!Directory.Exists(folder)) return result;
            // Ordinal name order gives oldest-first, because the ids begin with the sortable
            // stamp.
            foreach (var file in Directory.EnumerateFiles(folder, "*.jsonl").OrderBy(x => x, StringComparer.Ordinal))
            {
                var journal = new MyCopyJournal(folder, Path.GetFileNameWithoutExtension(file));
                var lines = journal.ReadAll();
                // A journal with no readable line records no run, so it is not listed as
                // unfinished.
                if (lines.Count == 0) continue;
                // One "end" line anywhere marks the run as finished, whatever its state.
                if (lines.Any(o => o["t"]?.GetValue<string>() == "end")) continue;
                result.Add(journal);
            }
        }
        catch { /* a folder that cannot be read has no unfinished runs to name */ }
        return result;
    }

    public static IReadOnlyList<MyCopyJournal> All(string folder)
    {
        var result = new List<MyCopyJournal>();
        try
        {
            if (!Directory.Exists(folder)) return result;
            // Descending ordinal order lists the newest run first.
            foreach (var file in Directory.EnumerateFiles(folder, "*.jsonl").OrderByDescending(x => x, StringComparer.Ordinal))
                result.Add(new MyCopyJournal(folder, Path.GetFileNameWithoutExtension(file)));
        }
        catch { /* nothing there to show */ }
        return result;
    }
}
