namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Process-wide hook the agent reads published control files through. The READS happen inside
/// services that have no natural handle on the agent's config (FloSyncConflictIndex,
/// FloSyncAccess, FloSyncControlFolders), so the one watcher per process is installed here
/// instead of being passed through their constructors. One try/catch around the call keeps a
/// broken observer from ever taking a read path down with it.
/// </summary>
public static class FloSyncControlWatch
{
    /// <summary>
    /// Volatile so an Install on one thread is seen by reads on any other without a lock.
    /// </summary>
    private static volatile ControlWatcher? _current;

    public static ControlWatcher? Current => _current;

    public static void Install(ControlWatcher? watcher) => _current = watcher;

    /// <summary>
    /// One observation, safely. Call AFTER the receive-side guards accepted (or would have
    /// refused) the file, and pass that verdict as <paramref name="accepted"/>.
    /// </summary>
    public static void Observed(string? file, byte[] bytes, string purpose, bool accepted)
    {
        // Copied to a local once, so a concurrent Install cannot swap the watcher between the null
        // check and the call.
        var watcher = _current;
        // A null or empty path is dropped silently; the watcher needs a path to match against the
        // control folder.
        if (watcher == null || string.IsNullOrEmpty(file)) return;
        try { watcher.Observe(file!, bytes, purpose, accepted); }
        catch { /* observation is advisory: it must never break a sync */ }
    }

    /// <summary>Decodes control-file bytes as UTF-8 with any byte-order mark dropped, so a
    /// leading U+FEFF never reaches the parsers (folder ids, access codes).</summary>
    public static string DecodeText(byte[] bytes)
    {
        // The BOM is detected and skipped; without one the bytes decode as UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes, writable: false),
            System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
