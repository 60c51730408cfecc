/*
 * Collects the placeholder problems found in one folder and turns them into English status lines
 * for the user. Lines checks the problems in a fixed order: stale sync time, orphan files,
 * unreadable folders, files moved away, files with no copy here, then refused pins. It adds one
 * sentence per problem that is present, picking singular or plural wording from the count.
 * RefusedPin carries the byte sizes quoted for a pin the drive lacks room for, formatted by
 * InPlaceEngine.FormatBytes. None has zero counts, empty lists and no time, so Lines returns an
 * empty list for it.
 */
using System;
using System.Collections.Generic;
namespace Syderio.Modules.FloSync.Services;
/// <summary>
/// What is odd about the placeholders of a folder, turned into status lines by <see cref="Lines"/>.
/// </summary>
public sealed record PlaceholderHealth(int OrphanFiles, IReadOnlyList<string> OrphanFolders,
    IReadOnlyList<string> UnknownFolders, DateTime? NotSyncingSinceUtc,
    int NoCopyBehind = 0, int MovedAway = 0, string? CopyStillIn = null,
    IReadOnlyList<RefusedPin>? RefusedPins = null)
{
    /// <summary>Nothing odd: no status line at all. Shared.</summary>
    public static PlaceholderHealth None { get; } = new(0, [], [], null);
    public IReadOnlyList<string> Lines(string folderName, DateTime nowLocal)
    {
        var lines = new List<string>();
        // The stamp is converted to local time and printed as the clock time alone when it falls
        // on the same date as nowLocal; on any earlier day the day and month are added.
        if (NotSyncingSinceUtc is { } since)
            lines.Add(folderName + " has not synced since " +
                      since.ToLocalTime().ToString(since.ToLocalTime().Date == nowLocal.Date ? "HH:mm" : "d MMM HH:mm") + ". Repair tries again.");
        // A count of 1 gives singular wording all through the sentence; a larger count puts the
        // number first, so 3 gives "3 files" and "them".
        if (OrphanFiles > 0)
            lines.Add((OrphanFiles == 1 ? "1 file" : OrphanFiles + " files") + " in " + folderName +
                      " can't be shown, because the folder that held " + (OrphanFiles == 1 ? "it" : "them") +
                      " was deleted or moved on another computer. Nothing is lost: Repair shows " +
                      (OrphanFiles == 1 ? "it" : "them") + " again where " + (OrphanFiles == 1 ? "it was" : "they were") + ".");
        if (UnknownFolders.Count > 0)
            lines.Add((UnknownFolders.Count == 1 ? "1 folder" : UnknownFolders.Count + " folders") + " in " + folderName +
                      " could not be read and " + (UnknownFolders.Count == 1 ? "is" : "are") + " left as " + (UnknownFolders.Count == 1 ? "it is" : "they are") +
                      ". Nothing in " + (UnknownFolders.Count == 1 ? "it" : "them") + " is deleted.");
        if (MovedAway > 0)
            lines.Add((MovedAway == 1 ? "1 file" : MovedAway + " files") + " that left " + folderName + " on this computer " + (MovedAway == 1 ? "is" : "are") +
                      " still in " + folderName + " on the other computers.");
        if (NoCopyBehind > 0)
        {
            var what = NoCopyBehind == 1 ? "1 file" : NoCopyBehind + " files";
            // When CopyStillIn names where a copy remains, the user is sent to Repair there;
            // otherwise the line says no copy was found and nothing is deleted.
            lines.Add(CopyStillIn is not null
                ? what + " in " + folderName + " can't be opened here. " + (NoCopyBehind == 1 ? "Its" : "Their") + " copy is still in " + CopyStillIn + ": Repair there shows " + (NoCopyBehind == 1 ? "it" : "them") + " again."
                : what + " in " + folderName + " can't be opened here, because no copy of " + (NoCopyBehind == 1 ? "it" : "them") + " was found. " + (NoCopyBehind == 1 ? "It is" : "They are") + " kept as " + (NoCopyBehind == 1 ? "it is" : "they are") + ", and nothing is deleted.");
        }
        // A null RefusedPins is read as empty, so a record built without pins adds no pin lines.
        foreach (var p in RefusedPins ?? [])
        {
            // An empty Rel means the pin is on the folder itself, so the folder name stands alone
            // instead of a quoted relative path.
            var scope = p.Rel.Length == 0 ? folderName : "\"" + p.Rel + "\" in " + folderName;
            lines.Add(scope + " is set to \"Always keep on this device\", but it needs " + InPlaceEngine.FormatBytes(p.NeedBytes) +
                      " and the drive has " + InPlaceEngine.FormatBytes(p.FreeBytes) + " free. Its files stay online-only until there is room.");
        }
        return lines;
    }
}
/// <summary>
/// A pin the drive could not hold, with the size of what it could not.
/// </summary>
public sealed record RefusedPin(string Rel, long NeedBytes, long FreeBytes);
