using System.IO;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// "Fetch on a new device": the request travels through the cloud as small files in the account's shared
/// folder, one pair per target device: fetch-{deviceId}.json (the signed request) and
/// fetch-status-{deviceId}.json (the target's answer). Every name is derived from a validated device id;
/// nothing else reaches the filesystem.
/// </summary>
public static class CloudFetchSignInStore
{
    /// <summary>
    /// Both patterns pin the whole name, so names like fetch-X.json.tmp or a lower-case id never
    /// match, and the status file never matches the request pattern because "status-" breaks the
    /// seven-character groups.
    /// </summary>
    private static readonly Regex Name = new("^fetch-(([A-Z2-7]{7}-){7}[A-Z2-7]{7})\\.json$",
        RegexOptions.CultureInvariant);
    private static readonly Regex StatusName =
        new("^fetch-status-(([A-Z2-7]{7}-){7}[A-Z2-7]{7})\\.json$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null, blank or malformed ids give null, and every path builder below returns null in turn,
    /// so a bad id never becomes a file name.
    /// </summary>
    private static string? Id(string deviceId)
    {
        // Trimming and upper-casing first let a lower-case or padded id still resolve to the same
        // upper-case file name.
        var id = deviceId?.Trim().ToUpperInvariant();
        return FloSyncRegistry.IsValidDeviceId(id) ? id : null;
    }

    /// <summary>
    /// Accepts request and status names alike; temp files and other names in the shared folder are
    /// rejected.
    /// </summary>
    public static bool IsFetchFileName(string? name) =>
        name is not null && (Name.IsMatch(name) || StatusName.IsMatch(name));

    public static string? FileName(string deviceId) =>
        Id(deviceId) is { } id ? "fetch-" + id + ".json" : null;

    public static string? StatusFileName(string deviceId) =>
        Id(deviceId) is { } id ? "fetch-status-" + id + ".json" : null;

    public static string? FileFor(string memberFolder, string deviceId)
    {
        var name = FileName(deviceId);
        if (name is null)
            return null;
        var p = Path.Combine(memberFolder, name);
        // A second check after building the path: the file must land inside the member folder and
        // the name must still match the pattern, else null.
        return CloudMemberStore.IsInsideFolder(p, memberFolder) && Name.IsMatch(name) ? p : null;
    }

    public static string? StatusFileFor(string memberFolder, string deviceId)
    {
        var name = StatusFileName(deviceId);
        if (name is null)
            return null;
        var p = Path.Combine(memberFolder, name);
        return CloudMemberStore.IsInsideFolder(p, memberFolder) && StatusName.IsMatch(name) ? p : null;
    }

    /// <summary>Temp + atomic rename; the bytes are stored VERBATIM (the status compare is on exact text).</summary>
    public static void Write(string memberFolder, string deviceId, string json)
    {
        // An invalid device id also lands here, since FileFor gives null for it as well as for a
        // path outside the folder.
        var path = FileFor(memberFolder, deviceId)
            ?? throw new InvalidOperationException("fetch sign-in file outside the cloud folder");
        Directory.CreateDirectory(memberFolder);
        // Written beside the target, so a reader in the shared folder sees either the old file or
        // the whole new one, never a partial write.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The exact local bytes, or null — never throws.</summary>
    public static string? Read(string memberFolder, string deviceId)
    {
        try
        {
            var path = FileFor(memberFolder, deviceId);
            return path is not null && File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Best-effort; true iff a file was removed. Never throws.</summary>
    public static bool Delete(string memberFolder, string deviceId)
    {
        try
        {
            var path = FileFor(memberFolder, deviceId);
            if (path is null || !File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The device ids with a request file in the shared folder; empty when the folder is missing or
    /// cannot be read. Never throws.
    /// </summary>
    public static List<string> Waiting(string memberFolder)
    {
        var ids = new List<string>();
        try
        {
            if (!Directory.Exists(memberFolder))
                return ids;
            // The wildcard also matches fetch-status-*.json; the Name match drops those, so only
            // request ids are listed.
            foreach (var path in Directory.EnumerateFiles(memberFolder, "fetch-*.json"))
            {
                var m = Name.Match(Path.GetFileName(path));
                if (m.Success)
                    ids.Add(m.Groups[1].Value);
            }
        }
        catch
        {
        }
        // Any failure part-way through returns the ids collected so far, which may be a partial
        // list.
        return ids;
    }

    /// <summary>The target's answer, parsed by the same parser as cloud statuses
    /// (CloudHandoverStatusStore); null on a missing, unreadable or rejected file. Never throws.</summary>
    public static HandoverStatus? ReadStatus(string memberFolder, string deviceId)
    {
        try
        {
            var path = StatusFileFor(memberFolder, deviceId);
            return path is not null && File.Exists(path)
                ? CloudHandoverStatusStore.Parse(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Throws on an invalid device id, unlike the reading and deleting methods.
    /// </summary>
    public static void WriteStatus(string memberFolder, HandoverStatus s)
    {
        var path = StatusFileFor(memberFolder, s.DeviceId)
            ?? throw new InvalidOperationException("fetch status file outside the cloud folder");
        Directory.CreateDirectory(memberFolder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, CloudHandoverStatusStore.Serialize(s));
        File.Move(tmp, path, overwrite: true);
    }

    public static void DeleteStatus(string memberFolder, string deviceId)
    {
        try
        {
            var path = StatusFileFor(memberFolder, deviceId);
            if (path is not null && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
