using System;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// What the Keep switch of one shared folder can do from this computer.
    /// `Enabled` says whether it can be used right now, `Note` explains a
    /// disabled switch in a sentence a non-technical user reads.
    /// </summary>
    public sealed record FolderKeepAction(
        FolderKeepChoice Choice,
        string Label,
        bool Enabled,
        string Note);

    /// <summary>
    /// The pure decisions FloDrive's window holds.
    ///
    /// The folders shown here are the ones the owner manages on the FloSync page.
    /// Built WPF-free so a window change cannot silently change the rules.
    /// </summary>
    public static class FloDriveScreenPolicy
    {
        public const string KeepLabel = "Keep files on this PC";
        public const string FreeLabel = "Free up space";
        public const string AdvancedLabel = "Advanced";
        public const string ScreenTitle = "FloDrive";
        // This computer gets exactly the folders the owner's FloSync page
        // decides.
        public const string FoldersExplanation =
            "These are the folders this computer gets. The owner chooses them on the " +
            "FloSync page, so they cannot be changed here.";
        public const string NoFoldersText = "This computer does not get any folders yet.";
        public const string NotRunningText = "FloDrive is not running on this computer right now.";
        public const string KeepNoteLocked =
            "This computer is set to keep every file, so this cannot be changed here.";
        public const string KeepNoteNoPlaceholders = "All files of this folder are on this computer.";

        // The repair and setup buttons name the company drive's root.
        public static string RepairLabel => "Repair " + CompanyDrive.Current.Root + " drive";
        public static string CreateLabel => "Set up the " + CompanyDrive.Current.Root + " drive";

        /// <summary>
        /// Set up is offered only when the drive is missing and FloDrive does not
        /// already own it.
        /// </summary>
        public static bool ShowCreate(bool qPresent, bool floDriveIsOurs) =>
            !qPresent && !floDriveIsOurs;

        /// <summary>
        /// The standard company keeps the wording that names the FloSync page; every
        /// other company is pointed at the FloDrive page.
        /// </summary>
        public static string FoldersExplanationFor(bool isPrilebexCompany) =>
            isPrilebexCompany
                ? FoldersExplanation
                : FoldersExplanation.Replace("FloSync page", "FloDrive page");

        /// <summary>
        /// The sentence shown when a folder's Keep switch could not be changed,
        /// naming the given product.
        /// </summary>
        public static string ChangeFailedText(string productName) =>
            productName + " could not change this folder right now.";

        /// <summary>
        /// The Advanced switch is offered only to the standard company.
        /// </summary>
        public static bool ShowAdvanced(bool isPrilebexCompany) => isPrilebexCompany;

        /// <summary>
        /// A missing, stopped or mode-less folder yields a disabled switch with no label; every
        /// other folder gets a label naming the opposite of its current choice.
        /// </summary>
        public static FolderKeepAction ActionFor(InPlaceFolderInfo? info)
        {
            // Null and not running are checked before Mode is read, so a null info never reaches
            // the property access.
            if (info == null || !info.Running || info.Mode == InPlaceMode.None)
                return new FolderKeepAction(FolderKeepChoice.None, "", false, KeepNoteNoPlaceholders);
            // FolderKeepAll counts as keep-everything even if the mode says otherwise;
            // a folder that keeps everything offers "Free up space".
            bool keepAll = info.Mode == InPlaceMode.KeepAll || info.FolderKeepAll;
            // Choice is the current state, not the action: a keep-all folder reports Keep and its
            // label offers Free up space.
            FolderKeepChoice choice = keepAll ? FolderKeepChoice.Keep : FolderKeepChoice.Free;
            string label = keepAll ? FreeLabel : KeepLabel;
            // A locked switch still reports the real choice and label so the user sees the state,
            // only the toggle is disabled.
            if (info.SwitchLocked)
                return new FolderKeepAction(choice, label, false, KeepNoteLocked);
            return new FolderKeepAction(choice, label, true, "");
        }

        /// <summary>
        /// Null when None was picked, otherwise the reply of
        /// <paramref name="setFolderKeepAll"/>.
        /// </summary>
        public static string? Apply(
            Func<string, bool, string> setFolderKeepAll, string folderId, FolderKeepChoice choice) =>
            choice == FolderKeepChoice.None ? null : setFolderKeepAll(folderId, choice == FolderKeepChoice.Keep);

        /// <summary>The drive-status sentence with the default product name.</summary>
        public static string DriveStatusText(bool qPresent, bool qHealthy) =>
            DriveStatusText(qPresent, qHealthy, "Syderio");

        /// <summary>The drive-status sentence naming the given product.</summary>
        public static string DriveStatusText(bool qPresent, bool qHealthy, string productName)
        {
            // The root is read on every call, so the wording follows whichever company drive is
            // current.
            string letter = CompanyDrive.Current.Root;
            // Health wins over presence: a healthy drive reads as ready even when qPresent is
            // false.
            return qHealthy
                ? "The " + letter + " drive is ready."
                : qPresent
                    ? "The " + letter + " drive is there, but " + productName + " could not confirm it is " +
                      "your FloDrive disk."
                    : "The " + letter + " drive is not there. Use " + RepairLabel + " and Windows reconnects it within a minute.";
        }

        /// <summary>Right column: "All files are on this PC" when the folder is
        /// complete, otherwise how many of its files are here so far.</summary>
        public static string OnThisPcText(FloSyncFolderView folder)
        {
            var info = folder.InPlace;
            // A count is shown only for a running placeholder folder that is missing files; zero
            // global files, or local counts at or above the global count, fall back to the
            // complete wording. Example: 40 local of 120 global gives "40 of 120 files are on this
            // PC".
            if (info != null && info.Running && info.Mode != InPlaceMode.None &&
                folder.GlobalFiles > 0 && folder.LocalFiles < folder.GlobalFiles)
                return folder.LocalFiles + " of " + folder.GlobalFiles + " files are on this PC";
            return "All files are on this PC";
        }

        /// <summary>The folder's status in a short label derived from its health;
        /// any other health shows the folder's own status text.</summary>
        public static string StatusLabel(FolderRow row)
        {
            // Not checked shows as Listed, since the folder is still one this computer gets.
            switch (row.Health)
            {
                case FolderHealth.UpToDate: return "Up to date";
                case FolderHealth.Paused: return "Paused";
                case FolderHealth.Problem: return "Needs attention";
                case FolderHealth.NotChecked: return "Listed";
                default: return row.StatusText;
            }
        }
    }
}
