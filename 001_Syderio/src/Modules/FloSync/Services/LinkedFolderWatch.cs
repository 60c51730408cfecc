using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What is wrong with a folder's link, and whether a missing link should be made.
/// <c>Text</c> is what goes in the log and the Details window, so it explains the problem and
/// names the fix. No problem is <c>Problem = None, Text = ""</c>.
/// </summary>
public sealed record LinkCheck(LinkProblemKind Problem, string Text, bool Pause, bool CreateLink)
{
    /// Nothing wrong and nothing to do: the link is there and points at the folder.
    public bool Ok => Problem == LinkProblemKind.None && !CreateLink;
}

/// <summary>
/// Checks a folder and its link on the disk and writes down what a link problem means.
/// </summary>
public static class LinkedFolderWatch
{
    /// The beginning of every text about a linked folder.
    public const string TextStart = "Linked folder";
    /// The beginning when the folder itself has gone or could not be looked at.
    public const string MissingStart = "Linked folder missing";

    /// Whether the text is about a linked folder.
    public static bool IsLinkWarning(string? text) => text != null && text.StartsWith(TextStart, StringComparison.Ordinal);
    /// Whether the text is about a folder that has moved or gone missing.
    public static bool IsMissingWarning(string? text) => text != null && text.StartsWith(MissingStart, StringComparison.Ordinal);

    /// <summary>Whether <paramref name="original"/> is still the folder for this link.</summary>
    public static LinkCheck Check(string original, string linkPath, string name)
    {
        // Any exception while looking at the folder or the link is reported as the folder missing,
        // so it pauses the folder.
        try
        {
            // This is checked before anything else, so a system or program folder is paused even
            // when it exists and its link is fine.
            if (FloSyncLinkedFolders.IsUnsafeLocation(original))
                return new LinkCheck(LinkProblemKind.UnsafeLocation,
                    "Linked folder: " + original + " is a system or program folder, so FloSync will not use it. " + name + " is paused.",
                    Pause: true, CreateLink: false);
            // The folder is checked before the link. With the folder gone, the link's state does
            // not matter and the folder is paused.
            if (!Directory.Exists(original))
            {
                // A file standing at the folder's path gets its own text, but it pauses the folder
                // the same way.
                if (File.Exists(original))
                    return new LinkCheck(LinkProblemKind.OriginalNotAFolder,
                        "Linked folder missing: " + original + " is a file now, not a folder. " + name +
                        " is paused until the folder is back.",
                        Pause: true, CreateLink: false);
                return new LinkCheck(LinkProblemKind.OriginalMissing,
                    "Linked folder missing: " + original + " was moved, renamed or deleted. " + name +
                    " is paused. Put the folder back where it was and FloSync carries on by itself.",
                    Pause: true, CreateLink: false);
            }
            switch (FloSyncJunction.KindOf(linkPath))
            {
                // A missing link is not a problem. CreateLink asks the caller to make one, so Ok
                // is false here.
                case LinkKind.Missing:
                    return new LinkCheck(LinkProblemKind.None, "", Pause: false, CreateLink: true);
                // This guarded case must come before the plain Junction case, or every junction
                // would be reported as pointing elsewhere.
                case LinkKind.Junction when FloSyncJunction.PointsAt(linkPath, original):
                    return new LinkCheck(LinkProblemKind.None, "", Pause: false, CreateLink: false);
                case LinkKind.Junction:
                    // Link problems never pause the folder, because the folder itself is still
                    // there and no file would look deleted.
                    return new LinkCheck(LinkProblemKind.LinkPointsElsewhere,
                        "Linked folder: " + linkPath + " points to " +
                        (FloSyncJunction.ReadTarget(linkPath) ?? "another folder") + ", not to " + original + ".",
                        Pause: false, CreateLink: false);
                case LinkKind.Folder:
                    return new LinkCheck(LinkProblemKind.LinkIsFolder,
                        "Linked folder: " + linkPath + " is a normal folder on this PC, not the link to " + original +
                        ". Files saved there are not shared.",
                        Pause: false, CreateLink: false);
                default:
                    // Something else is in the link's place: not this folder's link. Leave it;
                    // the sync carries on as before.
                    return new LinkCheck(LinkProblemKind.LinkPointsElsewhere,
                        "Linked folder: " + linkPath + " is not the link to " + original + ".",
                        Pause: false, CreateLink: false);
            }
        }
        catch (Exception e)
        {
            // The text starts with MissingStart, so IsMissingWarning matches it.
            return new LinkCheck(LinkProblemKind.OriginalMissing,
                "Linked folder missing: " + original + " could not be looked at (" + e.Message + "). " +
                name + " is paused.",
                Pause: true, CreateLink: false);
        }
    }

    /// <summary>Whether two paths mean the same folder, ignoring case and a trailing slash.</summary>
    public static bool SamePath(string? a, string? b) =>
        string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Slashes become backslashes and all trailing backslashes go, so " C:/Share/A/ " becomes
    /// "C:\Share\A". Null becomes "".
    /// </summary>
    internal static string Norm(string? p) => (p ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
}
