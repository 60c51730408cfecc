using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A handover file in a member's cloud folder: one per target computer, named
/// by the computer's id. The computer that takes it in (or could not) writes a
/// status file beside it (<c>handover-status-&lt;id&gt;.json</c>, see
/// <see cref="HandoverStatus"/>). Files are written atomically through a
/// temporary file.
/// </summary>
public static class CloudHandoverStore
{
    /// <summary>
    /// Only upper-case names are matched; FileName upper-cases the id, so both stay in step.
    /// </summary>
    private static readonly Regex Name = new(
        @"^handover-(([A-Z2-7]{7}-){7}[A-Z2-7]{7})\.json$", RegexOptions.CultureInvariant);

    private static readonly Regex StatusName = new(
        @"^handover-status-(([A-Z2-7]{7}-){7}[A-Z2-7]{7})\.json$", RegexOptions.CultureInvariant);

    /// <summary>File name in the member's folder: one per computer id.</summary>
    public static string? FileName(string deviceId)
    {
        // Null, blank or malformed ids give null, and FileFor passes that null on.
        var id = deviceId?.Trim().ToUpperInvariant();
        return FloSyncRegistry.IsValidDeviceId(id) ? "handover-" + id + ".json" : null;
    }

    /// <summary>Where this computer's handover status is written (<see cref="HandoverStatus"/>).</summary>
    public static string? StatusFileName(string deviceId)
    {
        var id = deviceId?.Trim().ToUpperInvariant();
        return FloSyncRegistry.IsValidDeviceId(id) ? "handover-status-" + id + ".json" : null;
    }

    /// <summary>Full path for a computer, within the member's folder.</summary>
    public static string? FileFor(string memberFolder, string deviceId)
    {
        var name = FileName(deviceId);
        if (name == null) return null;
        var full = Path.Combine(memberFolder, name);
        // The final path is checked again, so a name that could leave the member folder is
        // refused.
        return IsHandoverFile(full, memberFolder) ? full : null;
    }

    public static string? StatusFileFor(string memberFolder, string deviceId)
    {
        var name = StatusFileName(deviceId);
        if (name == null) return null;
        var full = Path.Combine(memberFolder, name);
        return IsStatusFile(full, memberFolder) ? full : null;
    }

    /// <summary>True for a path that really is a handover file in this folder.</summary>
    public static bool IsHandoverFile(string file, string memberFolder)
        => CloudMemberStore.IsInsideFolder(file, memberFolder) && Name.IsMatch(Path.GetFileName(file));

    /// <summary>True for a path that really is a status file in this folder.</summary>
    public static bool IsStatusFile(string file, string memberFolder)
        => CloudMemberStore.IsInsideFolder(file, memberFolder)
           && StatusName.IsMatch(Path.GetFileName(file));

    /// <summary>
    /// Write the handover for a computer, atomically so that the cloud service
    /// never sees a half-ready file.
    /// </summary>
    public static void Write(string memberFolder, string deviceId, string json)
    {
        var file = FileFor(memberFolder, deviceId)
                   ?? throw new InvalidOperationException("handover file outside the cloud folder");
        // The folder may not exist yet on a new member's first handover.
        Directory.CreateDirectory(memberFolder);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, json);
        // Only the finished file appears under the final name; a crash can leave just the .tmp
        // file behind, which IsHandoverFile does not match.
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>Read a computer's handover, or null if there is none.</summary>
    public static string? Read(string memberFolder, string deviceId)
    {
        try
        {
            var file = FileFor(memberFolder, deviceId);
            // Any read or path error is reported as "no handover".
            return file != null && File.Exists(file) ? File.ReadAllText(file) : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool Exists(string memberFolder, string deviceId)
    {
        try
        {
            var file = FileFor(memberFolder, deviceId);
            return file != null && File.Exists(file);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Remove that computer's handover from the member's folder, once it has
    /// been taken in. Returns true if it was removed.
    /// </summary>
    public static bool Delete(string memberFolder, string deviceId)
    {
        try
        {
            var file = FileFor(memberFolder, deviceId);
            if (file == null || !File.Exists(file)) return false;
            // Returns false on failure, so the caller cannot tell a missing file apart from one
            // that could not be deleted.
            File.Delete(file);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
