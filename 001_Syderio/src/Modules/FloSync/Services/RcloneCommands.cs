using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The rclone command lines FloSync runs, the environment that defines its one remote
/// ("flocloud", never a remote from anybody's own config), and the readers of what rclone answers.
/// </summary>
public static class RcloneCommands
{
    public const string Remote = "flocloud";
    public const string DefaultFolderName = "FloSync Test";
    public const string ConflictSuffix = "flosync-conflict";
    public const string MarkerName = ".flosync-company";
    public const string VersionsFolderName = ".flosync-versions";

    public static readonly TimeSpan SyncTimeout = TimeSpan.FromHours(3);
    public static readonly TimeSpan FirstSyncTimeout = TimeSpan.FromHours(12);
    public static readonly TimeSpan AuthorizeTimeout = TimeSpan.FromMinutes(5);

    /// <summary>What never travels to the cloud: the sync engine's own files and temporary files.</summary>
    public static IReadOnlyList<string> Excludes { get; } = new[]
    {
        "/.stfolder/**", "/.stversions/**", "/.stignore", "~$*", "*.tmp", "*.rsls",
        "_gsdata_/**", ".sync/**", "*.!sync",
    };

    private static readonly Regex TokenLine = new(@"^\s*token\s*=\s*(?<json>\{.*\})\s*$", RegexOptions.CultureInvariant);

    // ===== Where =====

    /// <summary>A folder's place on the remote: the cloud root, then the folder's name.</summary>
    public static string DestPath(string cloudRoot, string? folderName) =>
        Remote + ":" + cloudRoot.Trim().Trim('/', '\\') + "/" + (string.IsNullOrWhiteSpace(folderName) ? DefaultFolderName : folderName.Trim());

    private static string VersionsPath(string cloudRoot, string? folderName, string stamp) =>
        Remote + ":" + cloudRoot.Trim().Trim('/', '\\') + "/" + VersionsFolderName + "/"
        + (string.IsNullOrWhiteSpace(folderName) ? DefaultFolderName : folderName.Trim()) + "/" + stamp;

