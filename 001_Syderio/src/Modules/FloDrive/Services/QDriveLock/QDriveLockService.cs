using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    /// <summary>
    /// The cloud side of the drive lock: leases and enrolment.
    /// </summary>
    public interface IQDriveLockCloud
    {
        /// <summary>The newest lease the cloud holds for the device, serialized.</summary>
        System.Threading.Tasks.Task<string> GetSignedLeaseAsync(string device);

        /// <summary>Record this machine's enrolment.</summary>
        System.Threading.Tasks.Task<bool> UploadEnrolmentAsync(string enrolmentJson);
    }
    /// <summary>
    /// The machine side of the drive lock: probing, enabling, locking and unlocking.
    /// </summary>
    public interface IQDriveLockMachine
    {
        bool IsInstalledSyderioInteractive();
        string MachineName { get; }

        bool IsServer();
        QDriveProbeResult Probe();
        /// <summary>
        /// Enabling takes two separate passwords, one for recovery and one for unlock.
        /// </summary>
        QDriveOpResult Enable(string recoveryPassword, string unlockPassword);

        /// <summary>Open W:QDrive with the unlock password.</summary>
        QDriveOpResult Unlock(string unlockPassword);
        /// <summary>
        /// Force asks for the lock even when the drive is busy.
        /// </summary>
        QDriveOpResult Lock(bool force);
    }
    /// <summary>
    /// Seals secrets at rest. Unseal must reverse Seal made by the same Kind.
    /// </summary>
    public interface IQDriveSecretSealer
    {
        string Kind { get; }
        byte[] Seal(byte[] plain);
        byte[] Unseal(byte[] sealedBytes);
    }
    /// <summary>
    /// Where the lock keeps its files and requests.
    /// </summary>
    public static class QDriveLockPaths
    {
        /// <summary>
        /// All lock files live in this machine-wide folder, so the watcher and the app share them.
        /// </summary>
        public const string Folder = @"C:\ProgramData\Syderio\QDriveLock";
        public const string StateFile = Folder + @"\state.json";
        public const string AllowanceFile = Folder + @"\allowance.json";
        public const string StatusFile = Folder + @"\status.json";
        public const string EnrolmentFile = Folder + @"\enrolment.json";

        /// <summary>The watcher's own record of what it has seen of W:QDrive.</summary>
        public const string WatcherStateFile = Folder + @"\watcher-state.json";

        /// <summary>The shared script the scheduled checker runs.</summary>
        public const string WatcherScript = @"C:\ProgramData\Syderio\Watch-QDriveLock.ps1";
        public const string Log = @"C:\ProgramData\Syderio\qdrive-lock.log";
        public const string RequestFolder = @"C:\ProgramData\Syderio\FloDriveRequests";
        /// <summary>
        /// Requests are dropped as files in this folder for the watcher to act on.
        /// </summary>
        public const string UnlockRequest = RequestFolder + @"\qdrive-unlock.request";
        public const string LockRequest = RequestFolder + @"\qdrive-lock.request";

        /// <summary>
        /// The scheduled task's name, which must match what the watcher was registered under.
        /// </summary>
        public const string WatcherTaskName = "FloDriveQLock";
        /// <summary>
        /// The command-line switch that starts the app as the lock agent.
        /// </summary>
        public const string AgentArgument = "--qdrive-lock-agent";
    }
    /// <summary>
    /// Why the drive is or is not allowed to open. Only Allowed opens it.
    /// </summary>
    public enum QDriveLockVerdict
    {
        NotEnrolled,
        NoLeaseYet,
        /// <summary>The lease claims nothing is owed.</summary>
        Disabled,
        Allowed,
        /// <summary>A lease is due but there is no real Syderio session to open it in. Says nothing about revocation.</summary>
        NoSyderioSession,
        Expired,
        Revoked,
        ClockWentBack,
        ShareMissing,
    }
}
