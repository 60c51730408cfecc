using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How to reach one network storage box over SMB: where it is, and who to say you are.
///
/// The password is stored obscured, which is how rclone itself keeps one in a config file: it is the
/// standard transform for that file, so FloSync and rclone always agree on what the file holds. It is
/// not encryption: anyone who can read the file can read the password.
/// </summary>
public sealed record NasCredential(string Host, int Port, string Share, string SubPath,
                                   string User, string Domain, string ObscuredPassword)
{
    /// <summary>The rclone backend this connects through.</summary>
    public const string Kind = "smb";
    public const int MaxUserLength = 128;
    public const int MaxPasswordLength = 256;

    /// <summary>Build a credential from what the user typed, checking everything before anything is tried with it.</summary>
    public static NasCredential? Create(string address, string user, string password, out string error, string? domain = null)
    {
        var parsed = NasAddress.Parse(address, out error);
        if (parsed is null) return null;

        var name = (user ?? "").Trim();
        var dom = (domain ?? "").Trim();

        // A user written as "DOMAIN\user" is split into its domain and user name.
        var slash = name.IndexOf('\\');
        if (slash > 0 && slash < name.Length - 1)
        {
            // A domain given separately wins over one written in front of the user name.
            if (dom.Length == 0) dom = name[..slash];
            name = name[(slash + 1)..];
        }
        if (name.Length == 0) { error = "Enter the user name for the network storage."; return null; }
        if (name.Length > MaxUserLength || name.Any(char.IsControl)) { error = "That user name cannot be used."; return null; }
        if (dom.Length > MaxUserLength || dom.Any(char.IsControl)) { error = "That domain cannot be used."; return null; }
        // The password is not trimmed, so leading or trailing spaces stay part of it.
        if (string.IsNullOrEmpty(password)) { error = "Enter the password for the network storage."; return null; }
        if (password.Length > MaxPasswordLength) { error = "That password is too long."; return null; }

        error = "";
        return new NasCredential(parsed.Host, parsed.Port, parsed.Share, parsed.SubPath,
                                 name, dom, RcloneObscure.Obscure(password));
    }

    /// <summary>Where this storage is and where FloSync looks: its own folder on the box.</summary>
    public NasAddress Address => new(Host, Port, Share, SubPath);

    /// <summary>The folder FloSync works in on the box, as rclone names it after the remote.</summary>
    public string CloudRoot => Address.CloudRoot;

    /// <summary>
    /// Shows address and account only, never the password, so this is the form to put in logs and
    /// messages.
    /// </summary>
    public sealed override string ToString() => Address.Unc + " as " + (Domain.Length > 0 ? Domain + "\\" : "") + User;

    public string ToJson() => new JsonObject
    {
        ["kind"] = Kind,
        ["host"] = Host,
        ["port"] = Port,
        ["share"] = Share,
        ["path"] = SubPath,
        ["user"] = User,
        ["domain"] = Domain,
        ["pass"] = ObscuredPassword
    }.ToJsonString();

    /// <summary>Read a credential written by <see cref="ToJson"/>, or null if it is not one.</summary>
    public static NasCredential? Parse(string? json)
    {
        try
        {
            // Any malformed JSON, or a value of the wrong type read by GetValue, throws and ends
            // in the catch, so callers only ever see null.
            if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject o) return null;
            if (o["kind"]?.GetValue<string>() != Kind) return null;
            var host   = o["host"]?.GetValue<string>() ?? "";
            var share  = o["share"]?.GetValue<string>() ?? "";
            var path   = o["path"]?.GetValue<string>() ?? "";
            var user   = o["user"]?.GetValue<string>() ?? "";
            var domain = o["domain"]?.GetValue<string>() ?? "";
            var pass   = o["pass"]?.GetValue<string>() ?? "";
            // A missing port means the default, matching ToJson, which always writes one.
            var port   = o["port"]?.GetValue<int>() ?? NasAddress.DefaultPort;
            if (user.Length == 0 || pass.Length == 0) return null;
            // The stored parts are put back through NasAddress.Parse so an edited file meets the
            // same checks as typed input. The default port is left out so the text has no ":445".
            var addr = NasAddress.Parse(host + (port == NasAddress.DefaultPort ? "" : ":" + port) + "/" + share + (path.Length > 0 ? "/" + path : ""), out _);
            // The password is taken as stored, already obscured; it is not obscured a second time.
            return addr is null ? null : new NasCredential(addr.Host, addr.Port, addr.Share, addr.SubPath, user, domain, pass);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Everything a rclone process needs to reach this share with nothing but FloSync's own config.
    /// A fresh, empty config is built for each run, so a named remote left behind by an earlier setup
    /// can never answer in its place.
    /// </summary>
    public Dictionary<string, string> BuildEnvironment(string noConfigPath)
    {
        // RCLONE_CONFIG points at an empty file, and the remote "flocloud" is defined only through
        // these variables. The name must match the "flocloud:" prefix in NasCheck.Args.
        var env = new Dictionary<string, string>
        {
            ["RCLONE_CONFIG"] = noConfigPath,
            ["RCLONE_CONFIG_FLOCLOUD_TYPE"] = Kind,
            ["RCLONE_CONFIG_FLOCLOUD_HOST"] = Host,
            ["RCLONE_CONFIG_FLOCLOUD_USER"] = User,
            ["RCLONE_CONFIG_FLOCLOUD_PASS"] = ObscuredPassword
        };
        // PORT is set only when it differs from 445, so rclone's own default applies otherwise.
        if (Port != 0 && Port != NasAddress.DefaultPort)
            env["RCLONE_CONFIG_FLOCLOUD_PORT"] = Port.ToString(CultureInfo.InvariantCulture);
        if (Domain.Length > 0)
            env["RCLONE_CONFIG_FLOCLOUD_DOMAIN"] = Domain;
        return env;
    }
}

/// <summary>The outcome of trying a network storage box: did it open, and if not, why in plain words.</summary>
public sealed record NasCheckResult(bool Ok, string Message);

/// <summary>Checks that a network storage box can be opened with a given credential.</summary>
public static class NasCheck
{
    /// <summary>
    /// Lists the folders at the share's path. Reading it is enough to prove the box can be reached
    /// and the account can read.
    /// </summary>
    public static List<string> Args(NasCredential c) => new()
    {
        "lsf", "flocloud:" + c.Address.ShareAndPath,
        "--dirs-only", "--max-depth", "1",
        "--retries", "1", "--low-level-retries", "1",
        "--contimeout", "15s", "--timeout", "30s",
        "--use-json-log"
    };

    public static async Task<NasCheckResult> CheckAsync(string rcloneExe, NasCredential c, string noConfigPath,
                                                        KillOnCloseJob job, CancellationToken ct)
    {
        var r = await RcloneRunner.RunAsync(rcloneExe, Args(c), c.BuildEnvironment(noConfigPath),
                                            TimeSpan.FromMinutes(2), job, ct).ConfigureAwait(false);
        // A cancellation is passed on as an exception, not turned into a failed check, so the
        // caller can tell the two apart.
        if (r.Cancelled) throw new OperationCanceledException();
        if (r.TimedOut) return new NasCheckResult(false, "The box did not answer within 2 minutes. Check the address and that it is switched on.");
        if (r.Success) return new NasCheckResult(true, "The network storage can be opened.");

        // The rclone error is cut to 300 characters before it is matched or shown.
        var reason = RcloneCommands.SummarizeError(r.StdErr, 300);
        return new NasCheckResult(false, Explain(reason, c));
    }

    /// <summary>
    /// Turn what rclone reported into something someone typing an address can act on. rclone's own
    /// messages are codes and library text; showing them unexplained is how a wrong password looks
    /// different from an unreachable box, when what the user needs is to be told which it is.
    /// </summary>
    public static string Explain(string reason, NasCredential c)
    {
        reason = reason ?? "";
        bool Has(string s) => reason.Contains(s, StringComparison.OrdinalIgnoreCase);

        // Order matters: the tests run top to bottom and the first match wins. Account problems
        // come first, so a refused login that also mentions the share or a timeout is still
        // reported as a wrong password.
        if (Has("logon failure") || Has("logon_failure") || Has("access is denied") || Has("access denied")
            || Has("access_denied") || Has("account_disabled") || Has("authentication") || Has("password")
            || Has("not authorized") || Has("status_account"))
            return "The box refused the user name or password.";
        // "share" and "not found" must both appear; either word alone is too common to mean a
        // missing share.
        if (Has("bad_network_name") || Has("bad network name") || (Has("share") && Has("not found"))
            || Has("directory not found") || Has("object_name_not_found") || Has("path not found"))
            return "The share “" + c.Address.ShareAndPath.Replace('/', '\\') + "” was not found on " + c.Address.HostLabel + ". Check the share name.";
        if (Has("couldn't connect") || Has("dial tcp") || Has("no such host") || Has("i/o timeout")
            || Has("actively refused") || Has("unreachable") || Has("timeout") || Has("connectex"))
            return "Could not reach " + c.Address.HostLabel + ". Check the name or address, and that the box is switched on and on the same network.";
        // Anything not recognised is shown as rclone gave it, so no error is hidden.
        return "Could not open the network storage: " + (reason.Length == 0 ? "unknown problem" : reason);
    }
}
