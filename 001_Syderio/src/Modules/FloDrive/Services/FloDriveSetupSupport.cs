using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Syderio.Data;
using Syderio.Modules.FloDrive.Views;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The shared-folder records the setup window keeps on this PC, as JSON in one setting. A record
/// changes no files, shares or permissions.
/// </summary>
public static class FloDriveFolderDraftStore
{
    public const string SettingKey = "FloDrive.FolderDraftsJson";

    /// <summary>The saved records; none when nothing is saved or the setting cannot be read.</summary>
    public static IReadOnlyList<FloDriveFolderDraft> Load(SyderioDatabase db)
    {
        try
        {
            var json = db.GetSetting(SettingKey);
            return string.IsNullOrWhiteSpace(json)
                ? Array.Empty<FloDriveFolderDraft>()
                : JsonSerializer.Deserialize<List<FloDriveFolderDraft>>(json) ?? new List<FloDriveFolderDraft>();
        }
        catch (JsonException)
        {
            return Array.Empty<FloDriveFolderDraft>();
        }
    }

    public static void Save(SyderioDatabase db, IEnumerable<FloDriveFolderDraft> drafts)
        => db.SetSetting(SettingKey, JsonSerializer.Serialize(drafts.ToList(), new JsonSerializerOptions { WriteIndented = true }));
}

/// <summary>What arrived in a local test folder: every file, the placeholders among them, and the full files with their bytes.</summary>
public sealed record FloDriveProofCount(int TotalFiles, int Placeholders, int FullFiles, long FullBytes);

/// <summary>
/// Counts what Resilio has put in a local test folder, without opening a file: a placeholder
/// would be downloaded by a read.
/// </summary>
public static class FloDriveProofCounter
{
    /// <summary>Every file under the folder; a folder that cannot be read is skipped.</summary>
    public static IEnumerable<string> EnumerateFilesSafe(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            string[] files, folders;
            try
            {
                files = Directory.GetFiles(folder);
                folders = Directory.GetDirectories(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var file in files) yield return file;
            foreach (var inner in folders) pending.Push(inner);
        }
    }

    /// <summary>The size the file system records, read without opening the file; -1 when unknown.</summary>
    public static long ReadSizeFromDisk(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return -1; }
    }

    /// <summary>Resilio placeholders end in .rsls (or the older .rsl); everything else is a full file.</summary>
    public static FloDriveProofCount Count(IEnumerable<string> files, Func<string, long> sizeOf)
    {
        int total = 0, placeholders = 0, full = 0;
        long bytes = 0;
        foreach (var file in files)
        {
            total++;
            var ext = Path.GetExtension(file);
            if (ext.Equals(".rsls", StringComparison.OrdinalIgnoreCase) || ext.Equals(".rsl", StringComparison.OrdinalIgnoreCase))
            {
                placeholders++;
                continue;
            }
            full++;
            var size = sizeOf(file);
            if (size > 0) bytes += size;
        }
        return new FloDriveProofCount(total, placeholders, full, bytes);
    }

    public static string BuildMessage(FloDriveProofCount count)
        => $"Files are arriving: {count.TotalFiles} in the local test folder ({count.FullFiles} downloaded, "
           + $"{(count.FullBytes / (1024.0 * 1024.0)):0.0} MB; {count.Placeholders} placeholder(s) download when opened).";

    public static string BuildFailureMessage(Exception ex) => "The test folder could not be checked: " + ex.Message;
}

/// <summary>
/// The last line the boot mount left in its log: every run ends with a SUMMARY line saying whether
/// Q: came up, so a drive that came up empty can be traced to its boot.
/// </summary>
public static class FloDriveMountBreadcrumb
{
    public const string LogPath = @"C:\ProgramData\Syderio\flodrive-mount.log";

