using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Syderio.Shared;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The mapper's look at the machine: the old network mapping, the Flo share, the shell, the icon,
/// and the volume behind the FloDrive letter.
/// </summary>
public static partial class FloDriveDriveMapper
{
    /// <summary>
    /// The network path Windows remembers for the letter, or "" when it is not a network drive.
    /// </summary>
    internal static string ReadCurrentNetworkMapping(char letter)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Network\" + char.ToUpperInvariant(letter));
            return key?.GetValue("RemotePath") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The old Flo network mapping pointed at the Flo share, or at FloDriveLocal during the
    /// transition.
    /// </summary>
    internal static bool IsExpectedRemotePath(string remotePath)
    {
        if (string.IsNullOrWhiteSpace(remotePath)) return false;
        var path = remotePath.Trim().TrimEnd('\\');
        return path.EndsWith("\\" + LocalShareName, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(@"\FloDriveLocal", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFloNetworkDrive(char letter) => IsExpectedRemotePath(ReadCurrentNetworkMapping(letter));

    /// <summary>
    /// Removes a Flo-shaped or broken network mapping on the letter; a healthy mapping elsewhere
    /// is kept. Runs only when Windows remembers a network mapping there.
    /// </summary>
    public static void CleanupLegacyNetworkArtifacts(char letter)
    {
        if (string.IsNullOrWhiteSpace(ReadCurrentNetworkMapping(letter))) return;
        TryRunCommand("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Encode(BuildLegacySmbCleanupCommand(letter)),
            out _);
    }

    /// <summary>
    /// The folder behind the local Flo share, from the server service's share list, or null.
    /// </summary>
    internal static string ReadLocalSharePath()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares");
            if (key?.GetValue(LocalShareName) is not string[] entries) return null;
            var path = entries.FirstOrDefault(e => e.StartsWith("Path=", StringComparison.OrdinalIgnoreCase));
            return path?.Substring("Path=".Length);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tells Explorer the drive changed, so its label and icon refresh without a restart.
    /// </summary>
    internal static void NotifyShell(string path)
    {
        try
        {
            SHChangeNotify(ShcneUpdateDir, ShcnfPath, path, null);
            SHChangeNotify(ShcneAssocChanged, ShcnfPath, null, null);
        }
        catch
        {
            // cosmetic only
        }
    }

    /// <summary>
    /// Copies the Flo drive icon to ProgramData once, so the DriveIcons key can point at it.
    /// </summary>
    internal static void EnsureFloIconDeployed()
    {
        try
        {
            if (File.Exists(FloIcoPath)) return;
            var source = Path.Combine(AppContext.BaseDirectory, "flo.ico");
            if (!File.Exists(source)) return;
            Directory.CreateDirectory(FloMachineDir);
            File.Copy(source, FloIcoPath, overwrite: false);
        }
        catch
        {
            // Windows falls back to its drive icon
        }
    }

    /// <summary>
    /// The deployed mount script carries the QDriveLock-aware attach, recognised by its marker.
    /// </summary>
    internal static bool DeployedMountScriptIsLockAware()
    {
        try
        {
            return File.Exists(FloMountScriptPath)
                && File.ReadAllText(FloMountScriptPath).Contains(QDriveLockAwareMarker, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The scripts are written lock-aware only when the fleet switch is on.
    /// </summary>
    internal static bool QDriveLockScriptsAware() => QDriveLock.QDriveLockSwitch.FleetEnabled;

    /// <summary>
    /// Removes a live subst alias for the letter whose target folder no longer exists. A live
    /// alias to an existing folder is a real claim and is kept.
    /// </summary>
    internal static bool TryClearStaleLiveSubstAlias(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (!ReadSubstMappings().TryGetValue(letter, out var target)) return false;
        if (Directory.Exists(target)) return false;
        if (!TryRunCommand("cmd.exe", $"/d /c subst {letter}: /D", out _)) return false;
        NotifyShell($"{letter}:\\");
        return !ReadSubstMappings().ContainsKey(letter);
    }

    /// <summary>
    /// Removes the live alias only when it points at the given folder; another folder's alias is
    /// left alone. Returns the status after the change.
    /// </summary>
    public static FloDriveMappingStatus RemoveIfMatches(char letter, string backingPath)
    {
        letter = char.ToUpperInvariant(letter);
        if (ReadSubstMappings().TryGetValue(letter, out var target) && PathsEqual(target, backingPath))
        {
            RunCommand("cmd.exe", $"/d /c subst {letter}: /D");
            NotifyShell($"{letter}:\\");
        }
        return Inspect(letter, backingPath);
    }

    /// <summary>
    /// What stands on the FloDrive letter. With a saved volume serial the volume must carry that
    /// serial; without one the FloDrive shape (NTFS, FloDrive or Flo label) decides.
    /// </summary>
    public static FloVhdStatus InspectVhd(char letter, string vhdPath, string volumeSerial = null)
    {
        letter = char.ToUpperInvariant(letter);
        vhdPath = NormalisePath(vhdPath);
        string root = $"{letter}:\\";
        bool fileExists = File.Exists(vhdPath);

        if (ReadSubstMappings().TryGetValue(letter, out var alias))
        {
            return new FloVhdStatus(letter, vhdPath, fileExists, true, "", false, "Folder alias",
                $"{root} is a folder alias for {alias}, not the FloDrive disk.");
        }

        string owner;
        try { owner = FloDriveDirectVolume.GetLetterOwner(letter.ToString()); }
        catch { owner = ""; }
        bool mounted = owner.Length > 0 || Directory.Exists(root);
        if (!mounted)
        {
            return new FloVhdStatus(letter, vhdPath, fileExists, false, "", false,
                fileExists ? "Not mounted" : "Missing",
                fileExists
                    ? $"{root} is not attached. The FloDrive file is at {vhdPath}."
                    : $"The FloDrive file was not found at {vhdPath}.");
        }

        FloDirectVolumeInfo info = null;
        try
        {
            if (!owner.StartsWith("other:", StringComparison.Ordinal))
                info = FloDriveDirectVolume.GetVolumeInfo(owner.Length > 0 ? owner : root);
        }
        catch
        {
            info = null;
        }

        bool infoAvailable = info != null;
        string label = info?.Label ?? "";
        bool shape = infoAvailable
            && string.Equals(info.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase)
            && IsFloVolumeLabel(label);

        var probe = FloVhdIdentityProbe.NotChecked;
        if (!string.IsNullOrWhiteSpace(volumeSerial))
        {
            probe = !infoAvailable
                ? FloVhdIdentityProbe.Unavailable
                : string.Equals(info.Serial.ToString("X8"), volumeSerial.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? FloVhdIdentityProbe.Match
                    : FloVhdIdentityProbe.Mismatch;
        }

        bool isFloDrive = shape && probe is FloVhdIdentityProbe.Match or FloVhdIdentityProbe.NotChecked;
        string status = isFloDrive ? "Mounted"
            : probe == FloVhdIdentityProbe.Unavailable ? "Unconfirmed"
            : "In use";
        string detail = isFloDrive ? $"{root} is your FloDrive ({label})."
            : probe == FloVhdIdentityProbe.Unavailable ? $"{root} is attached but Windows could not confirm it is your FloDrive."
            : probe == FloVhdIdentityProbe.Mismatch ? $"{root} carries a different volume than your FloDrive."
            : $"{root} is used by another drive" + (label.Length > 0 ? $" ({label})." : ".");
        return new FloVhdStatus(letter, vhdPath, fileExists, true, label, isFloDrive, status, detail,
            probe, shape, infoAvailable);
    }
}
