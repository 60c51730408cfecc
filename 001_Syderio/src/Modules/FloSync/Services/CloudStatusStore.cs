/*
 * Persists one JSON status record per cloud provider in a "cloud" folder placed beside a site's
 * registry folder. Write serializes a CloudStatus, stages it in a .tmp file and moves it over the
 * target. Read and Parse turn the file back into a record and return null for anything missing,
 * malformed or out of range. IsInsideFolder guards Write and Delete so that a provider file can
 * only sit directly in the status folder. Timestamps are stored as round-trip ISO 8601 UTC
 * strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed record CloudStatus(CloudProvider Provider, string UploaderMachine, string UploaderUser, DateTime ConnectedUtc, DateTime? LastRunUtc, string LastResult, long Files, long Bytes);

public static class CloudStatusStore
{
    public static string? FolderFor(FloSyncSite site)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder))
            return null;
        // The trailing backslash is trimmed so that the parent of the folder itself is taken:
        // "D:\Reg\Site\" becomes "D:\Reg\Site", whose parent "D:\Reg" gives "D:\Reg\cloud".
        string? parent = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        // GetDirectoryName returns null for a drive root, so a registry folder at a root has no
        // status folder.
        return parent == null ? null : Path.Combine(parent, "cloud");
    }

    public static bool IsInsideFolder(string file, string statusFolder)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(statusFolder))
            return false;
        string full;
        try { full = Path.GetFullPath(file); }
        catch { return false; }
        // A separator is appended so that "C:\x\cloud" does not prefix-match "C:\x\cloudy\a.json".
        string folder = Path.GetFullPath(statusFolder).TrimEnd('\\') + '\\';
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return false;
        // If no further backslash follows the prefix, the file sits directly in the folder and not
        // in a subfolder.
        return full.IndexOf('\\', folder.Length) < 0;
    }

    public static string FileFor(string statusFolder, CloudProvider p) => Path.Combine(statusFolder, CloudProviderInfo.Key(p) + ".json");

    public static string Serialize(CloudStatus s) => JsonSerializer.Serialize(new
    {
        provider = CloudProviderInfo.Key(s.Provider),
        uploaderMachine = s.UploaderMachine,
        uploaderUser = s.UploaderUser,
        connectedUtc = s.ConnectedUtc.ToUniversalTime().ToString("o"),
        lastRunUtc = s.LastRunUtc?.ToUniversalTime().ToString("o"),
        lastResult = s.LastResult,
        files = s.Files,
        bytes = s.Bytes,
    }, new JsonSerializerOptions { WriteIndented = true });

    public static CloudStatus? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            CloudProvider? p = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
            string machine = o["uploaderMachine"]?.GetValue<string>()?.Trim() ?? "";
            string user = o["uploaderUser"]?.GetValue<string>()?.Trim() ?? "";
            // The provider must be known, the machine name must have 1 to 64 characters and the
            // user name at most 128, all counted after trimming.
            if (p == null || machine.Length == 0 || machine.Length > 64 || user.Length > 128) return null;
            if (!TryTime(o["connectedUtc"]?.GetValue<string>(), out DateTime conn)) return null;
            // A missing or unparsable lastRunUtc becomes null, whereas a bad connectedUtc rejects
            // the whole record.
            DateTime? last = TryTime(o["lastRunUtc"]?.GetValue<string>(), out DateTime l) ? l : (DateTime?)null;
            return new CloudStatus(p.Value, machine, user, conn, last,
                o["lastResult"]?.GetValue<string>() ?? "", o["files"]?.GetValue<long>() ?? 0, o["bytes"]?.GetValue<long>() ?? 0);
        }
        catch { return null; }
    }

    private static bool TryTime(string? s, out DateTime t)
    {
        t = default;
        return !string.IsNullOrWhiteSpace(s)
            && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime p)
            && (t = DateTime.SpecifyKind(p, DateTimeKind.Utc)) == t;
    }

    public static CloudStatus? Read(string statusFolder, CloudProvider p)
    {
        try
        {
            string file = FileFor(statusFolder, p);
            if (!File.Exists(file)) return null;
            CloudStatus? s = Parse(File.ReadAllText(file));
            // A file whose provider field disagrees with the provider in its file name is treated
            // as absent.
            return s != null && s.Provider == p ? s : null;
        }
        catch { return null; }
    }

    public static void Write(string statusFolder, CloudStatus s)
    {
        string file = FileFor(statusFolder, s.Provider);
        if (!IsInsideFolder(file, statusFolder))
            throw new InvalidOperationException("status file outside the cloud folder");
        Directory.CreateDirectory(statusFolder);
        string tmp = file + ".tmp";
        // Readers see either the old file or the complete new one, because the content is written
        // to the .tmp file first and then moved over the target.
        File.WriteAllText(tmp, Serialize(s));
        File.Move(tmp, file, overwrite: true);
    }

    public static void Delete(string statusFolder, CloudProvider p)
    {
        string file = FileFor(statusFolder, p);
        if (!IsInsideFolder(file, statusFolder)) return;
        // A missing file or a failed delete is silently ignored.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }
}
