using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What kind of binary a registered device is running. It is ONLY about which updater
/// serves that device and what its About page may say.
/// </summary>
/// <remarks>
/// A device that does not report the field falls back to the kind its user label implies:
/// a label of "Server" is a server, anything else a desktop.
/// </remarks>
public static class FloSyncAppKinds
{
    public const string Desktop = "desktop";
    public const string Server = "server";

    /// <summary>
    /// Lowercase letters only, one to sixteen of them; Normalize trims and lowercases before
    /// matching, so " Server " becomes "server" and "dev-box" is rejected.
    /// </summary>
    private static readonly Regex Pattern = new("^[a-z]{1,16}$", RegexOptions.CultureInvariant);

    /// <summary>Normalizes a reported kind; empty or an unknown shape is null.</summary>
    public static string? Normalize(string? kind)
    {
        // A null kind is read as empty, which the pattern rejects, so Of then falls back to the
        // user label.
        var value = (kind ?? "").Trim().ToLowerInvariant();
        return Pattern.IsMatch(value) ? value : null;
    }

    /// <summary>The kind a device runs: the one it reports, else its old convention.</summary>
    public static string Of(FloSyncDeviceView device) =>
        Normalize(device.AppKind)
        ?? (string.Equals(device.UserLabel, "Server", StringComparison.OrdinalIgnoreCase)
            ? Server
            : Desktop);

    /// <summary>The program's name as a user reads it; never a wire name.</summary>
    public static string ProgramName(string kind) =>
        Normalize(kind) == Server ? "FloDrive server" : "Syderio";
}
