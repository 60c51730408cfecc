using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FloDrive.Views;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Decisions and texts for the first-run setup of the Flo drive (Q:): whether to offer the setup, which path
/// the first run takes, how long to wait for the General folder, where to look for the Resilio installer,
/// and the wording of the prompts.
/// </summary>
internal static class FirstRunBootstrapPolicy
{
    // "flosync" is the engine value Syderio Setup writes.
    public const string FloSyncEngine = "flosync";

    /// <summary>True when this machine must not sit in the legacy shared folder picker.</summary>
    public static bool NeedsFloDriveSetup(bool qExists, bool qDataFolderValid, string detected)
        => string.IsNullOrWhiteSpace(detected) && (!qExists || !qDataFolderValid);

    /// <summary>
    /// True when this machine should be steered toward the Flo drive (Q:) setup screen: setup is needed and
    /// either Q: is missing or the Flo drive is configured on this machine.
    /// </summary>
    public static bool ShouldOfferFloDriveSetup(bool needsSetup, bool qExists, bool floDriveConfiguredHere)
    {
        if (!needsSetup) return false;
        // With Q: present but not configured here, the drive belongs elsewhere, so Flo drive setup
        // is not offered.
        if (!qExists) return true;
        return floDriveConfiguredHere;
    }

    /// <summary>True when Q: exists and either the Flo drive is configured here or the General folder is present.</summary>
    public static bool FloDriveExistsAfterSetup(bool qExists, bool floDriveConfiguredHere, bool generalFolderPresent)
        => qExists && (floDriveConfiguredHere || generalFolderPresent);

    /// <summary>True when the engineering Flo drive (Q:) window is used for this company.</summary>
    public static bool UsesEngineeringFloDriveWindow(bool isPrilebexCompany) => isPrilebexCompany;

    /// <summary>
    /// Plain-word line shown when the Flo drive (Q:) setup window will not open.
    /// </summary>
    public static string SetupWindowFailedText(bool isPrilebexCompany, string productName) => isPrilebexCompany
        ? "Syderio could not open the Flo drive setup screen.\n\nPlease select the shared SydeRio folder by hand instead, or ask the office for help."
        : $"{productName} could not open the FloDrive screen.\n\nClose {productName} and open it again. If this keeps happening, email help@support.example.";

    /// <summary>
    /// Caps how long Syderio waits for the General folder to sync before offering the other choices.
    /// </summary>
    public static readonly TimeSpan GeneralSyncWaitLimit = TimeSpan.FromMinutes(20);

    /// <summary>
    /// How often the wait window re-checks for the synced shared folder.
    /// </summary>
    public static readonly TimeSpan GeneralSyncPollInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// True while the time waited is still under the limit.
    /// </summary>
    public static bool ShouldKeepWaiting(TimeSpan elapsed, TimeSpan limit) => elapsed < limit;

    /// <summary>
    /// Starts the GeneralSync wait clock after the setup pass, with no join passes counted yet.
    /// </summary>
    public static (DateTime StartedAt, int JoinPassesThisSession) StartWaitAfterSetupPass(DateTime nowUtc)
        => (nowUtc, 0);

    /// <summary>
    /// True when a later sign-in prompt must not run because the account window already signed this person in.
    /// </summary>
    public static bool ShouldSuppressLaterSignInPrompt(bool dialogShown, bool signedIn)
        => dialogShown && signedIn;

    /// <summary>
    /// Where the Resilio Sync installer can be, in the order worth looking, without duplicates.
    /// </summary>
    public static IReadOnlyList<string> ResilioInstallerCandidates(
        string fileName,
        string? proofSource,
        string? appBaseDirectory,
        string? floDriveInstallerFolder,
        string downloadsFolder,
        string desktopFolder)
    {
        var candidates = new List<string>();

        void Add(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            var path = Path.Combine(folder, fileName);
            // Paths compare case-insensitively as Windows does, so a Downloads folder equal to the
            // app folder appears once; the first position is kept.
            if (!candidates.Contains(path, StringComparer.OrdinalIgnoreCase)) candidates.Add(path);
        }

        Add(proofSource);
        Add(appBaseDirectory);
        Add(floDriveInstallerFolder);
        Add(downloadsFolder);
        Add(desktopFolder);

        return candidates;
    }

    public enum FirstRunPath { Legacy, CloudJoin }

