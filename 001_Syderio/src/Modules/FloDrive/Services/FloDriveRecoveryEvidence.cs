/*
 * Gathers read-only evidence of where a FloDrive .vhdx image may live, from three sources: `$vhdx`
 * assignments in fixed script paths, a standard path on each ready fixed drive, and images a
 * PowerShell query reports as attached. Every candidate goes through Add, which rejects unsafe
 * paths, normalizes the rest and merges drive letters when a path appears twice. Collect returns
 * the candidates with flags set when drive enumeration or the attached query did not finish.
 * FindVerifiedOriginalPaths narrows candidates by volume serial and VHD inspection, and
 * RecordInspection writes the evidence into a fault journal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Collects bounded, diagnostic-only evidence that can help recover a FloDrive image
/// when the protected state file is unreadable or ambiguous. Discovery here does not
/// authorize mount or repair; the existing setting still has priority.
/// </summary>
public static class FloDriveRecoveryEvidence
{
    /// <summary>
    /// Scripts longer than this are truncated to their first 1,048,576 bytes, so assignments past
    /// that point are not seen.
    /// </summary>
    private const int MaxScriptBytes = 1024 * 1024;
    /// <summary>
    /// A missing script is skipped silently, while one that exists but cannot be read is listed in
    /// the sources as "(unavailable)".
    /// </summary>
    private static readonly string[] ProtectedScripts =
    {
        @"C:\ProgramData\Syderio\Mount-FloDrive.ps1",
        @"C:\ProgramData\Syderio\Mount-FloDrive.bak.ps1",
        @"C:\ProgramData\Syderio\Watch-FloDrive.ps1",
        @"C:\ProgramData\Syderio\Watch-FloDrive.bak.ps1"
    };
    /// <summary>
    /// Matches whole lines of the form `$vhdx = '...'` with an optional trailing # comment, in any
    /// letter case; inside the quotes a doubled quote stands for one, so `'D:\It''s.vhdx'` captures
    /// `D:\It''s.vhdx`, which ExtractVhdPaths unescapes to `D:\It's.vhdx`.
    /// </summary>
    private static readonly Regex VhdAssignment = new(@"^\s*\$vhdx\s*=\s*'(?<path>(?:''|[^'\r\n])*)'\s*(?:#.*)?$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Incomplete is true when the query could not start, timed out, exited non-zero, threw, or
    /// wrote anything to standard error.
    /// </summary>
    private sealed record AttachedQuery(IReadOnlyList<FloDriveRecoveryCandidate> Candidates, bool Incomplete);
    /// <summary>
    /// A candidate qualifies only if its file exists and one of its attached letters yields a
    /// serial that the policy confirms and that InspectVhd reports as FloDrive, so candidates with
    /// no attached letters never qualify.
    /// </summary>
    internal static IReadOnlyList<string> FindVerifiedOriginalPaths(FloDriveRecoveryEvidenceResult evidence, string volumeSerial)
    {
        if (string.IsNullOrWhiteSpace(volumeSerial)) return Array.Empty<string>();
        return evidence.Candidates
            .Where(c => File.Exists(c.Path) && c.AttachedDriveLetters.Any(letter =>
                FloDriveLiveDiagnostics.TryGetVolumeSerial(letter + ":\\", out var observed) &&
                FloDriveVolumeIdentityPolicy.ConfirmByVolumeSerial(volumeSerial, observed) == true &&
                FloDriveDriveMapper.InspectVhd(letter, c.Path, volumeSerial).IsFloDrive))
            .Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Serializes the decision and the evidence together as JSON into a "RepairInspection"
    /// snapshot; any exception, including one from building the journal, returns null, so recording
    /// cannot interrupt the caller.
    /// </summary>
    internal static string? RecordInspection(FloDriveRecoveryEvidenceResult evidence, FloDriveRepairLocationResult decision)
    {
        try
        {
            var journal = new FloDriveFaultJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "Drive Health Reports"), AppConstants.SharedDataPath(@"Drive Health Reports\History\Desktop"));
            return journal.Record(new FloDriveHealthSnapshot("RepairInspection", JsonSerializer.Serialize(new { decision, evidence }), DateTimeOffset.UtcNow, null, null, false, ResilioRunning: FloDriveResilioInspector.Inspect().IsRunning, VhdPath: decision.Path ?? "", Machine: Environment.MachineName, User: Environment.UserName, AppVersion: typeof(FloDriveRecoveryEvidence).Assembly.GetName().Version?.ToString() ?? "unknown"));
        }
        catch { return null; }
    }

    /// <summary>
    /// A default letter means the current drive letter, which is excluded from the standard-path
    /// search; IsSafeVhdPath always excludes the current letter, whatever argument is passed.
    /// </summary>
    public static FloDriveRecoveryEvidenceResult Collect(char floLetter = default)
    {
        floLetter = floLetter == default ? Syderio.Modules.FloSync.Services.CompanyDrive.Current.Letter : floLetter;
        var all = new List<FloDriveRecoveryCandidate>();
        var sources = new List<string>();
        // Scripts are read first, so a path found here keeps its script provenance even if it is
        // later reported as attached; later sources only add letters.
        foreach (var script in ProtectedScripts)
        {
            // GetAttributes is used as an existence probe: the not-found exceptions mean a missing
            // script, so only scripts that exist are recorded as sources.
            try { File.GetAttributes(script); sources.Add(script); foreach (var p in ExtractVhdPaths(ReadBounded(script))) Add(all, p, "protected-script:" + script, Array.Empty<char>()); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch { sources.Add(script + " (unavailable)"); }
        }

        // Set when a fixed drive is not ready or enumerating or inspecting a drive throws, telling
        // callers the standard-path search may have missed images.
        var standardIncomplete = false;
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (char.ToUpperInvariant(d.Name[0]) == floLetter || d.DriveType != DriveType.Fixed) continue;
                    if (!d.IsReady) { standardIncomplete = true; continue; }
                    // For example, drive D: yields D:\FloDrive\FloDrive.vhdx.
                    var standard = Path.Combine(d.RootDirectory.FullName, "FloDrive", "FloDrive.vhdx");
                    try { File.GetAttributes(standard); Add(all, standard, "fixed-disk-standard-path", Array.Empty<char>()); }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                }
                catch { standardIncomplete = true; }
            }
        }
        catch { standardIncomplete = true; }
        var attachedResult = QueryAttachedImages(TimeSpan.FromSeconds(10));
        foreach (var c in attachedResult.Candidates) Add(all, c.Path, "attached-disk-image", c.AttachedDriveLetters);
        var incomplete = attachedResult.Incomplete;
        // The message reflects only the attached query; the standard-path incompleteness is passed
        // separately.
        return new FloDriveRecoveryEvidenceResult(all, sources, standardIncomplete, incomplete,
            incomplete ? "Attached disk-image metadata was incomplete. Existing records remain authoritative." : "Read-only FloDrive recovery evidence collected.");
    }

    /// <summary>Extract validated VHD paths from a bounded PowerShell script. A literal
    /// path comment that is not an executable assignment is deliberately ignored.</summary>
    public static IReadOnlyList<string> ExtractVhdPaths(string script) =>
        string.IsNullOrEmpty(script) ? Array.Empty<string>() : VhdAssignment.Matches(script)
            .Select(m => m.Groups["path"].Value.Replace("''", "'"))
            .Where(IsSafeVhdPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// FileShare.ReadWrite allows reading a script that another process holds open for writing; the
    /// bytes are decoded as UTF-8.
    /// </summary>
    private static string ReadBounded(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[(int)Math.Min(fs.Length, MaxScriptBytes)];
        fs.Read(buffer, 0, buffer.Length);
        return Encoding.UTF8.GetString(buffer);
    }

    /// <summary>
    /// Accepts only absolute drive-letter paths ending in .vhdx: "E:\Images\a.vhdx" passes, while
    /// "\\server\share\a.vhdx", drive-relative "E:a.vhdx" and any path on the current drive letter
    /// fail.
    /// </summary>
    internal static bool IsSafeVhdPath(string path) =>
        Path.IsPathFullyQualified(path) && path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\' &&
        char.ToUpperInvariant(path[0]) != Syderio.Modules.FloSync.Services.CompanyDrive.Current.Letter &&
        path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deduplicates by full path, ignoring case; the first provenance is kept and letters are
    /// unioned and sorted, so an entry with no letters that is reported again with [F] becomes [F],
    /// replaced in place to keep list order.
    /// </summary>
    private static void Add(List<FloDriveRecoveryCandidate> all, string path, string provenance, IReadOnlyList<char> letters)
    {
        if (!IsSafeVhdPath(path)) return;
        var full = Path.GetFullPath(path);
        var existing = all.FirstOrDefault(c => string.Equals(c.Path, full, StringComparison.OrdinalIgnoreCase));
        if (existing is null) all.Add(new FloDriveRecoveryCandidate(full, provenance, letters));
        else if (letters.Count > 0)
        {
            var merged = existing.AttachedDriveLetters.Concat(letters).Distinct().OrderBy(c => c).ToArray();
            all[all.IndexOf(existing)] = existing with { AttachedDriveLetters = merged };
        }
    }

    /// <summary>
    /// For each attached disk image, the script resolves its data partition to exactly one volume
    /// and prints "imagepath|letters", such as "D:\FloDrive\FloDrive.vhdx|F,G"; images it rejects
    /// go to standard error, which marks the result incomplete but keeps the accepted lines.
    /// </summary>
    private static AttachedQuery QueryAttachedImages(TimeSpan timeout)
    {
        var functions = FloDriveDriveMapper.BuildStorageIdentityFunctions();
        var script = functions + "\n$ProgressPreference='SilentlyContinue'\nGet-CimInstance Win32_DiskDrive -ErrorAction Stop | ForEach-Object {\n  $i = Get-DiskImage -DevicePath $_.DeviceID -ErrorAction SilentlyContinue\n  if ($i -and $i.Attached -and $i.ImagePath) {\n    try {\n      $partition = Get-FloDataPartition $i\n      $volume = @(Get-Volume -Partition $partition -ErrorAction Stop)\n      if ($volume.Count -ne 1) { throw 'The verified data partition did not resolve to one volume.' }\n      $letters = @($volume | Where-Object DriveLetter | ForEach-Object { $_.DriveLetter })\n      Write-Output ($i.ImagePath + '|' + (($letters -join ',')))\n    } catch { Write-Error ('Attached image identity rejected for ' + [string]$i.ImagePath + ': ' + $_.Exception.Message) }\n  }\n}";
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used;
        // it also avoids quoting the multi-line script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add("-NoProfile"); psi.ArgumentList.Add("-NonInteractive"); psi.ArgumentList.Add("-EncodedCommand"); psi.ArgumentList.Add(encoded);
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return new AttachedQuery(Array.Empty<FloDriveRecoveryCandidate>(), true);
            // Both streams are drained before waiting, so a full pipe buffer cannot stop the
            // process from exiting within the timeout.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and no candidates are returned.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { process.Kill(true); } catch { }
                return new AttachedQuery(Array.Empty<FloDriveRecoveryCandidate>(), true);
            }
            // A non-zero exit discards all output, even lines that parsed.
            if (process.ExitCode != 0) return new AttachedQuery(Array.Empty<FloDriveRecoveryCandidate>(), true);
            var candidates = stdoutTask.GetAwaiter().GetResult().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.TrimEnd('\r'))
                .Select(ParseAttached)
                .Where(x => x is not null)!
                .Cast<FloDriveRecoveryCandidate>()
                .ToArray();
            return new AttachedQuery(candidates, !string.IsNullOrWhiteSpace(stderrTask.GetAwaiter().GetResult()));
        }
        catch { return new AttachedQuery(Array.Empty<FloDriveRecoveryCandidate>(), true); }
    }

    /// <summary>
    /// Splits at the last '|' and keeps the first character of each comma-separated item,
    /// uppercased, dropping non-letters: "E:\x.vhdx|f,G" gives E:\x.vhdx with [F, G], and a line
    /// without '|' gives no letters.
    /// </summary>
    private static FloDriveRecoveryCandidate? ParseAttached(string line)
    {
        var separator = line.LastIndexOf('|');
        var path = separator < 0 ? line : line[..separator];
        if (!IsSafeVhdPath(path)) return null;
        var letters = separator < 0 ? Array.Empty<char>() : line[(separator + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => char.ToUpperInvariant(s[0])).Where(char.IsLetter).ToArray();
        return new FloDriveRecoveryCandidate(path, "attached-disk-image", letters);
    }
}

/// <summary>
/// Omitted optional members mean "vhdx" mode, no recorded local installation, no verified original
/// paths and a recovery query that completed.
/// </summary>
public sealed record FloDriveRepairLocationInput(
    string? LocalSettingPath,
    bool LocalSettingReadable,
    string? ProtectedPath,
    bool ProtectedStateReadable,
    IReadOnlyList<string> DiscoveredExistingPaths,
    string ProtectedMode = "vhdx",
    bool LocalInstallationRecorded = false,
    IReadOnlyList<string>? VerifiedOriginalPaths = null,
    bool RecoveryQueryIncomplete = false);