    /// <summary>The name of one run's version folder, from the local time it started.</summary>
    public static string VersionStamp(DateTime nowLocal) => nowLocal.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);

    // ===== Command lines =====

    private static List<string> Common(string? bwLimit)
    {
        var args = new List<string>
        {
            "--use-json-log", "--stats", "10s", "--stats-log-level", "NOTICE",
            "--retries", "3", "--low-level-retries", "10",
        };
        if (!string.IsNullOrWhiteSpace(bwLimit)) { args.Add("--bwlimit"); args.Add(bwLimit.Trim()); }
        foreach (var e in Excludes) { args.Add("--exclude"); args.Add(e); }
        return args;
    }

    /// <summary>The two-way sync of a folder, keeping what either side loses in its version folders.</summary>
    public static List<string> BisyncArgs(string localFolder, string workdir, string backupDir1, DateTime nowLocal,
        bool resync, string cloudRoot, CloudProvider provider, bool force, string? folderName, string? bwLimit)
    {
        var args = new List<string>
        {
            "bisync", localFolder, DestPath(cloudRoot, folderName),
            "--workdir", workdir,
            "--backup-dir1", backupDir1,
            "--backup-dir2", VersionsPath(cloudRoot, folderName, VersionStamp(nowLocal)),
            "--conflict-suffix", ConflictSuffix,
            "--create-empty-src-dirs",
        };
        if (resync) args.Add("--resync");
        if (force) args.Add("--force");
        if (provider == CloudProvider.GoogleDrive) args.Add("--drive-skip-gdocs");
        args.AddRange(Common(bwLimit));
        return args;
    }

    /// <summary>A one-way copy down from the cloud that deletes nothing on this computer.</summary>
    public static List<string> CopyDownArgs(string localFolder, string cloudRoot, string? folderName, CloudProvider provider, string? bwLimit)
    {
        var args = new List<string> { "copy", DestPath(cloudRoot, folderName), localFolder, "--create-empty-src-dirs" };
        if (provider == CloudProvider.GoogleDrive) args.Add("--drive-skip-gdocs");
        args.AddRange(Common(bwLimit));
        return args;
    }

    /// <summary>A one-way copy up; what the cloud held and this computer does not goes to its version folder.</summary>
    public static List<string> SyncUpArgs(string localFolder, DateTime nowLocal, string cloudRoot, string? folderName, CloudProvider provider, string? bwLimit)
    {
        var args = new List<string>
        {
            "sync", localFolder, DestPath(cloudRoot, folderName),
            "--backup-dir", VersionsPath(cloudRoot, folderName, VersionStamp(nowLocal)),
            "--create-empty-src-dirs",
        };
        if (provider == CloudProvider.GoogleDrive) args.Add("--drive-skip-gdocs");
        args.AddRange(Common(bwLimit));
        return args;
    }

    public static List<string> MkdirArgs(string cloudRoot, string? folderName) =>
        new() { "mkdir", DestPath(cloudRoot, folderName), "--use-json-log" };

    /// <summary>The count and size of a cloud folder, as json.</summary>
    public static List<string> SizeArgs(string cloudRoot, string? folderName)
    {
        var args = new List<string> { "size", "--json", DestPath(cloudRoot, folderName) };
        foreach (var e in Excludes) { args.Add("--exclude"); args.Add(e); }
        return args;
    }

    /// <summary>Removes a whole deleted folder from the cloud.</summary>
    public static List<string> PurgeArgs(CloudProvider provider, string cloudRoot, string name)
    {
        if (FloSyncFolders.ValidateName(name, out _) != name) throw new ArgumentException("not a folder name", nameof(name));
        return new() { "purge", DestPath(cloudRoot, name), "--use-json-log" };
    }

    /// <summary>
    /// Moves one path of a cloud folder into that folder's version folder. Throws
    /// <see cref="ArgumentException"/> for a path that is not safely inside the folder.
    /// </summary>
    public static List<string> MoveToVersionsArgs(string folderName, string relativePath, DateTime nowLocal, string cloudRoot)
    {
        var parts = (relativePath ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(p => p is "." or ".." || p.Any(char.IsControl) || p.Contains(':')))
            throw new ArgumentException("not a path inside the folder", nameof(relativePath));
        var rel = string.Join("/", parts);
        return new()
        {
            "moveto", DestPath(cloudRoot, folderName) + "/" + rel,
            VersionsPath(cloudRoot, folderName, VersionStamp(nowLocal)) + "/" + rel, "--use-json-log",
        };
    }

    public static List<string> PutMarkerArgs(string localFile, string cloudRoot) =>
        new() { "copyto", localFile, Remote + ":" + cloudRoot.Trim().Trim('/', '\\') + "/" + MarkerName, "--use-json-log" };

    public static List<string> CatMarkerArgs(string cloudRoot) =>
        new() { "cat", Remote + ":" + cloudRoot.Trim().Trim('/', '\\') + "/" + MarkerName, "--use-json-log" };

    // ===== Sign-in =====

    /// <summary>rclone's own sign-in for a provider; it opens the browser and prints the token.</summary>
    public static List<string> AuthorizeArgs(CloudProvider provider) => new() { "authorize", provider.Backend() };

    /// <summary>An empty config for the sign-in, with the app's own client when there is one.</summary>
    public static Dictionary<string, string> AuthorizeEnvironment(CloudProvider provider, string noConfigPath, CloudOAuthClient? client)
    {
        var env = new Dictionary<string, string> { ["RCLONE_CONFIG"] = noConfigPath };
        if (client != null)
        {
            var backend = provider.Backend().ToUpperInvariant();
            env["RCLONE_" + backend + "_CLIENT_ID"] = client.ClientId;
            env["RCLONE_" + backend + "_CLIENT_SECRET"] = client.ClientSecret;
        }
        return env;
    }

    /// <summary>The token rclone's sign-in printed, or null when there is none.</summary>
    public static string? ParseAuthorizeOutput(string? output)
    {
        var text = output ?? "";
        var start = text.IndexOf("--->", StringComparison.Ordinal);
        var end = text.IndexOf("<---", StringComparison.Ordinal);
        if (start >= 0 && end > start)
        {
            var inner = text[(start + 4)..end].Trim();
            if (AccessTokenOf(inner) != null) return inner;
        }
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var l = line.Trim();
            if (l.StartsWith('{') && AccessTokenOf(l) != null) return l;
        }
        return null;
    }

    /// <summary>A token with the client it was made with written into it, so a later refresh uses the same client.</summary>
    public static string AttachClient(string tokenJson, CloudOAuthClient? client)
    {
        if (client == null) return tokenJson;
        try
        {
            if (JsonNode.Parse(tokenJson) is not JsonObject o) return tokenJson;
            o["client_id"] = client.ClientId;
            o["client_secret"] = client.ClientSecret;
            return o.ToJsonString();
        }
        catch { return tokenJson; }
    }

    /// <summary>The client a token carries, or null.</summary>
    public static CloudOAuthClient? ClientOf(string? tokenJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(tokenJson) || JsonNode.Parse(tokenJson) is not JsonObject o) return null;
            var id = o["client_id"]?.GetValue<string>();
            var secret = o["client_secret"]?.GetValue<string>();
            return string.IsNullOrEmpty(id) || secret == null ? null : new CloudOAuthClient(id, secret);
        }
        catch { return null; }
    }

    /// <summary>A refreshed token carrying the client of the token it replaces.</summary>
    public static string CarryClient(string? previousToken, string refreshed) => AttachClient(refreshed, ClientOf(previousToken));

    /// <summary>The access token inside a token, or null.</summary>
    public static string? AccessTokenOf(string? tokenJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(tokenJson) || JsonNode.Parse(tokenJson) is not JsonObject o) return null;
            var access = o["access_token"]?.GetValue<string>();
            return string.IsNullOrEmpty(access) ? null : access;
        }
        catch { return null; }
    }

    /// <summary>The token rclone wrote back into the run config after refreshing it, or null.</summary>
    public static string? TokenFromConfigText(string? configText)
    {
        foreach (var line in (configText ?? "").Replace("\r", "").Split('\n'))
        {
            var m = TokenLine.Match(line);
            if (m.Success && AccessTokenOf(m.Groups["json"].Value) != null) return m.Groups["json"].Value;
        }
        return null;
    }

    /// <summary>The OneDrive drive of the signed-in account, from Microsoft Graph's answer.</summary>
    public static CloudDriveInfo? ParseGraphDrive(string? body)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(body) || JsonNode.Parse(body) is not JsonObject o) return null;
            var id = o["id"]?.GetValue<string>();
            var type = o["driveType"]?.GetValue<string>();
            return string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type) ? null : new CloudDriveInfo(id, type);
        }
        catch { return null; }
    }

    /// <summary>
    /// The variables that define the remote for one run: the backend, the token (without its
    /// client, which goes in its own variables) and, for OneDrive, the drive. rclone writes a
    /// refreshed token into <paramref name="runConfigPath"/>. Network storage reads its details
    /// from the token text.
    /// </summary>
    public static Dictionary<string, string> BuildEnvironment(CloudProvider provider, string tokenJson, CloudDriveInfo? drive, string runConfigPath)
    {
        if (provider == CloudProvider.Nas)
            return (NasCredential.Parse(tokenJson) ?? throw new InvalidOperationException("the network storage details cannot be read"))
                .BuildEnvironment(runConfigPath);
        var prefix = "RCLONE_CONFIG_" + Remote.ToUpperInvariant() + "_";
        var env = new Dictionary<string, string>
        {
            ["RCLONE_CONFIG"] = runConfigPath,
            [prefix + "TYPE"] = provider.Backend(),
        };
        var token = tokenJson;
        if (ClientOf(tokenJson) is { } client)
        {
            env[prefix + "CLIENT_ID"] = client.ClientId;
            env[prefix + "CLIENT_SECRET"] = client.ClientSecret;
            if (JsonNode.Parse(tokenJson) is JsonObject o)
            {
                o.Remove("client_id");
                o.Remove("client_secret");
                token = o.ToJsonString();
            }
        }
        env[prefix + "TOKEN"] = token;
        if (provider == CloudProvider.GoogleDrive) env[prefix + "SCOPE"] = "drive";
        if (provider == CloudProvider.OneDrive)
        {
            if (drive == null) throw new InvalidOperationException("the OneDrive details are missing");
            env[prefix + "DRIVE_ID"] = drive.DriveId;
            env[prefix + "DRIVE_TYPE"] = drive.DriveType;
        }
        return env;
    }

    // ===== Answers =====

    /// <summary>(files, bytes) from <c>rclone size --json</c>, or null.</summary>
    public static (long, long)? ParseSizeJson(string? stdout)
    {
        try
        {
            var text = (stdout ?? "").Trim();
            var start = text.IndexOf('{');
            if (start < 0) return null;
            if (JsonNode.Parse(text[start..]) is not JsonObject o) return null;
            var count = o["count"]?.GetValue<long>();
            var bytes = o["bytes"]?.GetValue<long>();
            return count is null || bytes is null ? null : (count.Value, bytes.Value);
        }
        catch { return null; }
    }

    /// <summary>True when rclone said the folder it was asked about does not exist.</summary>
    public static bool IsDirectoryNotFound(string? stderr)
    {
        var t = stderr ?? "";
        return t.Contains("directory not found", StringComparison.OrdinalIgnoreCase)
            || t.Contains("dir not found", StringComparison.OrdinalIgnoreCase)
            || t.Contains("error reading source root directory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The message of rclone's last error, from its json log lines or its plain ones, cut to
    /// <paramref name="max"/> characters; never empty.
    /// </summary>
    public static string SummarizeError(string? stderr, int max = 200)
    {
        string? last = null, any = null;
        foreach (var raw in (stderr ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            string msg = line;
            string level = "";
            if (line.StartsWith('{'))
            {
                try
                {
                    if (JsonNode.Parse(line) is JsonObject o)
                    {
                        if (o.ContainsKey("stats")) continue;
                        msg = o["msg"]?.GetValue<string>()?.Trim() ?? "";
                        level = o["level"]?.GetValue<string>() ?? "";
                    }
                }
                catch { }
            }
            if (msg.Length == 0) continue;
            any = msg;
            if (level.Equals("error", StringComparison.OrdinalIgnoreCase) || level.Equals("critical", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("ERROR", StringComparison.Ordinal) || msg.Contains("Failed", StringComparison.Ordinal))
                last = msg;
        }
        var text = last ?? any ?? "rclone gave no reason";
        return text.Length > max ? text[..max] : text;
    }
}
