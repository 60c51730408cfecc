namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How each cloud's speed limit is written out in a status view: the cloud's
/// name followed by the short form of its limit.
/// </summary>
public static class CloudSpeedLimitText
{
    public static string Line(CloudCopySnapshot c) =>
        c.Name + ": " + (c.SpeedLimit ?? CloudBandwidthLimit.None).ShortText();

    /// <summary>
    /// One line per cloud that is in use and is connected, has members, is
    /// allocated or has a limit on it, in the order given. Empty when there is
    /// none.
    /// </summary>
    public static IReadOnlyList<string> Lines(IEnumerable<CloudCopySnapshot> clouds) =>
        (clouds ?? Enumerable.Empty<CloudCopySnapshot>())
        .Where(c => c.State != CloudCopyState.NotInstalled
                 && (c.Connected || c.Members > 0 || c.Allocated || (c.SpeedLimit?.IsLimited ?? false)))
        .Select(Line)
        .ToList();

    /// <summary>
    /// A heading followed by the lines from <see cref="Lines"/>, or
    /// <c>null</c> when there are none.
    /// </summary>
    public static string? Block(IEnumerable<CloudCopySnapshot>? clouds)
    {
        // Lines turns a null sequence into an empty one, so a null input gives null here.
        var lines = Lines(clouds!);
        return lines.Count == 0
            ? null
            : "Cloud speed limits:" + Environment.NewLine +
              string.Join(Environment.NewLine, lines);
    }
}
