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
/// The mapper's plumbing: running commands, reading the subst table and the registry, comparing
/// paths, and inspecting the volume behind the FloDrive letter.
/// </summary>
public static partial class FloDriveDriveMapper
{
    /// <summary>
    /// Every fixed disk keeps its image at the same place, e.g. D:\FloDrive\FloDrive.vhdx.
    /// </summary>
    internal const string StandardVhdFolderName = "FloDrive";
    internal const string StandardVhdFileName = "FloDrive.vhdx";

    /// <summary>
    /// The image beside the backing folder's disk: C:\Prilebex gives C:\FloDrive\FloDrive.vhdx.
    /// </summary>
    public static string DefaultFloVhdPath(string backingFolder)
    {
        var root = Path.GetPathRoot(NormalisePath(backingFolder));
        if (string.IsNullOrWhiteSpace(root)) root = @"C:\";
        if (!root.EndsWith('\\')) root += "\\";
        return root + StandardVhdFolderName + "\\" + StandardVhdFileName;
    }

    /// <summary>
    /// One Windows path in one spelling: forward slashes become backslashes, "." and ".." are
    /// resolved, repeated separators collapse and a trailing separator is dropped, except on a
    /// drive root (C:\). Blank gives "".
    /// </summary>
    public static string NormalisePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var text = path.Trim().Replace('/', '\\');
        string prefix = "";
        if (text.StartsWith(@"\\"))
        {
            prefix = @"\\";
            text = text.Substring(2);
        }
        else if (text.Length >= 2 && char.IsLetter(text[0]) && text[1] == ':')
        {
            prefix = char.ToUpperInvariant(text[0]) + @":\";
            text = text.Substring(2);
        }
        else if (text.StartsWith('\\'))
        {
            prefix = "\\";
        }

        var parts = new List<string>();
        foreach (var part in text.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        return prefix + string.Join("\\", parts);
    }

    /// <summary>
    /// Windows paths ignore case, so C:\Prilebex\ and c:\prilebex are one folder.
    /// </summary>
    public static bool PathsEqual(string first, string second) =>
        string.Equals(NormalisePath(first), NormalisePath(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The live subst table, letter to target folder.
    /// </summary>
    internal static Dictionary<char, string> ReadSubstMappings()
    {
        TryRunCommand("cmd.exe", "/d /c subst", out var output);
        return ParseSubstMappings(output);
    }

    /// <summary>
    /// Reads subst's own listing, one "Q:\: => C:\Prilebex" line per alias. Lines of any other
    /// shape are skipped.
    /// </summary>
    public static Dictionary<char, string> ParseSubstMappings(string listing)
    {
        var mappings = new Dictionary<char, string>();
        foreach (var raw in (listing ?? "").Split('\n'))
        {
            var line = raw.Trim();
            var arrow = line.IndexOf("=>", StringComparison.Ordinal);
            if (arrow < 0 || line.Length < 2 || !char.IsLetter(line[0]) || line[1] != ':') continue;
            var target = line.Substring(arrow + 2).Trim();
            if (target.Length == 0) continue;
            mappings[char.ToUpperInvariant(line[0])] = target;
        }
        return mappings;
    }

    /// <summary>
    /// The after-restart alias as the DOS Devices key holds it: "\??\" plus the folder.
    /// </summary>
    internal static string BuildPersistentSubstTarget(string backingPath) => @"\??\" + NormalisePath(backingPath);

    internal static string ReadPersistentSubstMapping(char letter)
    {
        using var key = Registry.LocalMachine.OpenSubKey(DosDevicesKey);
        return key?.GetValue(char.ToUpperInvariant(letter) + ":") as string;
    }

    /// <summary>
    /// True only for "\??\" followed by the expected folder; a bare path or another folder fails.
    /// </summary>
    internal static bool IsExpectedPersistentSubst(string persistentTarget, string backingPath) =>
        !string.IsNullOrWhiteSpace(persistentTarget)
        && persistentTarget.StartsWith(@"\??\", StringComparison.Ordinal)
        && PathsEqual(persistentTarget.Substring(4), backingPath);

    internal static string EscapePowerShellSingleQuoted(string value) => (value ?? "").Replace("'", "''");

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

    internal static void TryDelete(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // a leftover staged file in %TEMP% is harmless
        }
    }

    /// <summary>
    /// Runs a command hidden and returns its output; a non-zero exit throws with that output.
    /// </summary>
    internal static string RunCommand(string fileName, string arguments)
    {
        if (!TryRunCommand(fileName, arguments, out var output))
            throw new InvalidOperationException($"{Path.GetFileName(fileName)} {arguments} failed: {output.Trim()}");
        return output;
    }

    internal static bool TryRunCommand(string fileName, string arguments, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                try { process.Kill(true); } catch { }
                output = "timed out";
                return false;
            }
            output = stdout.GetAwaiter().GetResult() + stderr.GetAwaiter().GetResult();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs PowerShell elevated, which shows the Windows prompt. A refused prompt or a failing
    /// script throws.
    /// </summary>
    internal static void RunPowerShellElevated(string command)
    {
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + Encode(command))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("The elevated FloDrive step could not start.");
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"The elevated FloDrive step failed (exit {process.ExitCode}).");
    }

    private static string Encode(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>
    /// Is Syderio's executable at this path one the installer put under Program Files?
    /// </summary>
    internal static bool IsInstalledSyderioPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (!string.Equals(Path.GetFileName(path), "Syderio.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var full = NormalisePath(path);
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            if (full.StartsWith(NormalisePath(root) + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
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

/// <summary>
/// A fixed disk that can hold the FloDrive image, with its free and total bytes.
/// </summary>
public sealed record FloDriveOption(string Root, long FreeBytes, long TotalBytes)
{
    public string VhdPath => Root.TrimEnd('\\') + "\\" + FloDriveDriveMapper.StandardVhdFolderName + "\\" + FloDriveDriveMapper.StandardVhdFileName;
}
