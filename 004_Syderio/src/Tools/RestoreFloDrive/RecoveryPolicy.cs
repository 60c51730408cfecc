using System;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>
    /// The rules recovery applies to the saved drive record, the volume found at Q: and the
    /// watchdog's pause marker. They compare text only, so they touch no Windows API.
    /// </summary>
    internal static class RecoveryPolicy
    {
        private const string DriveLetter = "Q";
        private const string ContainerMode = "vhdx";
        private const string ContainerExtension = ".vhdx";
        private const string VolumeFormat = "NTFS";
        private const string VolumeLabel = "FloDrive";

        /// <summary>
        /// The saved location alone: letter Q, VHDX mode and a local container path. The serial
        /// may still be missing, as it is in a legacy record.
        /// </summary>
        internal static bool ValidStateLocation(MachineState state)
        {
            return state != null &&
                string.Equals(state.Letter, DriveLetter, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(state.Mode, ContainerMode, StringComparison.OrdinalIgnoreCase) &&
                IsLocalContainerPath(state.VhdPath);
        }

        /// <summary>The full record: a valid location and a volume serial of 8 hex digits.</summary>
        internal static bool ValidState(MachineState state)
        {
            return ValidStateLocation(state) && IsVolumeSerial(state.VolumeSerial);
        }

        /// <summary>
        /// Only a fully qualified drive-letter path to a .vhdx file counts, such as
        /// "D:\FloDrive\FloDrive.vhdx". A network path, a device path, a stream name or a file on
        /// Q: itself (the drive the file provides) does not.
        /// </summary>
        internal static bool IsLocalContainerPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length <= 3 + ContainerExtension.Length)
                return false;
            char letter = char.ToUpperInvariant(path[0]);
            return letter >= 'A' && letter <= 'Z' && letter != DriveLetter[0] &&
                path[1] == ':' && path[2] == '\\' &&
                path.IndexOf(':', 2) < 0 && path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|', '\0' }) < 0 &&
                path.EndsWith(ContainerExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The volume is the saved FloDrive when it is NTFS, labelled FloDrive, and its serial
        /// (8 upper-case hex digits) equals the saved one. A record without a valid serial never
        /// matches.
        /// </summary>
        internal static bool VolumeMatches(string driveFormat, string volumeLabel, string volumeSerial, string savedSerial)
        {
            return string.Equals(driveFormat, VolumeFormat, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(volumeLabel, VolumeLabel, StringComparison.OrdinalIgnoreCase) &&
                IsVolumeSerial(savedSerial) &&
                string.Equals(volumeSerial, savedSerial.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The pause token the watchdog recorded for this session and user, when the marker was
        /// written on this machine for the saved drive file; otherwise null.
        /// </summary>
        internal static string TokenFor(WatchdogMarker marker, string vhdPath, string machine, int sessionId, string userSid)
        {
            if (marker == null || marker.Sessions == null ||
                !string.Equals(marker.Machine, machine, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(marker.VhdPath) ||
                !string.Equals(marker.VhdPath, vhdPath, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(userSid))
                return null;
            foreach (var session in marker.Sessions)
            {
                Guid token;
                if (session != null && session.SessionId == sessionId &&
                    string.Equals(session.UserSid, userSid, StringComparison.OrdinalIgnoreCase) &&
                    Guid.TryParse(session.Token, out token) && token != Guid.Empty)
                    return session.Token;
            }
            return null;
        }

        /// <summary>The mount script's form: 8 hex digits, either case, spaces around ignored.</summary>
        private static bool IsVolumeSerial(string serial)
        {
            if (serial == null) return false;
            serial = serial.Trim();
            if (serial.Length != 8) return false;
            foreach (char c in serial)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
