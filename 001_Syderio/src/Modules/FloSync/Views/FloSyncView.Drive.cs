using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FloSync.Services;

#pragma warning disable CS1591

namespace Syderio.Modules.FloSync.Views
{
    internal sealed record DriveListRow(string Name, string RelativePath, DriveFolderKind Kind,
        FloSyncFolderView Folder, int Depth, bool Orphan = false)
    {
        /// <summary>
        /// Null for rows with no FloSyncFolderView.
        /// </summary>
        public string FolderId => Folder?.Id;
    }

    /// <summary>
    /// Turns the keep-on-every-PC button's folder choice into an entry for the sync's companion file.
    /// </summary>
    public static class KeepOnEveryPcInput
    {
        /// <summary>
        /// The entry a folder the dialog picked is saved under: a path relative to the shared folder
        /// it was picked from. It is null and a reason wherever the pick cannot be kept: the shared
        /// folder itself, a folder outside it, and anything FolderKeepList.NormalizePath refuses.
        /// </summary>
        public static string RelativeInside(string folderPath, string chosen, out string error)
        {
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(chosen))
                {
                    error = "Choose a folder.";
                    return null;
                }
                // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal, and the
                // root + "\\" prefix test below keeps a sibling such as "C:\AB" from passing as
                // inside "C:\A".
                var root = Path.GetFullPath(folderPath).TrimEnd('\\');
                var full = Path.GetFullPath(chosen).TrimEnd('\\');
                // Compared without case, as Windows paths are. For example, root "C:\Share" with
                // chosen "c:\share\Docs\x" gives "Docs\x" before normalizing.
                if (!full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Equal to the root only after the prefix test failed, so this picks the
                    // clearer message for the shared folder itself.
                    error = string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                        ? "Choose a folder inside this folder, not the folder itself."
                        : "Choose a folder inside this folder.";
                    return null;
                }
                var relative = FolderKeepList.NormalizePath(full.Substring(root.Length + 1));
                if (relative == null)
                {
                    error = "That folder cannot be kept on every PC.";
                    return null;
                }
                return relative;
            }
            catch
            {
                // Path.GetFullPath throws on malformed or unsupported paths; any such failure
                // reads as a folder outside.
                error = "Choose a folder inside this folder.";
                return null;
            }
        }
    }

    public static class SpeedLimitInput
    {
        /// <summary>
        /// Reads what was typed as a bandwidth number in megabit a second.
        /// Comma or point both accepted; an empty box reads as unlimited.
        /// False when the text is not a positive number.
        /// </summary>
        public static bool TryParse(string text, out double? mbit)
        {
            mbit = null;
            // The comma is turned into a point and parsed with the invariant culture, so "2,5" and
            // "2.5" both give 2.5 whatever the PC's locale.
            var trimmed = (text ?? "").Trim().Replace(',', '.');
            // Empty or all-space text succeeds with mbit null, meaning unlimited.
            if (trimmed.Length == 0) return true;

            // NaN, infinity, zero and negatives are refused; a null mbit is kept only for the
            // empty box.
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                || double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
                return false;

            mbit = value;
            return true;
        }

        /// <summary>
        /// Reads a schedule; an empty box means no schedule.
        /// False when the text is not a schedule NormalizeTime keeps.
        /// </summary>
        public static bool TryParseTime(string text, out string time)
        {
            time = null;
            // Whitespace only counts as no schedule and succeeds with time null; otherwise success
            // depends on NormalizeTime returning non-null.
            if (string.IsNullOrWhiteSpace(text)) return true;
            time = CloudBandwidthLimit.NormalizeTime(text);
            return time != null;
        }
    }
}
