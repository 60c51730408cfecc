namespace Syderio.Services;

/// <summary>The version as the window title and the about texts show it.</summary>
public static class VersionDisplay
{
    /// <summary>
    /// Major and minor always; the build only when it is not zero. "3.41.2" stays "3.41.2",
    /// "3.41.0" shows as "3.41". Text that is not a version is shown as given.
    /// </summary>
    public static string Format(string? version)
    {
        if (!System.Version.TryParse((version ?? "").Trim(), out var v)) return (version ?? "").Trim();
        return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
    }
}
