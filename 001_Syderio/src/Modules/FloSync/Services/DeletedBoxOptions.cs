using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The volume a path lives on, as its upper-cased volume name, or null when it
/// cannot be found.
/// </summary>
public static class VolumeIds
{
    public static string? IdOf(string path)
    {
        try
        {
            var buf = new StringBuilder(1024);
            // Resolves the mount point that contains the path, such as a drive root or a mounted
            // folder.
            if (!GetVolumePathNameW(Path.GetFullPath(path), buf, buf.Capacity))
                return null;
            var id = new StringBuilder(128);
            if (!GetVolumeNameForVolumeMountPointW(buf.ToString(), id, id.Capacity))
                return null;
            // Upper-casing makes two paths on the same volume compare equal as plain strings.
            var s = id.ToString().Trim();
            // An empty name becomes null, so callers see a single result for an unknown volume.
            return s.Length == 0 ? null : s.ToUpperInvariant();
        }
        catch { return null; }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string volumeMountPoint, StringBuilder volumeName, int bufferLength);
}

public sealed class DeletedBoxOptions
{
    /// <summary>The Deleted Box's folder.</summary>
    public string Root { get; init; }
    /// <summary>The machine's shared site folder, if any.</summary>
    public string? SiteRoot { get; init; }
    public string? ShortcutFolder { get; init; }
    /// <summary>Locks and unlocks the Box's folders.</summary>
    public IBoxSecurity Security { get; init; } = null!;
    /// <summary>The volume a path lives on.</summary>
    public Func<string, string?> VolumeOf { get; init; } = null!;
    /// <summary>
    /// Time source, replaceable so retention can be computed against a chosen clock.
    /// </summary>
    public Func<DateTime> Now { get; init; }
    /// <summary>Days a filed box is kept.</summary>
    public int KeepDays { get; init; } = 90;
}
