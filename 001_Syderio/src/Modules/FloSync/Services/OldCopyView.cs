/*
 * Summarizes the old-copy counts for one folder on one PC as a text line plus a clear key.
 */
using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

public sealed record OldCopyView(string FolderId, string FolderName, string DeviceId, string PcName, int Removed, int Kept, string KeptListPath, string Problem = "", DateTime? UpdatedUtc = null)
{
    public string Line => "Old copies: " + PcName + " removed " + Removed.ToString("N0", CultureInfo.InvariantCulture) + ", kept " + Kept.ToString("N0", CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(Problem) ? "" : " (stopped: " + Problem + ")");
    /// <summary>
    /// The key ends in UpdatedUtc's stamp when that is set; otherwise it ends in
    /// Removed.Kept.Problem, so 3 removed, 5 kept and no problem give "3.5.".
    /// </summary>
    public string ClearKey => FloSyncClearedLines.KeyOf("old-copies", FolderId, DeviceId, UpdatedUtc is { } when ? FloSyncClearedLines.StampOf(when) : Removed + "." + Kept + "." + Problem);
}
