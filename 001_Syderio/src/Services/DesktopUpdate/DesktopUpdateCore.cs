using System.Text.Json;
using Microsoft.Win32;

namespace Syderio.Services.DesktopUpdate
{
    /// <summary>What Windows says about the scheduled task. Unknown means Windows could not answer.</summary>
    public enum TaskProbe { Present, Missing, Unknown }

    /// <summary>
    /// UacFallback is used when the update service cannot take the install.
    /// </summary>
    public enum DesktopUpdateRoute { WaitForService, UacFallback }

    /// <summary>Why a staged installer is rejected. Every non-None value is a refusal to run.</summary>
    public enum InstallerRejection
    {
        /// <summary>
        /// Only None lets the installer run.
        /// </summary>
        None,
        Missing,
        SizeOutOfBounds,
        NotSigned,
        SignatureInvalid,
        SignerNotPinned,
        VersionUnreadable,
        NotNewer
    }

    /// <summary>The updater's sanctioned exit codes. Tests pin every value so a renumbering
    /// cannot silently change what the service interprets.</summary>
    public static class DesktopUpdateExit
    {
        /// <summary>
        /// The service reads these numbers, so each value is fixed and must not change.
        /// </summary>
        public const int Done = 0;                   // refusal already logged and reported
        public const int UpdateReady = 10;           // scheduled task requested; waiting for the service
        public const int FolderUnsafe = 20;
        public const int CouldNotStage = 21;
        public const int Rejected = 22;              // hash / signature / signer / version
        public const int NotAllowed = 23;
        public const int NoInstalledVersion = 25;    // this machine's version could not be read — nothing safe to compare or run
        public const int StillRunning = 30;
        public const int StagedFailedRecheck = 31;
        public const int Usage = 40;
        public const int Unexpected = 99;
    }

    /// <summary>
    /// Started alone means the process launched in the user's session.
    /// </summary>
    public enum LaunchOutcome { Started, NoUserInSession, DifferentUser, ElevatedToken, Failed }
}