    /// <summary>The time and text of the newest SUMMARY line, or null when there is none.</summary>
    public static string? ReadLatest(string? logPath = null)
    {
        try
        {
            var path = logPath ?? LogPath;
            if (!File.Exists(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            string? latest = null;
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var at = line.IndexOf("SUMMARY:", StringComparison.Ordinal);
                if (at < 0) continue;
                var stamp = line.Split(' ', 2)[0];
                latest = (DateTimeOffset.TryParse(stamp, out var when) ? when.LocalDateTime.ToString("g") + " " : "")
                         + line.Substring(at + "SUMMARY:".Length).Trim();
            }
            return latest;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>What Create/repair did: the line for the window, the drive's state when it ran, and whether it failed.</summary>
public sealed record FloDriveCreateResult(string StatusText, FloVhdStatus? Status, bool Failed);

/// <summary>
/// Create/repair of the Flo drive. The location comes from the protected machine state, the saved
/// setting, the image files Windows can prove to be the original, and the images found on the
/// fixed disks, in that order of trust; only a computer with none of them gets a new image, on the
/// fixed disk with the most free space, after asking. Every inspection is written to the drive's
/// fault history.
/// </summary>
public static class FloDriveCreateFlow
{
    private const string VhdxPathKey = "FloDrive.VhdxPath";
    private const string MountModeKey = "FloDrive.MountMode";

    public static FloDriveCreateResult Run(Window owner, SyderioDatabase db, char letter, string appName)
    {
        try
        {
            letter = char.ToUpperInvariant(letter);
            var state = FloDriveMachineState.Load();
            var stateFileThere = File.Exists(FloDriveDriveMapper.FloMachineStatePath);
            string? saved = null;
            var savedReadable = true;
            try { saved = db.GetSetting(VhdxPathKey); }
            catch { savedReadable = false; }

            var evidence = FloDriveRecoveryEvidence.Collect(letter);
            var decision = FloDriveRepairLocation.Resolve(new FloDriveRepairLocationInput(
                saved,
                savedReadable,
                state?.VhdPath,
                !stateFileThere || state is not null,
                FloDriveDriveMapper.FindExistingFloVhds(letter),
                state?.Mode ?? "vhdx",
                !string.IsNullOrWhiteSpace(db.GetSetting(MountModeKey)),
                FloDriveRecoveryEvidence.FindVerifiedOriginalPaths(evidence, state?.VolumeSerial),
                evidence.AttachedQueryIncomplete));
            FloDriveRecoveryEvidence.RecordInspection(evidence, decision);
            if (!decision.CanProceed) return new FloDriveCreateResult(decision.Detail, null, true);

            var path = decision.Path;
            if (decision.Decision == FloDriveRepairLocationDecision.ChooseFirstInstallLocation)
            {
                var option = FloDriveDriveMapper.GetFixedDriveOptions(letter).FirstOrDefault();
                if (option is null)
                    return new FloDriveCreateResult("No fixed disk on this PC can hold the Flo drive.", null, true);
                path = option.VhdPath;
                var ask = MessageBox.Show(owner,
                    $"{appName} will create the Flo drive {letter}: as one file at {path}. "
                    + $"{option.FreeBytes / (1024L * 1024 * 1024)} GB are free there, and the file grows only as files are added.\n\n"
                    + "Windows will ask for permission once. Continue?",
                    "Create the Flo drive", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (ask != MessageBoxResult.Yes) return new FloDriveCreateResult("Nothing was created.", null, false);
            }

            var status = FloDriveDriveMapper.CreateOrRepairFloVhd(letter, path!, requireExisting: decision.RequiresExistingVhd);
            if (status.IsFloDrive)
            {
                db.SetSetting(VhdxPathKey, path!);
                db.SetSetting(MountModeKey, "vhdx");
                return new FloDriveCreateResult($"The Flo drive {letter}: is ready. It comes back by itself after every restart.", status, false);
            }
            return new FloDriveCreateResult(status.Detail, status, true);
        }
        catch (Exception ex)
        {
            return new FloDriveCreateResult("The Flo drive could not be created or repaired: " + ex.Message, null, true);
        }
    }
}
