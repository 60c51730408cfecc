using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The mapper's paths and commands: one spelling for a Windows path, the subst table and the
/// after-restart alias, and running a command hidden or elevated.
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
        var path = NormalisePath(backingFolder);
        var root = path.Length >= 2 && path[1] == ':' ? path.Substring(0, 2) + "\\" : @"C:\";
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
}

/// <summary>
/// A fixed disk that can hold the FloDrive image, with its free and total bytes.
/// </summary>
public sealed record FloDriveOption(string Root, long FreeBytes, long TotalBytes)
{
    public string VhdPath => Root.TrimEnd('\\') + "\\" + FloDriveDriveMapper.StandardVhdFolderName + "\\" + FloDriveDriveMapper.StandardVhdFileName;
}
