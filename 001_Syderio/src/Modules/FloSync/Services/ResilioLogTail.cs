using System.IO.Compression;

namespace Syderio.Modules.FloSync.Services;

// Reads the tail of sync.log, and after a rotation the rest of the zipped previous log. Resilio
// holds the log open for writing, so it is always read shared and always defensively - an error
// while reading yields whatever was read so far instead of throwing.
public sealed class ResilioLogTail
{
    public const string LogName = "sync.log";
    public const long FirstReadBytes = 2L * 1024 * 1024;    // how much of an existing log the first pass reads
    public const long MaxReadBytes = 32L * 1024 * 1024;     // cap on what one pass will chew through however big the log has grown
    const int HeadBytes = 256;

    readonly string _folder;
    /// <summary>
    /// At most 256 bytes, possibly fewer for a short log.
    /// </summary>
    byte[]? _head;          // first bytes of the log the offsets below refer to, proof the file is still the same one
    /// <summary>
    /// -1 means no pass yet; the first pass then reads only the last 2 MiB.
    /// </summary>
    long _offset = -1;      // where the last pass ended

    // file tag and path → the peer it was blamed on, so the type change that follows can be tied to it
    readonly Dictionary<string, (string Peer, DateTime At)> _recent = new(StringComparer.Ordinal);

    public ResilioLogTail(string folder) => _folder = folder;

    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Resilio Sync");

    // Where the next pass will begin.
    public long Offset => _offset;

    // Shared with everything: Resilio holds this file open for writing.
    static FileStream OpenShared(string file) =>
        new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

    // A short read leaves the tail of the buffer zeroed, and a zero byte inside the "same file?"
    // comparison below would look exactly like a log that had been rewritten. So the head is only
    // ever the bytes that were actually read, at most 256.
    static byte[] ReadHead(Stream s)
    {
        var buf = new byte[HeadBytes];
        int n = 0, r;
        while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;
        return buf[..n];
    }

    static bool SameHead(byte[]? a, byte[] b)
    {
        if (a is null) return false;
        var n = Math.Min(a.Length, b.Length);
        // Compares only the shorter length, so a head that grew from 100 to 256 bytes still counts
        // as the same file; two empty heads never match.
        return n > 0 && a.AsSpan(0, n).SequenceEqual(b.AsSpan(0, n));
    }

    public List<ResilioLogEvent> ReadNew()
    {
        var events = new List<ResilioLogEvent>();
        try
        {
            var path = Path.Combine(_folder, LogName);
            if (!File.Exists(path)) return events;
            using var fs = OpenShared(path);
            var len = fs.Length;

            var head = ReadHead(fs);
            // A shrunken log or changed first bytes means rotation; both need a previous pass to
            // compare against.
            if (_offset >= 0 && (len < _offset || !SameHead(_head, head)))
            {
                // Rotated. Whatever of the old log lies beyond the offset is worth one pass of its own.
                try { events.AddRange(ReadRestOfRotated(_offset, _head)); }
                catch { /* the rest of the old log is lost */ }
                _offset = 0;
            }

            // Past the 32 MiB cap the start jumps forward, e.g. 50 MiB new data reads only the
            // last 32 MiB.
            long start = _offset >= 0 ? _offset : Math.Max(0, len - FirstReadBytes);
            if (len - start > MaxReadBytes) start = len - MaxReadBytes;
            _head = head;
            if (len <= start) { _offset = len; return events; }

            fs.Seek(start, SeekOrigin.Begin);
            // A start chosen by the caps lands mid-line, so the fragment before the first newline
            // is dropped; resuming at the saved offset starts on a line boundary.
            long consumed = ReadLines(fs, len - start, skipFirstPartial: start > 0 && start != _offset, events);
            // Only bytes up to the last newline count, so an unfinished line is read again next
            // pass.
            _offset = start + consumed;
        }
        catch { /* the log is advisory; an unreadable one yields what was read so far */ }
        return events;
    }

    // Up to {count} bytes from the current position, cut back to the last newline, turned into lines.
    // Returns how many bytes of the buffer were consumed.
    long ReadLines(Stream s, long count, bool skipFirstPartial, List<ResilioLogEvent> events)
    {
        var buf = new byte[(int)Math.Min(count, MaxReadBytes)];
        int n = 0, r;
        while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;

        // a line still being written carries none of the events at all; waiting for the newline is free
        int lastNl = Array.LastIndexOf(buf, (byte)'\n', Math.Max(0, n - 1));
        // Nothing is consumed without a newline; the offset stays put.
        if (n == 0 || lastNl < 0) return 0;

        int off = 0;
        if (skipFirstPartial)
        {
            int nl = Array.IndexOf(buf, (byte)'\n', 0, lastNl + 1);
            // With no earlier newline the whole buffer is one fragment and nothing is parsed.
            off = nl < 0 ? lastNl + 1 : nl + 1;
        }
        var text = System.Text.Encoding.UTF8.GetString(buf, off, lastNl + 1 - off);
        events.AddRange(ResilioLogLines.Parse(text.Split('\n'), _recent));
        return lastNl + 1;
    }

    // The end of the previous log, unzipped. Only ever streamed.
    IEnumerable<ResilioLogEvent> ReadRestOfRotated(long offset, byte[]? head)
    {
        var events = new List<ResilioLogEvent>();
        if (head is null) return events;
        // The newest archive by write time is taken as the one just rotated.
        var zip = new DirectoryInfo(_folder).EnumerateFiles("sync.log.*.zip")
                                            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (zip is null) return events;
        using var fs = OpenShared(zip.FullName);
        using var ar = new ZipArchive(fs, ZipArchiveMode.Read);
        var entry = ar.Entries.FirstOrDefault(e => string.Equals(e.Name, LogName, StringComparison.OrdinalIgnoreCase))
                    ?? ar.Entries.FirstOrDefault();
        if (entry is null) return events;
        using var s = entry.Open();
        // Rotation can happen twice between passes. Only take this archive as the old log if its
        // first bytes are the ones that were there; a newer one is a newer archive's business.
        var h = ReadHead(s);
        if (!SameHead(head, h)) return events;
        // Skip what the last pass already read.
        long skip = offset - h.Length;
        var scratch = new byte[81920];
        while (skip > 0)
        {
            int k = s.Read(scratch, 0, (int)Math.Min(scratch.Length, skip));
            // An archive shorter than the old offset has nothing new.
            if (k <= 0) return events;
            skip -= k;
        }
        ReadLines(s, MaxReadBytes, skipFirstPartial: false, events);
        return events;
    }
}
