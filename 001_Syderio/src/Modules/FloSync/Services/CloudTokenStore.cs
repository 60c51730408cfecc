/*
 * Keeps per-provider cloud credentials and related files in one folder. The token and the drive
 * description pass through Dpapi.Protect and Unprotect with the store's scope flag, while handover
 * markers are plain JSON. After an rclone run, AbsorbRefreshedToken or TakeRunConfigToken pulls
 * the token out of the per-run config via RcloneCommands, merges it with an earlier token through
 * CarryClient and deletes the config files. Writes go through a .tmp file moved over the target,
 * and readers return null instead of throwing when a file is missing or unreadable.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed record CloudDriveInfo(string DriveId, string DriveType);

public sealed class CloudTokenStore
{
    private readonly string _folder;
    /// <summary>
    /// Passed unchanged to every Dpapi call made by this store.
    /// </summary>
    private readonly bool _machineScope;

    public CloudTokenStore(string folder, bool machineScope = false) { _folder = folder; _machineScope = machineScope; }

    public static string DefaultFolder => Path.Combine(FloSyncStateRoot.Folder, "cloud");

    public string Folder => _folder;
    public string TokenPath(CloudProvider p) => Path.Combine(_folder, CloudProviderInfo.Key(p) + ".token");
    public string DrivePath(CloudProvider p) => Path.Combine(_folder, CloudProviderInfo.Key(p) + ".drive");
    public string NoConfigPath => Path.Combine(_folder, "rclone-none.conf");
    public string RunConfigPath(CloudProvider p) => Path.Combine(_folder, "rclone-" + CloudProviderInfo.Key(p) + ".conf");

    /// <summary>
    /// Returns true only when a token was found in the run config and saved; read, parse and save
    /// failures are swallowed and leave it false.
    /// </summary>
    public bool AbsorbRefreshedToken(CloudProvider p)
    {
        bool absorbed = false;
        string run = RunConfigPath(p);
        try
        {
            if (File.Exists(run))
            {
                string? refreshed = RcloneCommands.TokenFromConfigText(File.ReadAllText(run));
                if (refreshed != null)
                {
                    // CarryClient receives the stored token (null when it is missing or
                    // unreadable) and the refreshed one, and its result replaces the stored token.
                    SaveToken(p, RcloneCommands.CarryClient(LoadToken(p), refreshed));
                    absorbed = true;
                }
            }
        }
        catch { }
        // Both config files are deleted whether or not absorption succeeded, with each deletion
        // failure ignored on its own.
        foreach (string f in new[] { run, NoConfigPath })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        return absorbed;
    }

    public bool HasToken(CloudProvider p) => File.Exists(TokenPath(p));

    public void SaveToken(CloudProvider p, string tokenJson) => WriteProtected(TokenPath(p), tokenJson);
    public string? LoadToken(CloudProvider p) => ReadProtected(TokenPath(p));

    public void SaveDrive(CloudProvider p, CloudDriveInfo info) =>
        WriteProtected(DrivePath(p), new JsonObject { ["driveId"] = info.DriveId, ["driveType"] = info.DriveType }.ToJsonString());

    public CloudDriveInfo? LoadDrive(CloudProvider p)
    {
        try
        {
            string? text = ReadProtected(DrivePath(p));
            // A missing, unreadable or non-object drive file all give null.
            if (text == null || JsonNode.Parse(text) is not JsonObject o) return null;
            string? id = o["driveId"]?.GetValue<string>();
            string? type = o["driveType"]?.GetValue<string>();
            // Both fields must be non-empty, or no drive info is returned.
            return string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type) ? null : new CloudDriveInfo(id, type);
        }
        catch { return null; }
    }

    /// <summary>
    /// Performs the same extraction as AbsorbRefreshedToken but hands the merged token back to the
    /// caller instead of saving it; the config files are removed either way.
    /// </summary>
    public string? TakeRunConfigToken(CloudProvider p, string? previousToken = null)
    {
        string run = RunConfigPath(p);
        string? text = null;
        try { if (File.Exists(run)) text = RcloneCommands.TokenFromConfigText(File.ReadAllText(run)); } catch { }
        foreach (string f in new[] { run, NoConfigPath })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        return text == null ? null : RcloneCommands.CarryClient(previousToken, text);
    }

    public string HandoverMarkerPath(CloudProvider p) => Path.Combine(_folder, CloudProviderInfo.Key(p) + ".handover");
    public bool HasHandoverMarker(CloudProvider p) => File.Exists(HandoverMarkerPath(p));

    public void SaveHandoverMarker(CloudProvider p, string handoverId)
    {
        Directory.CreateDirectory(_folder);
        string path = HandoverMarkerPath(p);
        string tmp = path + ".tmp";
        // The marker stores the handover id with the time it was saved.
        File.WriteAllText(tmp, new JsonObject
        {
            ["handoverId"] = handoverId,
            ["savedUtc"] = DateTime.UtcNow.ToString("o"),
        }.ToJsonString());
        File.Move(tmp, path, overwrite: true);
    }

    public string? LoadHandoverId(CloudProvider p) => LoadHandoverMarker(p)?.HandoverId;

    public HandoverMarker? LoadHandoverMarker(CloudProvider p)
    {
        try
        {
            if (!File.Exists(HandoverMarkerPath(p))) return null;
            if (JsonNode.Parse(File.ReadAllText(HandoverMarkerPath(p))) is not JsonObject o) return null;
            string? id = o["handoverId"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id)) return null;
            // A missing or unparsable savedUtc does not reject the marker; the time falls back to
            // DateTime.MinValue converted with ToUniversalTime.
            DateTime when = DateTime.TryParse(o["savedUtc"]?.GetValue<string>(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime t)
                ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : DateTime.MinValue.ToUniversalTime();
            return new HandoverMarker(id, when);
        }
        catch { return null; }
    }

    public void Delete(CloudProvider p)
    {
        // Each file is deleted independently, so one locked or failing file does not stop the
        // others.
        foreach (string f in new[] { TokenPath(p), DrivePath(p), RunConfigPath(p), HandoverMarkerPath(p) })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
    }

    private void WriteProtected(string path, string text)
    {
        Directory.CreateDirectory(_folder);
        string tmp = path + ".tmp";
        // Plain UTF-8 text is passed through Dpapi.Protect before being staged in the .tmp file.
        File.WriteAllBytes(tmp, Dpapi.Protect(Encoding.UTF8.GetBytes(text), _machineScope));
        File.Move(tmp, path, overwrite: true);
    }

    private string? ReadProtected(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Any failure, including one in Dpapi.Unprotect, yields null, so a damaged file looks
            // the same as a missing one.
            return Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(path), _machineScope));
        }
        catch { return null; }
    }
}
