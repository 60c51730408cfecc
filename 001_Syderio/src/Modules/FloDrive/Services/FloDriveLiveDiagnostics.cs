using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Syderio.Shared;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Read-only looks at the live machine for the health monitor and the repair: who holds the
/// drive letter, free space, the volume serial, the C:\Flo convenience folder and a locked
/// backing disk. Nothing here changes anything, and every probe answers "unknown" rather than
/// throwing.
/// </summary>
internal static class FloDriveLiveDiagnostics
{
    private const string CFloPath = @"C:\Flo\";

    /// <summary>One sentence naming what holds the letter now, for the warning shown to the user.</summary>
    internal static string DescribeOccupant(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        try
        {
            if (FloDriveDriveMapper.ReadSubstMappings().TryGetValue(letter, out var alias))
                return $"{letter}: is a folder alias for {alias}.";
            var network = FloDriveDriveMapper.ReadCurrentNetworkMapping(letter);
            if (!string.IsNullOrWhiteSpace(network))
                return $"{letter}: is a network drive for {network}.";
            var owner = FloDriveDirectVolume.GetLetterOwner(letter.ToString());
            if (owner.Length == 0) return $"{letter}: is free.";
            if (owner.StartsWith("other:", StringComparison.Ordinal))
                return $"{letter}: is held by the device {owner.Substring("other:".Length)}.";
            var info = FloDriveDirectVolume.GetVolumeInfo(owner);
            return string.IsNullOrWhiteSpace(info.Label)
                ? $"{letter}: is held by an unlabelled {info.FileSystem} volume."
                : $"{letter}: is held by the {info.FileSystem} volume \"{info.Label}\".";
        }
        catch (Exception ex)
        {
            return $"Windows could not say what holds {letter}: ({ex.Message}).";
        }
    }

    /// <summary>Free and total bytes of the disk holding the path, or null when it cannot be read.</summary>
    internal static (long FreeBytes, long TotalBytes)? TryGetFreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) return null;
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return null;
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The volume serial as eight hex digits, the way the machine state stores it.</summary>
    internal static bool TryGetVolumeSerial(string root, out string serial)
    {
        serial = "";
        try
        {
            serial = FloDriveDirectVolume.GetVolumeInfo(root).Serial.ToString("X8");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// C:\Flo is a mount point of the same volume as the FloDrive letter. Missing, or mounting
    /// something else, is reported; a failed look is Unknown.
    /// </summary>
    internal static FloDriveAliasCheck CheckCFloAlias(char letter)
    {
        try
        {
            if (!Directory.Exists(CFloPath)) return FloDriveAliasCheck.Missing;
            var owner = FloDriveDirectVolume.GetLetterOwner(char.ToUpperInvariant(letter).ToString());
            if (owner.Length == 0 || owner.StartsWith("other:", StringComparison.Ordinal)) return FloDriveAliasCheck.Unknown;
            return FloDriveDirectVolume.GetMountPoints(owner).Any(p => string.Equals(p, CFloPath, StringComparison.OrdinalIgnoreCase))
                ? FloDriveAliasCheck.Ok
                : FloDriveAliasCheck.Mismatch;
        }
        catch
        {
            return FloDriveAliasCheck.Unknown;
        }
    }

    /// <summary>
    /// The disk holding the image is listed but not ready, as a BitLocker-locked disk is.
    /// </summary>
    internal static bool BackingDriveLetterPresentButNotReady(string vhdPath)
    {
        var root = Path.GetPathRoot(vhdPath);
        if (string.IsNullOrWhiteSpace(root)) return false;
        var drive = DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase));
        return drive != null && !drive.IsReady;
    }
}

/// <summary>
/// Compares the saved volume serial with the one Windows reports. Both are eight hex digits;
/// a dash (1A2B-3C4D, as vol prints it) and case do not matter.
/// </summary>
internal static class FloDriveVolumeIdentityPolicy
{
    /// <summary>True or false when both serials are well formed, null when either is not.</summary>
    internal static bool? ConfirmByVolumeSerial(string expected, string observed)
    {
        var left = Normalise(expected);
        var right = Normalise(observed);
        if (left == null || right == null) return null;
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    private static string Normalise(string serial)
    {
        var text = (serial ?? "").Trim().Replace("-", "").ToUpperInvariant();
        return text.Length == 8 && text.All(Uri.IsHexDigit) ? text : null;
    }
}

/// <summary>
/// How full a disk may get before the user is told: below 10 GB free is low, below 2 GB critical.
/// </summary>
internal static class FloDriveDiskSpacePolicy
{
    internal const long LowBytes = 10L * 1024 * 1024 * 1024;
    internal const long CriticalBytes = 2L * 1024 * 1024 * 1024;

    internal static FloDriveDiskSpaceSeverity Classify(long freeBytes) =>
        freeBytes < CriticalBytes ? FloDriveDiskSpaceSeverity.Critical
        : freeBytes < LowBytes ? FloDriveDiskSpaceSeverity.Low
        : FloDriveDiskSpaceSeverity.None;

