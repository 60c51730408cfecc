using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The rules of a code folder (one whose entry carries <see cref="FolderCodeTree"/>): which
/// in-sync point a copy is measured against, whose version wins a clash, what each computer keeps
/// pinned, and where kept copies are held outside the drive.
/// </summary>
public static class FloSyncCodeTree
{
    /// <summary>How often the owner's PC publishes the list of its files for a code folder.</summary>
    public static readonly TimeSpan SourceListEvery = TimeSpan.FromHours(6);

    /// <summary>Room left free on the holding place's disk, beyond the file that is kept.</summary>
    public const long HoldingReserve = 1024L * 1024 * 1024;

    public static bool Applies(FloSyncFolder e) => e.CodeTree != null;

    /// <summary>A folder with a code tree or a skip list needs computers that know the newer folder rules.</summary>
    public static bool NeedsNewRules(FloSyncFolder e) => e.CodeTree != null || e.Skip != null;

    /// <summary>The in-sync point a copy on this kind of site is measured against, in UTC.</summary>
    public static DateTime? PointFor(FloSyncFolder e, FloSyncSiteKind kind) =>
        (kind == FloSyncSiteKind.Server ? e.CodeTree?.ServerPoint : e.CodeTree?.PcPoint)?.UtcDateTime;

    /// <summary>True when a change was made after the point; with no point, nothing is after it.</summary>
    public static bool AfterPoint(DateTime modifiedUtc, DateTime? pointUtc) =>
        pointUtc is { } p && modifiedUtc > p;

    /// <summary>A file only on this computer that was written after the point is this computer's own work: it is shared, not set aside.</summary>
    public static bool ShareLocalOnly(DateTime lastWriteUtc, DateTime? pointUtc) => AfterPoint(lastWriteUtc, pointUtc);

    /// <summary>
    /// Whether the joining computer's version of a clashing file is kept: it is the newer one,
    /// and it was written after the point when there is one.
    /// </summary>
    public static bool KeepJoinersVersion(DateTime joinerUtc, DateTime? otherUtc, DateTime? pointUtc = null) =>
        (otherUtc is null || joinerUtc > otherUtc.Value) && (pointUtc is null || joinerUtc > pointUtc.Value);

    /// <summary>Resilio's own placeholder of a file (<c>name.rsls</c>) is there instead of the file.</summary>
    public static bool HasResilioStub(string folder, string rel)
    {
        try { return File.Exists(Path.Combine(folder, rel + ".rsls")); }
        catch { return false; }
    }

    /// <summary>The folders inside a code folder kept pinned in full on this computer.</summary>
    public static IReadOnlyList<string> PinsHere(FloSyncFolder f, string? myId, FloSyncSiteKind kind)
    {
        if (f.CodeTree == null || kind == FloSyncSiteKind.Server || string.IsNullOrEmpty(myId)) return Array.Empty<string>();
        return f.CodeTree.PinOn.TryGetValue(FloSyncAccess.NormalizeDevice(myId), out var pins) ? pins : Array.Empty<string>();
    }

    /// <summary>A code folder is kept as plain files, never placeholders, on the computer it was moved from.</summary>
    public static bool PlainHere(FloSyncFolder f, string? myId) =>
        f.CodeTree != null && !string.IsNullOrEmpty(myId)
        && string.Equals((f.TakeoverFrom ?? "").Trim(), myId.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where a folder's kept copies are held when nothing else is set: beside this computer's
    /// FloSync home, never on the drive. Null when the home has no parent.
    /// </summary>
    public static string? KeptRootFor(FloSyncSite site, FloSyncFolder e)
    {
        var parent = Path.GetDirectoryName((site.HomeFolder ?? "").TrimEnd('\\'));
        return string.IsNullOrEmpty(parent) ? null : Path.Combine(parent, "kept", e.Id);
    }

    /// <summary>True when <paramref name="path"/> is neither <paramref name="root"/> nor inside it.</summary>
    public static bool IsOutside(string path, string root)
    {
        try
        {
            var p = Path.GetFullPath(path).TrimEnd('\\') + "\\";
            var r = Path.GetFullPath(root.TrimEnd('\\') + "\\").TrimEnd('\\') + "\\";
            return !p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Why a file of <paramref name="bytes"/> does not fit in the holding place, or null when it
    /// does: a move on the same disk always fits; otherwise the disk keeps
    /// <see cref="HoldingReserve"/> free beyond it. Free space not given is read from the disk.
    /// </summary>
    public static string? RoomProblem(string root, long bytes, bool sameDisk = false, long? free = null, long? total = null)
    {
        if (sameDisk) return null;
        var available = free ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
        if (available - bytes >= HoldingReserve) return null;
        return "there is not enough room in " + root + " to keep a copy ("
            + (bytes / (1024.0 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB needed, "
            + (Math.Max(0, available) / (1024.0 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB free)";
    }

    /// <summary>The words for programs running in a code folder.</summary>
    public static string BuildRunningHere(string path, IReadOnlyList<RunningProcess> busy) =>
        "programs are running in " + path + " (" + FolderBuildCheck.Named(busy) + ")";
}
