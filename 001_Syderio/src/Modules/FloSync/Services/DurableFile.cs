using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Writes a file durably. The bytes are flushed with write-through, and the new file is then moved into place over
/// the old one. The temp file is removed if anything goes wrong, so no half-written file is left in place.
/// </summary>
public static class DurableFile
{
    /// <summary>The file mode every durable write uses.</summary>
    public const FileOptions WriteOptions = FileOptions.WriteThrough;

    /// <summary>Test only. It is [ThreadStatic], so parallel tests never use each other's hook.
    /// It fires after every temp file is flushed and before the move.</summary>
    [ThreadStatic]
    public static Action<string, FileOptions>? FlushedForTest;
    /// <summary>Writes `text` durably, in UTF-8 without a BOM by default.
    /// It writes a sibling temp file, flushes it with write-through, and moves it over the destination.
    /// The temp file is deleted if anything failed.
    /// The temp name is unique, so concurrent writes of the same destination never share a temp file.</summary>
    public static void WriteAllTextAtomic(string path, string text, Encoding? encoding = null, string? tmpPath = null)
    {
        var enc = encoding ?? Utf8NoBom;
        // The preamble is added explicitly, so a BOM appears only when the chosen encoding has
        // one.
        WriteAllBytesAtomic(path, Concat(enc.GetPreamble(), enc.GetBytes(text)), tmpPath);
    }

    public static void WriteAllBytesAtomic(string path, byte[] bytes, string? tmpPath = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The eight hex characters from a new GUID keep two concurrent writers from sharing a temp
        // file.
        var tmp = tmpPath ?? (path + ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // No FileShare.Delete on the temp: it is a write target, never a read source.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, WriteOptions))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the move, so the move never exposes
                // a file whose data is still in cache.
                fs.Flush(true);
            }
            FlushedForTest?.Invoke(tmp, WriteOptions);
            // The move happens only after the temp file is closed by the using block, so the move
            // succeeds.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp no longer exists. After a failure, it is removed so
            // no stray file is left beside the destination.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Copies `from` to `to` (a temp file) durably.
    /// The source is opened with full sharing, so a writer touching it during the copy is harmless.
    /// The target is written with write-through, so the bytes are on disk when the file is moved in.</summary>
    public static void CopyToDurable(string from, string tmp)
    {
        using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81_920, WriteOptions))
        {
            src.CopyTo(dst);
            dst.Flush(true);
        }
        FlushedForTest?.Invoke(tmp, WriteOptions);
    }

    /// <summary>True when the file holds nothing but zero bytes, and also for an empty file.
    /// Zero bytes are what an aborted copy leaves behind.
    /// If the file cannot be read, it answers false.</summary>
    public static bool IsBlank(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var buf = new byte[8192];
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                for (var i = 0; i < n; i++) if (buf[i] != 0) return false;
            // Reaching the end means every byte read was zero. An unreadable file instead goes to
            // catch and returns false.
            return true;            // read cleanly to the end and found nothing nonzero (an empty 0-byte file too)
        }
        catch { return false; }
    }

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private static byte[] Concat(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; Buffer.BlockCopy(a, 0, r, 0, a.Length); Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }
}