    internal static string BuildMessage(string location, long freeBytes, FloDriveDiskSpaceSeverity severity)
    {
        var free = (freeBytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
        return severity == FloDriveDiskSpaceSeverity.Critical
            ? $"{location} has only {free} free. Free up space now, or new files may fail to save and sync."
            : $"{location} is getting full ({free} free). Free up some space soon.";
    }
}

/// <summary>
/// The watchdog's pause records one token per paused Windows session. This session's token is
/// acknowledged once its sync is resumed, so the same pause is never resumed twice. Receipts are
/// the same files the recovery tool writes: one .ack file per token under
/// %LOCALAPPDATA%\Syderio\Drive Recovery Receipts.
/// </summary>
internal static class FloDrivePauseReceipt
{
    private const string MarkerPath = @"C:\ProgramData\Syderio\flodrive-resilio-paused-by-watchdog.json";

    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "Drive Recovery Receipts");

    /// <summary>
    /// The token the watchdog's marker holds for this machine, session and user, or null.
    /// </summary>
    internal static string ReadCurrentToken()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;
            var sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
            return TokenFor(File.ReadAllText(MarkerPath), FloDriveMachineState.Load()?.VhdPath,
                Environment.MachineName, Process.GetCurrentProcess().SessionId, sid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The marker must name this machine and, when one is known, this image; then the entry for
    /// the session and user gives the token.
    /// </summary>
    internal static string TokenFor(string markerJson, string vhdPath, string machine, int sessionId, string userSid)
    {
        using var doc = JsonDocument.Parse(markerJson);
        var root = doc.RootElement;
        if (!root.TryGetProperty("machine", out var m) || !string.Equals(m.GetString(), machine, StringComparison.OrdinalIgnoreCase))
            return null;
        if (!string.IsNullOrWhiteSpace(vhdPath)
            && (!root.TryGetProperty("vhdPath", out var v) || !FloDriveDriveMapper.PathsEqual(v.GetString(), vhdPath)))
            return null;
        if (!root.TryGetProperty("pausedSessions", out var sessions) || sessions.ValueKind != JsonValueKind.Array) return null;
        foreach (var session in sessions.EnumerateArray())
        {
            if (session.TryGetProperty("sessionId", out var id) && id.TryGetInt32(out var number) && number == sessionId
                && session.TryGetProperty("userSid", out var s) && string.Equals(s.GetString(), userSid, StringComparison.OrdinalIgnoreCase)
                && session.TryGetProperty("token", out var token) && Guid.TryParse(token.GetString(), out _))
                return token.GetString();
        }
        return null;
    }

    internal static bool IsAcknowledged(string token) =>
        Guid.TryParse(token, out var parsed) && File.Exists(PathFor(parsed));

    /// <summary>The first writer wins; an existing receipt counts as written.</summary>
    internal static void Acknowledge(string token)
    {
        if (!Guid.TryParse(token, out var parsed) || parsed == Guid.Empty)
            throw new ArgumentException("Invalid pause receipt.");
        Directory.CreateDirectory(Folder);
        var path = PathFor(parsed);
        try
        {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            var text = new UTF8Encoding(false).GetBytes(DateTimeOffset.UtcNow.ToString("O"));
            stream.Write(text, 0, text.Length);
        }
        catch (IOException) when (File.Exists(path)) { }
    }

    private static string PathFor(Guid token) => Path.Combine(Folder, token.ToString("N") + ".ack");
}

/// <summary>
/// A history of the drive's faults. Each snapshot that differs in state from the one before,
/// and every one that is not Healthy, is added as a JSON line to the day's file under the local
/// folder; Flush copies the files that changed to this computer's folder in the shared history.
/// </summary>
internal sealed class FloDriveFaultJournal
{
    private readonly string _localFolder;
    private readonly string _sharedFolder;
    private readonly object _gate = new();
    private string _lastState;

    internal FloDriveFaultJournal(string localFolder, string sharedFolder)
    {
        _localFolder = Path.Combine(localFolder, "History");
        _sharedFolder = sharedFolder;
    }

    /// <summary>Returns the file the snapshot went to, or null when it repeated the last state.</summary>
    internal string Record(FloDriveHealthSnapshot snapshot)
    {
        lock (_gate)
        {
            if (snapshot.State == "Healthy" && snapshot.State == _lastState) return null;
            _lastState = snapshot.State;
            Directory.CreateDirectory(_localFolder);
            var path = Path.Combine(_localFolder, "faults-" + snapshot.ObservedAtUtc.UtcDateTime.ToString("yyyyMMdd") + ".jsonl");
            File.AppendAllText(path, JsonSerializer.Serialize(snapshot) + Environment.NewLine);
            return path;
        }
    }

    internal void Flush()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_localFolder)) return;
            var target = Path.Combine(_sharedFolder, Environment.MachineName + "--" + Environment.UserName);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(_localFolder, "faults-*.jsonl"))
            {
                var copy = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(file))
                    File.Copy(file, copy, overwrite: true);
            }
        }
    }
}

/// <summary>An image file that may be the FloDrive, where it was seen and the letters it has now.</summary>
public sealed record FloDriveRecoveryCandidate(string Path, string Provenance, IReadOnlyList<char> AttachedDriveLetters);

/// <summary>
/// Everything the read-only recovery search found: the candidates, the scripts read, and whether
/// the standard-path or attached-image searches were incomplete.
/// </summary>
public sealed record FloDriveRecoveryEvidenceResult(
    IReadOnlyList<FloDriveRecoveryCandidate> Candidates,
    IReadOnlyList<string> Sources,
    bool StandardPathSearchIncomplete,
    bool AttachedQueryIncomplete,
    string Message);
