using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Syderio.Shared;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>
    /// The two elevated helper modes (--elevated-recovery and --repair-directory), and the checks
    /// on the protected machine files that the elevated and the normal copy both rely on.
    /// </summary>
    internal static class ProtectedRecoveryRunner
    {
        private const string MountScriptPath = @"C:\ProgramData\Syderio\Mount-FloDrive.ps1";
        private const string MountLogPath = @"C:\ProgramData\Syderio\flodrive-mount.log";
        /// <summary>The mutex the mount script holds while it mounts; see Open-FloCoordinationMutex.</summary>
        private const string MountMutexName = @"Global\Syderio.FloDriveMount";
        /// <summary>
        /// Write, delete, permission and ownership rights on a protected file, which only SYSTEM,
        /// Administrators and TrustedInstaller may hold.
        /// </summary>
        private const FileSystemRights UnsafeFileRights =
            FileSystemRights.Write |
            FileSystemRights.Delete |
            FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership;

        /// <summary>
        /// Where the elevated copy leaves its result. It lies in the protected machine folder, so
        /// the normal copy can tell a file the elevated copy wrote from one a user planted.
        /// </summary>
        internal static string ResultPath(Guid attempt)
        {
            return Path.Combine(InstallationDirectorySecurity.MachineDirectory, "Recovery Results", attempt.ToString("N") + ".json");
        }

        /// <summary>
        /// True when the machine folder's owner or rights are unsafe, or cannot be read. A missing
        /// folder is not repaired: it throws, since there is then no saved drive to recover.
        /// </summary>
        internal static bool NeedsDirectoryRepair()
        {
            try
            {
                ValidateDirectory(InstallationDirectorySecurity.MachineDirectory);
                return false;
            }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// --elevated-recovery: runs the protected mount script, which reconnects the saved VHDX
        /// at Q: and records its volume serial. A legacy record with no valid serial is first
        /// rebuilt from the protected scripts. The exit code is the mount script's (10: another
        /// mount is running, 14: Windows denied access), or 1 when this copy failed before it.
        /// </summary>
        internal static int Run(Guid attempt)
        {
            int exitCode;
            string error = "";
            try
            {
                ValidateDirectory(InstallationDirectorySecurity.MachineDirectory);
                ValidateFile(RecoveryCoordinator.StatePath, false);
                if (!RecoveryPolicy.ValidState(RecoveryCoordinator.ReadJson<MachineState>(RecoveryCoordinator.StatePath)))
                    LegacyInstallationMigration.RepairStateFromProtectedLegacyScript();
                ValidateFile(MountScriptPath, false);
                // The full path keeps a powershell.exe elsewhere on the path from being run
                // elevated.
                var powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
                using (var mount = Process.Start(new ProcessStartInfo(powershell,
                    "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + MountScriptPath + "\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    mount.WaitForExit();
                    exitCode = mount.ExitCode;
                }
                if (exitCode != 0)
                    error = "The FloDrive mount script ended with exit code " + exitCode + ".";
            }
            catch (Exception ex)
            {
                exitCode = 1;
                error = ex.Message;
            }
            SendResult(attempt, exitCode, error, ReadMountLogTail());
            return exitCode;
        }

        /// <summary>
        /// --repair-directory: gives the machine folder its protected owner and rights again. It
        /// first waits, up to 200 s (inside the window's 240 s wait), for a mount that an older
        /// repair left running, and holds the mount mutex while the rights change. Exit code 0
        /// when repaired, 10 when the older mount is still running, 1 on failure.
        /// </summary>
        internal static int RepairDirectory(Guid attempt)
        {
            int exitCode = 1;
            string error = "";
            try
            {
                using (var mountMutex = OpenCoordinationMutex(MountMutexName))
                {
                    bool owned;
                    try { owned = mountMutex.WaitOne(TimeSpan.FromSeconds(200)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        exitCode = 10;
                        error = "An older FloDrive repair is still running.";
                    }
                    else
                    {
                        try
                        {
                            InstallationDirectorySecurity.ProtectMachineDirectory();
                            exitCode = 0;
                        }
                        finally { mountMutex.ReleaseMutex(); }
                    }
                }
            }
            catch (Exception ex)
            {
                exitCode = 1;
                error = ex.Message;
            }
            SendResult(attempt, exitCode, error, "");
            return exitCode;
        }

        /// <summary>
        /// Throws unless the file exists, is no reparse point, has a trusted owner and grants no
        /// untrusted identity write, delete, permission or ownership rights. With
        /// requireHashSibling, its hash file (path + ".sha256" unless named) must pass the same
        /// checks and hold the file's SHA-256.
        /// </summary>
        internal static void ValidateFile(string path, bool requireHashSibling, string hashSiblingPath = null)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The protected recovery file is missing: " + path, path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The protected recovery file is redirected: " + path);
            var security = File.GetAccessControl(path);
            if (!InstallationDirectorySecurity.IsTrusted(security.GetOwner(typeof(SecurityIdentifier)).Value))
                throw new UnauthorizedAccessException("The protected recovery file has an untrusted owner: " + path);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow &&
                    !InstallationDirectorySecurity.IsTrusted(rule.IdentityReference.Value) &&
                    (InstallationDirectorySecurity.ExpandGenericRights(rule.FileSystemRights) & UnsafeFileRights) != 0)
                    throw new UnauthorizedAccessException("The protected recovery file grants unsafe access to an untrusted identity: " + path);
            if (!requireHashSibling) return;

            var sibling = hashSiblingPath ?? path + ".sha256";
            ValidateFile(sibling, false);
            string expected = File.ReadAllText(sibling).Trim();
            string actual;
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(path))
                actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The protected recovery file does not match its recorded hash: " + path);
        }

        /// <summary>
        /// Throws unless the folder exists, is no reparse point and passes the machine folder's
        /// owner and rights check.
        /// </summary>
        internal static void ValidateDirectory(string path)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("The protected recovery folder is missing: " + path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The protected recovery folder is redirected: " + path);
            InstallationDirectorySecurity.ValidateDirectorySecurity(new DirectoryInfo(path).GetAccessControl(), path);
        }

        /// <summary>
        /// Opens the mutex the mount script uses, or creates it as the script does: only SYSTEM
        /// and Administrators may use it, with an explicit medium integrity label.
        /// </summary>
        private static Mutex OpenCoordinationMutex(string name)
        {
            Mutex existing;
            if (Mutex.TryOpenExisting(name, MutexRights.Synchronize | MutexRights.Modify, out existing))
                return existing;
            var security = new MutexSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(sid, null), MutexRights.FullControl, AccessControlType.Allow));
            bool created;
            var mutex = new Mutex(false, name, out created, security);
            try
            {
                if (created) FloDriveMutexInterop.SetSharedIntegrity(mutex.SafeWaitHandle);
                return mutex;
            }
            catch
            {
                mutex.Dispose();
                throw;
            }
        }

        /// <summary>The last 20 lines of the mount log, read from its last 16 KiB; empty when unreadable.</summary>
        private static string ReadMountLogTail()
        {
            try
            {
                using (var stream = new FileStream(MountLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(Math.Max(0, stream.Length - 16 * 1024), SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var lines = reader.ReadToEnd().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                        return string.Join("\r\n", lines, Math.Max(0, lines.Length - 20), Math.Min(lines.Length, 20));
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Leaves the result in the protected result file and sends it over the attempt's channel.
        /// Either may fail (the window may have gone, the folder may be the one being repaired);
        /// the exit code still tells the window the outcome.
        /// </summary>
        private static void SendResult(Guid attempt, int exitCode, string error, string mountLogTail)
        {
            string json;
            using (var buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(RecoveryCoordinator.ElevatedRecoveryDetail)).WriteObject(buffer,
                    new RecoveryCoordinator.ElevatedRecoveryDetail { ExitCode = exitCode, Error = error, MountLogTail = mountLogTail });
                json = Encoding.UTF8.GetString(buffer.ToArray());
            }
            try
            {
                var path = ResultPath(attempt);
                ValidateDirectory(InstallationDirectorySecurity.MachineDirectory);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                ValidateDirectory(Path.GetDirectoryName(path));
                var bytes = Encoding.UTF8.GetBytes(json);
                using (var stream = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.Read,
                    4096, FileOptions.None, LegacyInstallationMigration.ProtectedStateAcl()))
                    stream.Write(bytes, 0, bytes.Length);
            }
            catch { }
            try { RecoveryResultChannel.Send(attempt, json); }
            catch { }
        }
    }
}
