using System.IO;

namespace Syderio.Services;

/// <summary>
/// Serializes capture writers sharing one SQLite database by holding an exclusive lock file
/// next to it for as long as the lease is alive.
/// </summary>
internal sealed class ActivityCaptureLease : IDisposable
{
    private readonly string _path;
    private FileStream? _lease;
    private bool _disposed;

    internal ActivityCaptureLease(string databasePath)
    {
        // The lock file sits beside the database, so every writer that resolves the same database
        // path contends for the same lock.
        _path = Path.GetFullPath(databasePath) + ".capture.lock";
    }

    /// <summary>Takes the exclusive shared-capture lease; idempotent while held.</summary>
    internal bool TryAcquire()
    {
        // A disposed lease can never be reacquired; a new instance is needed.
        if (_disposed) return false;
        if (_lease != null) return true;

        try
        {
            // The handle is released by the OS when the owning process exits, so a killed
            // owner does not leave a stale lease behind.
            _lease = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        // Marking disposed before closing the handle stops a later TryAcquire from reopening the
        // lock file.
        _disposed = true;
        _lease?.Dispose();
        _lease = null;
    }
}
