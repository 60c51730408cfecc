namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Per-folder marker written while a "Delete everywhere" of files in that folder is being done, so sync
/// of the folder waits until it is cleared.
/// </summary>
public static class CloudDeleteBlock
{
    public const string MarkerName = "delete-everywhere.pending";

    /// <summary>The wait message shown while the marker exists.</summary>
    public const string WaitingText = "a \"Delete everywhere\" of files in this folder is being done";

    public static string MarkerIn(string workdir) => Path.Combine(workdir, MarkerName);

    /// <summary>True while the marker exists; false when it cannot be checked.</summary>
    public static bool IsBlocked(string workdir)
    {
        try
        {
            // A failed check reports not blocked, so sync goes ahead rather than waiting forever.
            return File.Exists(MarkerIn(workdir));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Writes the marker with the request id and the UTC time.</summary>
    public static void Set(string workdir, string requestId)
    {
        Directory.CreateDirectory(workdir);
        // Overwrites any existing marker; the second line is the UTC time in round-trip "o"
        // format.
        File.WriteAllText(MarkerIn(workdir), requestId + "\n" + DateTime.UtcNow.ToString("o"));
    }

    /// <summary>Best-effort removal of the marker; never throws.</summary>
    public static void Clear(string workdir)
    {
        try
        {
            // File.Delete does not throw on a missing file, so clearing twice does no harm.
            File.Delete(MarkerIn(workdir));
        }
        catch
        {
        }
    }
}