    /// <summary>
    /// Decides whether this first run takes the old shared-folder/mapping path or the new GeneralSync cloud join.
    ///
    /// The cloud path only claims signed-in machines on the flosync engine that have no SydeRio folder at all:
    /// no detected Flo, no valid data folder, and no Q: that was set up elsewhere.
    /// </summary>
    public static FirstRunPath ChooseFirstRun(
        string engine,
        bool qExists,
        bool qDataFolderValid,
        string detected,
        bool signedInMember,
        bool floDriveConfiguredHere)
    {
        // Null or padded engine values are tolerated; anything other than flosync keeps the legacy
        // path.
        if (!string.Equals(engine?.Trim(), FloSyncEngine, StringComparison.OrdinalIgnoreCase))
            return FirstRunPath.Legacy;

        if (!signedInMember) return FirstRunPath.Legacy;

        // Any sign of an existing shared folder keeps this machine on the legacy path so existing
        // data is not replaced.
        if (!string.IsNullOrWhiteSpace(detected) || qDataFolderValid)
            return FirstRunPath.Legacy;

        // Q: exists but was not configured here, so it stays on the legacy path.
        if (qExists && !floDriveConfiguredHere)
            return FirstRunPath.Legacy;

        return FirstRunPath.CloudJoin;
    }

    public enum CloudJoinStep { CreateFloDrive, MakeSystemFolder, Done, QIsNotOurs }

    /// <summary>
    /// The single, deterministic ordering the join runs in.
    ///
    /// CreateFloDrive first: nothing else is possible without Q:. MakeSystemFolder only once Q: is ours.
    /// </summary>
    public static CloudJoinStep NextCloudJoinStep(bool qExists, bool floDriveIsOurs, bool systemFolderReady)
    {
        if (!qExists) return CloudJoinStep.CreateFloDrive;
        // Q: exists but Syderio did not make it.
        if (!floDriveIsOurs) return CloudJoinStep.QIsNotOurs;
        if (!systemFolderReady) return CloudJoinStep.MakeSystemFolder;
        return CloudJoinStep.Done;
    }

    public const string CloudJoinPromptTitle = "Create the Flo drive (Q:) now";
    public const string CloudJoinPromptText =
        "This computer is not connected to your company's Flo drive (Q:) yet.\n\n" +
        "Syderio will set it up now.\n" +
        "   1. Create the Flo drive (Q:) on this computer. Windows will ask once for administrator permission.\n" +
        "   2. Get your company's folder list. This happens by itself in the background and can take a few minutes.\n\n" +
        "Yes = create the Flo drive (Q:) now (recommended)\n" +
        "No or Cancel = choose the shared folder manually instead\n" +
        "(you can still exit Syderio from the manual folder step)";

    /// <summary>
    /// The base text is first adapted to the drive letter, and the replacements only take effect
    /// while the strings match CloudJoinPromptText word for word.
    /// </summary>
    public static string CloudJoinPromptTextFor(CompanyDrive drive, string productName) =>
        CloudJoinPromptTextFor(drive)
            .Replace("Syderio will set it up now.", $"{productName} will set it up now.")
            .Replace(
                "No or Cancel = choose the shared folder manually instead\n(you can still exit Syderio from the manual folder step)",
                $"No or Cancel = not now. {productName} closes and asks again when you open it.");

    // Shown when the company lookup fails before any change happens.
    public const string CloudCheckWaitTitle = "Checking your company";

    public static string CloudCheckWaitText(string productName) =>
        $"{productName} could not reach your company's account yet. This computer may be offline, the connection may be slow, or you are not signed in.\n\n" +
        "Nothing has been changed on this computer.\n\n" +
        "Yes = check again\n" +
        $"No = close {productName} for now";

    public static string CloudJoinNotFinishedText(string productName) =>
        $"{productName} needs its drive before it can start. Nothing has been changed on this computer. Open {productName} again to finish setting it up.";

    /// <summary>
    /// Every "(Q:)" in the text becomes the company's drive root, for example "(R:)".
    /// </summary>
    public static string CloudJoinPromptTitleFor(CompanyDrive drive) =>
        CloudJoinPromptTitle.Replace("(Q:)", $"({drive.Root})");

    public static string CloudJoinPromptTextFor(CompanyDrive drive) =>
        CloudJoinPromptText.Replace("(Q:)", $"({drive.Root})");

    public const string CloudJoinStatusTitle = "Joining your company";
    public const string CloudJoinStatusLine = "Getting your company's folder list. This can take a few minutes.";

    /// <summary>
    /// Status line while the GeneralSync join is still running for a native company.
    /// Returns null for other companies or once the list has arrived.
    /// </summary>
    public static string? CloudJoinStatus(bool nativeCompany, bool companyListsArrived)
    {
        // A null result means no status line should be shown.
        if (!nativeCompany || companyListsArrived) return null;
        return CloudJoinStatusLine;
    }
}
