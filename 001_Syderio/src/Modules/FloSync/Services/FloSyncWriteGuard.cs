namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The single chokepoint every write to a Resilio folder passes. The window sets
/// <see cref="Refuse" />; until then nothing is refused.
/// </summary>
public static class FloSyncWriteGuard
{
    /// <summary>
    /// Returns the reason this write must be refused (the reason names the folder), or null to
    /// allow it.
    /// </summary>
    public static Func<string, string?>? Refuse { get; set; }

    /// <summary>The reason from <see cref="Refuse" />, or null; a failing callback counts as a refusal.</summary>
    public static string? ReasonFor(string folder)
    {
        // An empty or blank folder is never refused, and the callback never sees it.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        // The callback is read once into a local, so setting Refuse on another thread cannot make
        // the null check and the call see different callbacks.
        var refuse = Refuse;
        if (refuse is null)
        {
            return null;
        }
        try
        {
            // A null from the callback allows the write, and any string refuses it.
            return refuse(folder);
        }
        catch (Exception ex)
        {
            // a broken policy callback must not open the folder boundary it exists to protect
            return "the write guard failed: " + ex.Message;
        }
    }

    /// <summary>Throws when the write is refused; the reason names the folder.</summary>
    public static void ThrowIfRefused(string folder)
    {
        var reason = ReasonFor(folder);
        if (reason is not null)
        {
            throw new InvalidOperationException("FloSync write guard: " + reason);
        }
    }
}
