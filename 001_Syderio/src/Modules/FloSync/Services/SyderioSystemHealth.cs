namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Health rule: warns about other computers still on a release older than the one Syderio
/// System needs. Reported only while Enabled is set.
/// </summary>
public static class SyderioSystemHealth
{
    public const string Code = "not-on-system-release";

    public static bool Enabled { get; set; }

    public static string TextFor(string kind)
    {
        // Any kind that does not normalize to "server" is held to the desktop release.
        var server = FloSyncAppKinds.Normalize(kind) == "server";
        // These numbers repeat MinimumServerVersion and MinimumDesktopVersion in the layout;
        // changing one without the other makes the warning name a release the check does not use.
        return $"Not on {FloSyncAppKinds.ProgramName(kind)} {(server ? "1.0.42" : "4.0.39")} yet: " +
               "Syderio's own files cannot move out of General until it is";
    }

    public static IEnumerable<(string deviceId, HealthIssue issue)> NotOnSystemRelease(HealthContext c)
        => Enabled ? Find(c) : [];

    /// <summary>Every other computer behind the minimum release, whether or not Enabled is set.</summary>
    public static IEnumerable<(string deviceId, HealthIssue issue)> Find(HealthContext c)
    {
        foreach (var computer in ComputerHealthRules.Computers(c.Snapshot, c.NowUtc))
        {
            // This computer is never reported, only the others in the snapshot.
            if (computer.IsThisPc) continue;
            var kind = FloSyncAppKinds.Of(computer);
            // An unknown or unreadable version counts as behind, so such computers are always
            // warned about.
            if (!SyderioSystemLayout.IsBehind(kind, computer.AppVersion)) continue;
            yield return (computer.DeviceId,
                new HealthIssue(Code, TextFor(kind), null, HealthSeverity.Warning));
        }
    }

    /// <summary>
    /// Names of the other computers behind the minimum release, each with its version, sorted.
    /// </summary>
    public static IReadOnlyList<string> BlockingNames(FloSyncSnapshot? s, DateTime nowUtc)
    {
        var names = new List<string>();
        // A null snapshot gives an empty list rather than blocking.
        if (s is null) return names;

        foreach (var computer in ComputerHealthRules.Computers(s, nowUtc))
        {
            if (computer.IsThisPc ||
                !SyderioSystemLayout.IsBehind(FloSyncAppKinds.Of(computer), computer.AppVersion)) continue;
            // The shown version is the normalized one, or "version unknown" when it can't be read.
            names.Add($"{computer.Name} ({FloSyncAppVersion.Normalize(computer.AppVersion) ?? "version unknown"})");
        }

        // Sorting without case keeps the list stable from one snapshot to the next.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }
}
