/*
 * Builds the set-aside summary for one folder on one PC from a takeover status card, giving a
 * display line, a clear key and a checked path to the list file.
 */
using System.Globalization;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

public sealed record SetAsideView(string FolderId, string FolderName, string DeviceId, string PcName, bool IsThisPc, int Count, string HoldingPath, string ListPath, string Stamp)
{
    public const string ListSuffix = ".set-aside.txt";

    public string Line => "Set aside on " + PcName + ": " + Count.ToString("N0", CultureInfo.InvariantCulture) + (Count == 1 ? " file" : " files") + " (they differed from the source, or were only on that computer)";
    public string ClearKey => FloSyncClearedLines.KeyOf("set-aside", FolderId, DeviceId, Stamp);
    /// <summary>
    /// Gives "" unless listFile is a bare name that ends in .set-aside.txt, has more before that
    /// suffix and has no invalid characters; "a.set-aside.txt" is joined to statusFolder, while
    /// "..\a.set-aside.txt" is not.
    /// </summary>
    public static string ListPathOf(string statusFolder, string listFile)
        => string.IsNullOrEmpty(statusFolder) || string.IsNullOrEmpty(listFile) || listFile != Path.GetFileName(listFile) || listFile.Length <= ListSuffix.Length || !listFile.EndsWith(ListSuffix, StringComparison.OrdinalIgnoreCase) || listFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? ""
            : Path.Combine(statusFolder, listFile);
    public static SetAsideView? Of(TakeoverStatusFile card, string folderName, string pcName, bool isThisPc, string statusFolder, string? holdingPath = null)
    {
        if (card.SetAside is not { } note) return null;
        var aside = note.Aside;
        if (aside == 0) return null;
        // Joining six note fields means a change to any one of them gives a new ClearKey.
        var stamp = note.Count + "." + note.OnlyHere + "." + note.Differed + "." + note.Returned + "." + note.KeptOut + "." + note.ListFile;
        return new(card.FolderId, folderName, card.DeviceId, pcName, isThisPc, aside, string.IsNullOrWhiteSpace(holdingPath) ? note.Where ?? "" : holdingPath, ListPathOf(statusFolder, note.ListFile), stamp);
    }
}
