namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// FloSync's own log sink, wired by the host. When nothing is wired, nothing is written.
/// </summary>
public static class FloSyncLog
{
    /// <summary>Writes an info line; null until the host wires it.</summary>
    public static Action<string>? Info { get; set; }

    /// <summary>Writes a warning; null until the host wires it.</summary>
    public static Action<string>? Warn { get; set; }

    /// <summary>An info record. Never throws.</summary>
    internal static void WriteInfo(string message)
    {
        // A failing sink is swallowed so logging can never break the caller.
        try { Info?.Invoke(message); } catch { }
    }

    /// <summary>A warning record. Never throws.</summary>
    internal static void WriteWarn(string message)
    {
        try { Warn?.Invoke(message); } catch { }
    }
}
