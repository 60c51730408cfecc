using System.Collections.Generic;
using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The record of one copy brought into the drive, as read back from the JSON
/// written by MyCopyList. The JSON is spelled out by hand there, so its shape
/// does not depend on the order of this record's members.
/// </summary>
public sealed record MyCopySummary(
    string Folder,
    string User,
    string JournalId,
    string OldRoot,
    string DriveRoot,
    string Mode,
    string State,
    System.DateTime Utc,
    int Same,
    int GotYourName,
    int CopiedUp,
    int Replaced,
    int SetAside,
    int Left,
    int Pending,
    string HoldingRoot,
    string ListFile,
    bool CleanedUp = false,
    int Cleaned = 0)
{
    /// <summary>
    /// True while the old folder was left in place, has not been cleaned up yet,
    /// and the run was not blocked.
    /// </summary>
    public bool CanCleanUp =>
        string.Equals(Mode, "CopyAndLeave", System.StringComparison.Ordinal)
        && !CleanedUp
        && !string.Equals(State, "blocked", System.StringComparison.Ordinal);

    /// <summary>
    /// One sentence for the run. Only counts that are not zero are said, and a run
    /// where nothing had to change says that everything was the same as the server.
    /// </summary>
    public string Line
    {
        get
        {
            var parts = new List<string>();
            // Each count picks singular or plural wording and uses invariant group separators, so
            // 1234 reads "1,234".
            if (GotYourName > 0) parts.Add(GotYourName.ToString("N0", CultureInfo.InvariantCulture) + (GotYourName == 1 ? " item got your name" : " items got your name"));
            if (CopiedUp > 0) parts.Add(CopiedUp.ToString("N0", CultureInfo.InvariantCulture) + (CopiedUp == 1 ? " file was copied up" : " files were copied up"));
            // The replaced wording is the same for one and for many.
            if (Replaced > 0) parts.Add(Replaced.ToString("N0", CultureInfo.InvariantCulture) + (Replaced == 1 ? " of your newer versions took the name" : " of your newer versions took the name"));
            if (SetAside > 0) parts.Add(SetAside.ToString("N0", CultureInfo.InvariantCulture) + (SetAside == 1 ? " was set aside" : " were set aside"));
            // Left is never mentioned in this sentence, so a run with only left-over files reads
            // as everything the same.
            if (Pending > 0) parts.Add(Pending.ToString("N0", CultureInfo.InvariantCulture) + (Pending == 1 ? " is still waiting" : " are still waiting"));
            // With no nonzero counts the sentence falls back to saying everything matched.
            var rest = parts.Count == 0 ? "everything was the same as the server" : string.Join(", ", parts);
            return "Your copy of " + Folder + ", " + rest;
        }
    }

    /// <summary>
    /// True when the list names at least one item and its file is known.
    /// </summary>
    public bool HasList =>
        GotYourName + CopiedUp + Replaced + SetAside + Left + Pending > 0 && ListFile.Length > 0;
}
