/*
 * Reports the state of the device's configured data folder, and answers a setup request only by
 * confirming a folder that already exists; it never creates one. Current reads the folder path
 * through the injected delegate on each call, checks it with the injectable existence check and
 * takes an upper-case drive letter from the path root. EnsureAsync reuses Current and maps its
 * result to Ready with that letter or Failed with the fixed message. OfferedLetters always returns
 * an empty list.
 */
using Syderio.Modules.FloSync.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Services.OwnerSetup;

public sealed class ExistingDriveStep : IDriveSetupStep
{
    public const string NotAvailableMessage =
        "Making the drive from this screen is not ready in this version. "
        + "Open FloDrive in the left menu to set it up.";

    private readonly Func<string> _dataFolder;
    /// <summary>
    /// Defaults to Directory.Exists when the constructor gets null, so a caller can supply its own
    /// check instead of the file system.
    /// </summary>
    private readonly Func<string, bool> _directoryExists;

    public ExistingDriveStep(Func<string> dataFolder,
        Func<string, bool> directoryExists = null)
    {
        _dataFolder = dataFolder;
        _directoryExists = directoryExists ?? Directory.Exists;
    }

    public DriveState Current()
    {
        try
        {
            // A null, blank or missing folder all give the same empty state, with no letter and
            // every flag false.
            if (_dataFolder() is not { } configured
                || string.IsNullOrWhiteSpace(configured)
                || !_directoryExists(configured))
                return new DriveState(null, false, false, false);

            var root = Path.GetPathRoot(configured);
            // For example "d:\Data" has root "d:\" and gives 'D'; a root that does not start with
            // a letter, such as a network share's, gives a null letter.
            var letter = !string.IsNullOrEmpty(root) && char.IsLetter(root[0])
                ? char.ToUpperInvariant(root[0]) : (char?)null;

            // Reaching here means the folder exists, so Exists and SystemFolderReady are both set
            // to true together.
            return new DriveState(letter, true,
                letter == CompanyDrive.Current.Letter, true);
        }
        catch
        {
            // Any exception, from the delegate or from parsing the path, is reported as the empty
            // state instead of propagating.
            return new DriveState(null, false, false, false);
        }
    }

    public IReadOnlyList<char> OfferedLetters() => Array.Empty<char>();

    public Task<DriveSetupResult> EnsureAsync(char letter, IProgress<string> progress,
        CancellationToken ct)
    {
        // The requested letter, progress reporter and token are not used; the result depends only
        // on the current folder.
        _ = letter; _ = progress; _ = ct;

        var current = Current();
        // Ready needs both Exists and SystemFolderReady, which Current sets only together, so this
        // amounts to "the folder exists".
        return Task.FromResult(current.Exists && current.SystemFolderReady
            ? new DriveSetupResult(DriveSetupOutcome.Ready, current.Letter, null)
            : new DriveSetupResult(DriveSetupOutcome.Failed, null,
                NotAvailableMessage));
    }
}
