using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where a network storage box is and where its sync folder lives, once it has been checked:
/// the name or address of the box, its port, the share, and the folder inside the share.
/// </summary>
public sealed record NasAddress(string Host, int Port, string Share, string SubPath)
{
    public const int DefaultPort = 445;
    public const int MaxLength = 200;
    /// <summary>
    /// The pattern admits at most 253 characters: one first character, up to 251 middle ones and
    /// one last. A name may not start or end with a dot, dash or underscore.
    /// </summary>
    private static readonly Regex HostPattern = new(@"^[A-Za-z0-9](?:[A-Za-z0-9._-]{0,251}[A-Za-z0-9])?$", RegexOptions.CultureInvariant);
    private const string BadNameChars = "\\/:*?\"<>|";

    /// <summary>
    /// Read what the user typed: a name or address of the box, a share, and any folders inside it, with
    /// or without a leading \\ . A port can be written after the name: "nas:4455/Backup".
    /// </summary>
    public static NasAddress? Parse(string text, out string error)
    {
        error = "";
        var t = (text ?? "").Trim();
        if (t.Length == 0) { error = "Enter the address of the network storage, for example \\\\nas\\Backup."; return null; }
        if (t.Length > MaxLength) { error = "That address is too long."; return null; }

        // Accept the forms the user sees: \\nas\Backup\FloDrive, //nas/Backup/FloDrive, nas/Backup/FloDrive,
        // and smb://nas/Backup/FloDrive.
        if (t.StartsWith("smb://", StringComparison.OrdinalIgnoreCase)) t = t[6..];
        // All slashes become '/' so one split handles every form; trimming drops the leading \\ or
        // // and any trailing slash.
        t = t.Replace('\\', '/').Trim('/');
        var parts = t.Split('/');
        // Needs a box and at least a share, so rest[0] below always exists. An empty part, as in
        // "nas//Backup", is refused rather than skipped.
        if (parts.Length < 2 || parts.Any(p => p.Trim().Length == 0))
        {
            error = "Enter the name of the box and the share, for example \\\\nas\\Backup.";
            return null;
        }

        // The first part is the box: a name, a dotted name, an IP address, possibly with a port.
        var host = parts[0].Trim();
        int port = DefaultPort;
        // LastIndexOf is used so only the text after the final colon is read as the port, as in
        // "nas:4455".
        var colon = host.LastIndexOf(':');
        if (colon >= 0)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+445" or " 445" is not
            // taken as a port.
            if (!int.TryParse(host[(colon + 1)..], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
            {
                error = "The port after the name of the box is not a number from 1 to 65535.";
                return null;
            }
            host = host[..colon];
        }
        if (!HostPattern.IsMatch(host))
        {
            error = $"The name of the box “{host}” is not a name or address that can be used.";
            return null;
        }

        // The rest: share first, then folders.
        var rest = new List<string>();
        foreach (var p in parts.Skip(1))
        {
            var s = p.Trim();
            // "." and ".." are refused so a path cannot climb out of the share; a trailing dot is
            // refused as well.
            if (s == "." || s == ".." || s.Any(c => BadNameChars.IndexOf(c) >= 0 || char.IsControl(c)) || s.EndsWith('.'))
            {
                error = $"The share or folder name “{s}” cannot be used.";
                return null;
            }
            if (s.Length > 80) { error = "A share or folder name is too long."; return null; }
            rest.Add(s);
        }
        return new NasAddress(host, port, rest[0], string.Join("/", rest.Skip(1)));
    }

    /// <summary>Share and folders, written the way rclone wants them: "Backup/FloDrive".</summary>
    public string ShareAndPath => SubPath.Length == 0 ? Share : Share + "/" + SubPath;

    /// <summary>The folder FloSync works in on the box: FloDrive inside the share and folders.</summary>
    public string CloudRoot => ShareAndPath + "/FloDrive";

    /// <summary>The standard way to write the location: \\box\share\folder .</summary>
    public string Unc => @"\\" + HostLabel + @"\" + ShareAndPath.Replace('/', '\\');

    /// <summary>The box as it is known on the network, with a port only when it is not the usual one.</summary>
    public string HostLabel => Port == DefaultPort || Port == 0 ? Host : $"{Host}:{Port}";
}
