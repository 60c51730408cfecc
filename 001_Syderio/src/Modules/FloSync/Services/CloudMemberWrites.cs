namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One-retry recovery for the cloud member file writes. CloudMemberStore.Write is atomic (it
/// writes a .tmp then File.Moves it over the real file), so a rejected write leaves the previous
/// member file intact and there is nothing to back up or restore. Only sharing or access errors
/// are retried once; any other failure is returned immediately. Pure, so it is unit-testable.
/// </summary>
public static class CloudMemberWrites
{
    /// <summary>
    /// Returns null on success or the exception that ended the attempt; it never throws.
    /// </summary>
    public static Exception? TryWrite(Action write, TimeSpan? retryDelay = null, Action? onFirstAttemptFailed = null)
    {
        try
        {
            write();
            return null;
        }
        catch (Exception e) when (!FloSyncLinks.IsSharingOrAccessError(e))
        {
            // Other failures, such as serialization or path errors, would fail again immediately,
            // so they are returned without a retry.
            return e;
        }
        catch (Exception)
        {
            // Sharing/access rejection: retried once below.
        }
        // The callback runs only after a sharing or access failure, before the wait.
        onFirstAttemptFailed?.Invoke();
        // This blocks the calling thread for the delay, so it should not be called on a UI thread.
        Thread.Sleep(retryDelay ?? FloSyncLinks.RetryDelay);
        try
        {
            write();
            return null;
        }
        catch (Exception retry) { return retry; }
    }
}
