/*
 * Queues serialized history lines in memory and appends the whole queue to one file per machine
 * and user in the history folder, emptying the queue only after a write succeeds. Append and Flush
 * take the same lock before touching the queue, so concurrent callers write whole batches in turn
 * and a failed batch is retried together with later lines. Failures are reported through the warn
 * callback once, and then not again until a later write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Appends change-history lines for this machine and user to the shared history folder.
/// Lines that cannot be written yet are kept (up to <see cref="MaxPending"/>) and tried again at the next change.
/// </summary>
public sealed class FloSyncHistoryWriter
{
    /// <summary>
    /// Example: with 500 lines waiting, a 501st drops the oldest one.
    /// </summary>
    public const int MaxPending = 500;

    private readonly string _folder;
    private readonly string _file;
    private readonly Action<string> _warn;
    /// <summary>
    /// Set by the first logged failure and cleared by a successful write, so a folder that stays
    /// unreachable produces one warning, not one per change.
    /// </summary>
    private bool _failureLogged;
    private readonly object _lock = new object();
    private readonly List<string> _pending = new List<string>();

    public FloSyncHistoryWriter(string folder, string machine, string user, Action<string> warn = null)
    {
        FloSyncWriteGuard.ThrowIfRefused(folder);
        _folder = folder;
        _warn = warn ?? FloSyncLog.WriteWarn;
        if (!string.IsNullOrWhiteSpace(folder))
        {
            string path = Path.Combine(folder, FloSyncHistory.FileNameFor(machine, user));
            // _file stays null when the folder is blank or the combined path is not allowed.
            // Enabled still reports true for any non-null folder, and such entries queue and then
            // fail at flush.
            _file = FloSyncHistory.IsAllowedFile(path, folder) ? path : null;
        }
    }

    public static FloSyncHistoryWriter ForThisUser(string folder, Action<string> warn = null)
    {
        return new FloSyncHistoryWriter(folder, Environment.MachineName, Environment.UserName, warn);
    }

    public bool Enabled => _folder != null;

    public string Folder => _folder;

    public string File => _file;

    public int PendingCount
    {
        get
        {
            lock (_lock)
            {
                return _pending.Count;
            }
        }
    }

    public bool Append(FloSyncHistoryEntry entry)
    {
        // Without a folder nothing is queued and the entry is lost.
        if (_folder == null)
        {
            return false;
        }

        string line;
        try
        {
            line = FloSyncHistory.Serialize(entry);
        }
        catch (Exception ex)
        {
            // An entry that cannot be serialized is dropped, not queued, so it cannot block later
            // lines.
            LogFailure("a change could not be put into words: " + ex.Message);
            return false;
        }

        lock (_lock)
        {
            _pending.Add(line);
            if (_pending.Count > MaxPending)
            {
                // This warning goes through SafeWarn, not LogFailure, so it repeats every time
                // lines are dropped.
                _pending.RemoveRange(0, _pending.Count - MaxPending);
                SafeWarn("[FloSync] change history: more than " + MaxPending +
                         " changes could not be written, the oldest is no longer kept.");
            }
            // The result tells whether the whole queue, older lines included, reached the file.
            return FlushLocked();
        }
    }

    public bool Flush()
    {
        lock (_lock)
        {
            return FlushLocked();
        }
    }

    private bool FlushLocked()
    {
        if (_pending.Count == 0)
        {
            return true;
        }
        if (_file == null || _folder == null)
        {
            LogFailure("there is no history folder on this computer");
            return false;
        }

        // The guard is checked again on every flush, so a folder refused after construction stops
        // writes while the queue keeps growing.
        string refused = FloSyncWriteGuard.ReasonFor(_folder);
        if (refused != null)
        {
            LogFailure(refused);
            return false;
        }

        var text = new StringBuilder();
        foreach (string line in _pending)
        {
            text.Append(line).Append('\n');
        }
        // Every line ends in '\n' and is encoded as UTF-8 without a byte-order mark, so appended
        // batches never carry a BOM into the middle of the file.
        byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());

        Exception last = null;
        // Up to three tries. Access denied stops at once because waiting would not help; other
        // errors, such as another process holding the file, wait 150 ms and try again.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // ReadWrite is needed to read the last byte. FileShare.Read lets others read the
                // file during the append but not write to it.
                using (var stream = new FileStream(_file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    // If the file does not end in a newline, one is added first so the batch
                    // starts on its own line.
                    if (stream.Length > 0)
                    {
                        stream.Seek(-1, SeekOrigin.End);
                        if (stream.ReadByte() != '\n')
                        {
                            stream.Seek(0, SeekOrigin.End);
                            stream.WriteByte((byte)'\n');
                        }
                    }
                    stream.Seek(0, SeekOrigin.End);
                    stream.Write(bytes, 0, bytes.Length);
                    // Asks the OS to flush to disk before the queue is cleared; any exception
                    // before this point leaves every line queued.
                    stream.Flush(true);
                    _pending.Clear();
                    _failureLogged = false;
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
                break;
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(150);
            }
        }

        // The queue is kept; the message states how many lines wait.
        LogFailure((last?.Message ?? "unknown error") +
                   " (" + _pending.Count +
                   (_pending.Count == 1 ? " change waits" : " changes wait") +
                   ", tried again at the next change)");
        return false;
    }

    private void LogFailure(string why)
    {
        if (_failureLogged)
        {
            return;
        }
        _failureLogged = true;
        SafeWarn("[FloSync] the change history could not be written: " + why);
    }

    private void SafeWarn(string text)
    {
        try
        {
            _warn(text);
        }
        catch
        {
        }
    }
}
