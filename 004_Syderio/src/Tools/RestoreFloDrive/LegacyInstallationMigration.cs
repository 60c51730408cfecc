/*
 * Rebuilds the machine FloDrive state file from an existing legacy state, but only after protected
 * legacy scripts independently confirm the same VHD location. The caller must be elevated. The
 * state file is read with a size limit and its path normalized, and that VHD must be a plain file
 * on a ready fixed local drive. Each protected legacy script that opens and validates must contain
 * exactly one literal $vhdx and $letter assignment that matches the state. At least one script
 * must confirm the path. The new state is then written through a temporary file with a fixed
 * protected ACL, with the volume serial cleared.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>One-time migration only for files already protected and owned by SYSTEM/Administrators.</summary>
    internal static class LegacyInstallationMigration
    {
        /// <summary>
        /// Limits of 64 KiB for the state file and 1 MiB per script, checked against the file
        /// length before any content is read.
        /// </summary>
        private const int MaximumStateBytes = 64 * 1024;
        private const int MaximumScriptBytes = 1024 * 1024;
        /// <summary>
        /// Fixed candidate paths. Missing files, and files that fail to open or validate, are
        /// skipped, but at least one must confirm the location.
        /// </summary>
        private static readonly string[] ProtectedScripts =
        {
            @"C:\ProgramData\Syderio\Mount-FloDrive.ps1", @"C:\ProgramData\Syderio\Mount-FloDrive.bak.ps1",
            @"C:\ProgramData\Syderio\Watch-FloDrive.ps1", @"C:\ProgramData\Syderio\Watch-FloDrive.bak.ps1"
        };
        /// <summary>
        /// Multiline mode makes ^ and $ match at each line break, so the assignment must fill its
        /// whole line. The value is a single-quoted PowerShell literal in which a doubled quote
        /// stands for one quote, and an optional trailing comment is allowed. For example, $vhdx =
        /// 'D:\It''s.vhdx' # x captures D:\It''s.vhdx.
        /// </summary>
        private static readonly Regex VhdAssignment = new Regex(
            @"^[\t ]*\$vhdx[\t ]*=[\t ]*'(?<value>(?:''|[^'\r\n])*)'[\t ]*(?:#.*)?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex LetterAssignment = new Regex(
            @"^[\t ]*\$letter[\t ]*=[\t ]*'(?<value>(?:''|[^'\r\n])*)'[\t ]*(?:#.*)?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        internal static void RepairStateFromProtectedLegacyScript()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Legacy FloDrive state repair requires elevation.");
            }
            ProtectedRecoveryRunner.ValidateDirectory(@"C:\ProgramData\Syderio");
            var statePath = @"C:\ProgramData\Syderio\flodrive.json";
            MachineState existing;
            // The reader detects a byte-order mark and leaves the stream open, while the outer
            // using disposes it. A state that deserializes to null is an error.
            using (var stateStream = OpenBoundedRead(statePath, MaximumStateBytes, "legacy machine state"))
            using (var reader = new StreamReader(stateStream, Encoding.UTF8, true, 4096, true))
                existing = RecoveryCoordinator.ReadJsonText<MachineState>(reader.ReadToEnd()) ??
                    throw new IOException("The legacy FloDrive state is empty.");
            if (!RecoveryPolicy.ValidStateLocation(existing))
                throw new IOException("The legacy FloDrive state does not contain a valid saved location or serial.");
            // The full path is used so that it compares equal, case-insensitively, with the full
            // paths returned by ReadProtectedScriptPath.
            var expectedPath = Path.GetFullPath(existing.VhdPath);
            ValidateExistingLocalVhd(expectedPath);

            string scriptPath = null;
            foreach (var candidate in ProtectedScripts)
            {
                if (!File.Exists(candidate)) continue;
                FileStream stream = null;
                try
                {
                    // The stream is opened before validation and kept open with read-only sharing,
                    // so no other handle can write the file between the check and the read.
                    stream = OpenBoundedRead(candidate, MaximumScriptBytes, "protected legacy script");
                    ProtectedRecoveryRunner.ValidateFile(candidate, false, null);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    if (stream != null) stream.Dispose();
                    continue;
                }
                using (stream)
                using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                {
                    var candidatePath = ReadProtectedScriptPath(reader.ReadToEnd());
                    // A script that opens and validates but names another path stops the whole
                    // migration instead of being skipped.
                    if (!string.Equals(candidatePath, expectedPath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Protected legacy scripts and the saved state disagree about the VHD location.");
                    if (scriptPath != null && !string.Equals(scriptPath, candidatePath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Protected legacy scripts contain conflicting VHD locations.");
                    scriptPath = candidatePath;
                }
            }
            if (scriptPath == null)
                throw new IOException("No independently protected legacy mount or watchdog script confirmed the saved VHD location.");
            // The VHD is checked again just before writing, since time has passed during the
            // script scan.
            ValidateExistingLocalVhd(scriptPath);

            // The letter and mode are fixed to match what the scripts were required to contain.
            // The serial is cleared because the scripts give no source for it.
            var recovered = new MachineState { Letter = "Q", VhdPath = expectedPath, Mode = "vhdx", VolumeSerial = null };
            WriteProtectedStateAtomically(statePath, recovered);
        }

        internal static string ReadProtectedScriptPath(string script)
        {
            // Multiline $ matches only before \n, so without this normalization a trailing \r
            // would fail to match on lines ending in CRLF.
            script = script.Replace("\r\n", "\n");
            var vhd = ReadSingleAssignment(VhdAssignment, script, "$vhdx");
            var letter = ReadSingleAssignment(LetterAssignment, script, "$letter");
            // The comparison is case-insensitive, so 'q' is accepted; any other letter fails.
            if (!string.Equals(letter, "Q", StringComparison.OrdinalIgnoreCase))
                throw new IOException("A protected legacy script does not describe the Q drive.");
            if (!RecoveryPolicy.IsLocalContainerPath(vhd))
                throw new IOException("A protected legacy script contains an invalid VHD location.");
            return Path.GetFullPath(vhd);
        }

        /// <summary>
        /// The caller owns the returned stream. A missing file, a reparse point or an oversized
        /// file throws IOException; in the size case the stream is closed first. For example, a
        /// 70,000-byte state file is over the 65,536-byte limit.
        /// </summary>
        private static FileStream OpenBoundedRead(string path, int maximumBytes, string description)
        {
            if (!File.Exists(path)) throw new IOException("The " + description + " is missing: " + path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The " + description + " is redirected: " + path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maximumBytes)
            {
                stream.Dispose();
                throw new IOException("The " + description + " is larger than the permitted limit.");
            }
            return stream;
        }

        private static string ReadSingleAssignment(Regex expression, string script, string variable)
        {
            var matches = expression.Matches(script);
            // Zero matches or two or more matches both fail, so a script cannot hide a second
            // assignment.
            if (matches.Count != 1)
                throw new IOException("A protected legacy script must contain exactly one literal " + variable + " assignment.");
            // Turns the doubled quotes of the literal back into single quotes.
            return matches[0].Groups["value"].Value.Replace("''", "'");
        }

        /// <summary>
        /// Walks the parents of the VHD up to its drive root and rejects any reparse point along
        /// the way. For D:\Images\Disk.vhdx, D:\Images is checked, then D:\ matches the root once
        /// trailing backslashes are trimmed, and the loop stops. Reaching null without matching the
        /// root means the path left that root.
        /// </summary>
        private static void ValidateExistingLocalVhd(string path)
        {
            if (!RecoveryPolicy.IsLocalContainerPath(path) || !File.Exists(path))
                throw new IOException("The confirmed legacy VHD file is unavailable.");
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The confirmed legacy VHD file is redirected.");
            var root = Path.GetPathRoot(path) ?? throw new IOException("The confirmed legacy VHD has no local drive root.");
            var drive = new DriveInfo(root);
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                throw new IOException("The confirmed legacy VHD is not on a ready fixed local drive.");
            ProtectedRecoveryRunner.ValidateDirectory(root);
            var parent = Directory.GetParent(path);
            while (parent != null)
            {
                if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The confirmed legacy VHD parent path is redirected: " + parent.FullName);
                if (string.Equals(parent.FullName.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    break;
                parent = parent.Parent;
            }
            if (parent == null) throw new IOException("The confirmed legacy VHD escaped its fixed drive root.");
        }

        private static void WriteProtectedStateAtomically(string statePath, MachineState state)
        {
            ProtectedRecoveryRunner.ValidateDirectory(Path.GetDirectoryName(statePath));
            // A random name in the same directory as the state file, so File.Replace works within
            // a single volume; CreateNew never reuses a file that is already there.
            var temporaryPath = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var protectedAcl = ProtectedStateAcl();
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                    FileSystemRights.Write, FileShare.Read, 4096, FileOptions.None, protectedAcl))
                {
                    var bom = new UTF8Encoding(true).GetPreamble();
                    stream.Write(bom, 0, bom.Length);
                    new DataContractJsonSerializer(typeof(MachineState)).WriteObject(stream, state);
                    // Flushing to disk before the swap means the replace cannot install a file
                    // whose data is still only in memory.
                    stream.Flush(true);
                }
                // File.Replace requires the target to exist, which holds here because the state
                // was read from it earlier.
                File.Replace(temporaryPath, statePath, null);
                // The protected ACL is applied again after the swap, so the final file carries it
                // whatever the replace preserved from the old file.
                File.SetAccessControl(statePath, protectedAcl);
                ProtectedRecoveryRunner.ValidateFile(statePath, false, null);
            }
            finally
            {
                // The temporary file still exists only if a step before or during the replace
                // failed; it is removed then.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// A protected ACL with no inherited rules: Administrators own the file, SYSTEM and
        /// Administrators have full control, and Users can only read.
        /// </summary>
        internal static FileSecurity ProtectedStateAcl()
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var type in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(type, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
            }
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Read, AccessControlType.Allow));
            return security;
        }
    }
}
