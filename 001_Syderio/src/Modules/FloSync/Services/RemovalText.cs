using System.Globalization;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the removal balloon and the folder dialog say.</summary>
public static class RemovalText
{
    /// <summary>The folder dialog's text, the long sentences because there is room for them there</summary>
    public static string Of(RemovalNotice n)
    {
        var sb = new StringBuilder();
        // Everyone picks whether the owner removed it for all or only for this PC.
        sb.Append("Your copy of ").Append(n.FolderName).Append(" was removed from this PC because the owner ").Append(n.Everyone
            ? "removed this folder for everyone."
            : "took this folder away from this PC.");
        // Kept files are only mentioned together with the folder they sit in. With no folder to
        // point to, the count is not stated.
        if (n.Kept > 0 && !string.IsNullOrEmpty(n.KeptFolder))
            sb.Append(' ').Append(Files(n.Kept)).Append(n.Kept == 1 ? " that was" : " that were")
                .Append(" only on this PC or could not go to the Recycle Bin ")
                .Append(n.Kept == 1 ? "is" : "are").Append(" kept in ").Append(n.KeptFolder).Append('.');
        // Recycled files are named apart from kept ones, because the server still has them.
        if (n.Recycled > 0)
            sb.Append(' ').Append(Files(n.Recycled)).Append(n.Recycled == 1 ? " that is" : " that are")
                .Append(" also on the server went to the Recycle Bin.");
        // The reassurance is shown only when no file was kept or recycled.
        if (n.Kept == 0 && n.Recycled == 0)
            sb.Append(" No file of yours was on this PC only, so nothing was lost.");
        return sb.ToString();
    }

    /// <summary>The balloon, short</summary>
    public static string Balloon(RemovalNotice n) =>
        "Your copy of " + n.FolderName + " was removed from this PC. "
        + (n.Kept > 0
            ? "Files that were only on this PC are kept, open FloSync to see where."
            : "Nothing of yours was lost.");

    /// <summary>The balloon after <paramref name="folders"/> of them have been removed at once, kept or
    /// not, so it says the shape of it without listing a row per folder</summary>
    public static string Balloon(int folders, bool anyKept) =>
        // Keep wording neutral (avoid suggesting blame) and emphasize preservation.
        folders.ToString(CultureInfo.InvariantCulture) + " folders were removed from this PC. "
        + (anyKept
            ? "Files that were only on this PC are kept, open FloSync to see where."
            : "Nothing of yours was lost.");

    /// <summary>
    /// Invariant "N0" groups digits the same on every PC: 1234 gives "1,234 files", and 1 gives "1
    /// file".
    /// </summary>
    static string Files(int n) => n.ToString("N0", CultureInfo.InvariantCulture) + (n == 1 ? " file" : " files");
}
