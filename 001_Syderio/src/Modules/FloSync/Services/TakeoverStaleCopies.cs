using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The rules for clearing the old copy a computer still holds of a folder it was not given once
/// its move is finished: which folders are never touched, which files count as the server's
/// version, when the server's list may be believed, and the words for what was done.
/// </summary>
public static class TakeoverStaleCopies
{
    /// <summary>A server list older than this is not believed.</summary>
    public static readonly TimeSpan ServerListMaxAge = TimeSpan.FromDays(2);

    /// <summary>Write times within this count as the same (file systems store them to different precisions).</summary>
    public static readonly TimeSpan SameTimeSlack = TimeSpan.FromSeconds(2);

    private static readonly string[] Never =
    {
        SyderioSystemLayout.FolderName, "General", "FloSync Test", "$RECYCLE.BIN", "System Volume Information",
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users",
    };

    /// <summary>Top folders never cleared: FloSync's own and Windows' own.</summary>
    public static bool NeverTouched(string? topName)
    {
        var n = (topName ?? "").Trim();
        return n.Length == 0 || n.StartsWith('.') || n.StartsWith('$')
            || Never.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The same file as the server holds: the same size and the same last write.</summary>
    public static bool SameVersion(long length, DateTime lastWriteUtc, ServerFileEntry held) =>
        held.Size == length && (lastWriteUtc - held.ModifiedUtc).Duration() <= SameTimeSlack;

    /// <summary>What marks one finish of the move, so a new finish starts the clearing over.</summary>
    public static string FinishedKey(string statusFolder) =>
        TakeoverStatusFiles.ReadFinished(statusFolder)?["finishedUtc"]?.GetValue<string>() ?? "";

    /// <summary>Whether the owner left the clearing of old copies on in the finish mark.</summary>
    public static bool IsSwitchedOn(string statusFolder)
    {
        try { return TakeoverStatusFiles.ReadFinished(statusFolder)?["clearOldCopies"]?.GetValue<bool>() ?? true; }
        catch { return true; }
    }

    /// <summary>Why the server's list of the folder cannot be trusted yet, or null when it can.</summary>
    public static string? ServerListProblem(ServerFileList? list, string folderId, DateTime nowUtc, string myDeviceId)
    {
        if (list == null) return "the server's list of the folder is not there yet";
        if (!string.Equals(list.FolderId, folderId, StringComparison.Ordinal)) return "the server's list is of another folder";
        if (string.Equals(FloSyncAccess.NormalizeDevice(list.DeviceId), FloSyncAccess.NormalizeDevice(myDeviceId), StringComparison.Ordinal))
            return "the list was written by this PC itself";
        if (!list.Complete) return "the server's list of the folder is not complete";
        if (list.Phase is not (TakeoverPhase.Done or TakeoverPhase.Source)) return "the server is not done with the folder";
        if (nowUtc - list.TakenUtc > ServerListMaxAge) return "the server's list of the folder is too old";
        return null;
    }

    public static string RemovedLine(string name, int toBin, int held, string removedFolder)
    {
        var parts = new List<string>();
        if (toBin > 0) parts.Add(toBin.ToString("N0", CultureInfo.InvariantCulture) + " to the Recycle Bin");
        if (held > 0) parts.Add(held.ToString("N0", CultureInfo.InvariantCulture) + " to " + removedFolder);
        return "the old copy of " + name + " on this PC was cleared: " + (toBin + held).ToString("N0", CultureInfo.InvariantCulture)
            + " file(s) the server has in the same version went (" + string.Join(", ", parts) + ").";
    }

    public static string KeptLine(string name, IReadOnlyList<StaleKeptItem> kept) =>
        kept.Count == 0 ? ""
            : kept.Count.ToString("N0", CultureInfo.InvariantCulture) + " file(s) of the old copy of " + name
              + " stay on this PC because the server does not have them in the same version.";

    public static string ReasonText(StaleKeepReason why) => why switch
    {
        StaleKeepReason.OnlyHere => "only this computer has it",
        StaleKeepReason.Differs => "the server has another version",
        StaleKeepReason.Placeholder => "a placeholder, not downloaded",
        StaleKeepReason.Link => "a link",
        StaleKeepReason.InUse => "in use",
        StaleKeepReason.Unreadable => "could not be read",
        StaleKeepReason.Changed => "changed while it was being cleared",
        _ => why.ToString(),
    };
}
