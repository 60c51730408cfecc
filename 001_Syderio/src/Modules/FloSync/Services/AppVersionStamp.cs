using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What this machine's installation most plainly is — its software version and which
/// program it is — recorded once, the first time the service wakes after that installation is
/// the one running, so the admin portal can say "this server has been the one you see since &lt;date&gt;".
/// </summary>
/// <remarks>
/// <para><b>Decided once per fact, not once per process.</b> The stamp is keyed by BOTH
/// the version and the kind. Equal versions are NOT equal products, so the version alone cannot
/// say which program answered; keying on the kind alone would instead forget the date on every
/// update of the SAME program. So: same version AND same kind keeps its date; any change of
/// either starts the clock at once.</para>
///
/// <para><b>A clock that has moved backwards is not believed.</b> A stamped time ahead of now
/// starts a new stamp.</para>
/// </remarks>
public static class AppVersionStamp
{
    public const string FileName = "app-version.json";

    /// <summary>The per-installation folder the file lives in, or null when there is no knowable one.</summary>
    public static string? FileFor(FloSyncSite site) => site.AccessStateFolder is null
        ? null
        : Path.Combine(site.AccessStateFolder, FileName);

    /// <summary>
    /// The kind is written as null when it is unknown, and Parse tolerates that.
    /// </summary>
    public static string Serialize(Stamp stamp) => new JsonObject
    {
        ["version"] = stamp.Version,
        ["kind"] = stamp.Kind,
        ["sinceUtc"] = stamp.SinceUtc.ToUniversalTime().ToString("o"),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Null on anything that is not a well-formed stamp, so a corrupt file is simply replaced.</summary>
    public static Stamp? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject node)
            {
                return null;
            }

            var version = FloSyncAppVersion.Normalize(node["version"]?.GetValue<string>());
            if (version is null)
            {
                return null;
            }

            // A time without an offset is taken as UTC, and one with an offset is converted to
            // UTC.
            if (!DateTime.TryParse(
                node["sinceUtc"]?.GetValue<string>(),
                null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var since))
            {
                return null;
            }

            // Only a bad kind is caught here, so a file with a good version and date but an
            // unreadable kind still keeps its date, with the kind unknown.
            string? kind = null;
            try
            {
                kind = FloSyncAppKinds.Normalize(node["kind"]?.GetValue<string>());
            }
            catch
            {
                // A reader that no longer understands the key keeps the date and learns the kind.
            }

            return new Stamp(version, kind, DateTime.SpecifyKind(since, DateTimeKind.Utc));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The stamp this installation should carry, given what it carried before. Pure so the
    /// decision can be pinned by a test without touching a disk.
    /// </summary>
    public static Stamp Decide(Stamp? stored, string version, string? kind, DateTime nowUtc)
    {
        // Ensure may be given a version that does not parse; it is stored as is, but Compare is
        // null for it, so every run starts a new stamp.
        var normalized = FloSyncAppVersion.Normalize(version) ?? version;
        var normalizedKind = FloSyncAppKinds.Normalize(kind);
        // An unknown kind on either side is not counted as a change, so an old file without a kind
        // keeps its date. A stored time later than now is never kept.
        if (stored is not null
            && FloSyncAppVersion.Compare(stored.Version, normalized) == 0
            && (stored.Kind is null || normalizedKind is null || stored.Kind == normalizedKind)
            && stored.SinceUtc <= nowUtc)
        {
            return stored with { Version = normalized, Kind = normalizedKind ?? stored.Kind };
        }

        return new Stamp(normalized, normalizedKind, nowUtc);
    }

    /// <summary>
    /// Reads the stamp, starts a new one when this installation is a different one, and writes
    /// it best-effort. A folder that cannot be written to is not an error — the portal then
    /// simply has nothing to show, which it already did before this existed.
    /// </summary>
    public static DateTime Ensure(string? file, string version, string? kind, DateTime nowUtc)
    {
        Stamp? stored = null;
        try
        {
            if (file is not null && File.Exists(file))
            {
                stored = Parse(File.ReadAllText(file));
            }
        }
        catch
        {
            // Corrupt or momentarily locked: start a new stamp below.
        }

        var decided = Decide(stored, version, kind, nowUtc);
        // Records compare by value, so an unchanged stamp is not rewritten on every start.
        if (file is not null && decided != stored)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Writing to a temporary file and then moving it over the old one means a reader
                // finds either the old file or the new one, never a half-written file.
                var temp = file + ".tmp";
                File.WriteAllText(temp, Serialize(decided));
                File.Move(temp, file, overwrite: true);
            }
            catch
            {
                // Best-effort: a read-only install location leaves the portal without a date.
            }
        }

        // The date is returned even if the write failed, so this run still shows it.
        return decided.SinceUtc;
    }

    public sealed record Stamp(string Version, string? Kind, DateTime SinceUtc);
}
