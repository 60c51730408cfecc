using System.IO;
using System.Text;
using System.Text.Json;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Cross-machine ack write for the inbox-offsite-mirror coverage model.
/// Every machine that has mirrored a given photo writes its ID into
/// <c>.syderio-mirrored-{machine}.json</c> in the archived folder, so any
/// other machine can read them all and answer "have all active machines
/// got this?" for the any-machine cleanup rule.
///
/// Sidecars from machines that haven't written within
/// <see cref="ActiveWindowDays"/> are treated as stale and don't block
/// cleanup. After <see cref="BackstopDays"/> the cleanup falls back to
/// "any machine has it" so a permanently-dead peer can't pin photos
/// forever.
/// </summary>
public static class MirrorAcks
{
    private const string Prefix = ".syderio-mirrored-";
    private const string Ext    = ".json";
    public  const int    ActiveWindowDays = 14;
    public  const int    BackstopDays     = 30;

    /// <summary>
    /// Record that <paramref name="machineId"/> has now secured
    /// <paramref name="photoId"/>. Idempotent: re-recording the same
    /// photo ID is a no-op; recording a new photo ID appends. Creates
    /// the sidecar if it doesn't exist yet.
    /// </summary>
    public static async Task RecordAsync(string folder, string machineId, string photoId)
    {
        // Empty arguments are ignored silently instead of creating a nameless sidecar or recording
        // an empty id.
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(photoId)) return;
        Directory.CreateDirectory(folder);
        // Each machine writes only its own file, so machines never contend for one sidecar.
        var path = Path.Combine(folder, Prefix + Sanitise(machineId) + Ext);

        var wire = await ReadOneAsync(path) ?? new Wire
        {
            machine_id = machineId,
            photo_ids  = new(),
        };
        // Covers a sidecar whose JSON has no photo_ids array.
        wire.photo_ids ??= new();
        if (!wire.photo_ids.Contains(photoId)) wire.photo_ids.Add(photoId);
        // Updated on every call, and the write also refreshes the file's modified time, which is
        // what the active-window check reads.
        wire.last_mirror_at = DateTimeOffset.UtcNow.ToString("o");
        wire.machine_id     = machineId;

        await WriteOneAsync(path, wire);
    }

    /// <summary>
    /// True if every machine whose sidecar was written within
    /// <see cref="ActiveWindowDays"/> has acked
    /// <paramref name="photoId"/>. Stale sidecars are skipped; false if
    /// no sidecar is active.
    /// </summary>
    public static async Task<bool> AllActiveMachinesAckedAsync(string folder, string photoId)
    {
        if (!Directory.Exists(folder)) return false;
        // A sidecar written more than 14 days ago is skipped; the stored last_mirror_at is not
        // consulted.
        var cutoff = DateTime.UtcNow.AddDays(-ActiveWindowDays);
        var sidecars = Directory.GetFiles(folder, Prefix + "*" + Ext);
        bool anyActive = false;
        foreach (var path in sidecars)
        {
            var fi = new FileInfo(path);
            if (fi.LastWriteTimeUtc < cutoff) continue;     // stale
            anyActive = true;
            var wire = await ReadOneAsync(path);
            // One active machine missing the photo, or an unreadable active sidecar, fails the
            // whole check at once.
            if (wire?.photo_ids == null || !wire.photo_ids.Contains(photoId)) return false;
        }
        // False when every sidecar is stale or none exists, so an empty folder never allows
        // cleanup.
        return anyActive;
    }

    /// <summary>
    /// True if at least one machine in the coverage dir has acked
    /// <paramref name="photoId"/>. Used as the post-backstop fallback.
    /// </summary>
    public static async Task<bool> AnyMachineAckedAsync(string folder, string photoId)
    {
        // Ignores staleness: any sidecar, however old, can satisfy this.
        if (!Directory.Exists(folder)) return false;
        var sidecars = Directory.GetFiles(folder, Prefix + "*" + Ext);
        foreach (var path in sidecars)
        {
            var wire = await ReadOneAsync(path);
            if (wire?.photo_ids != null && wire.photo_ids.Contains(photoId)) return true;
        }
        return false;
    }

    private static async Task<Wire?> ReadOneAsync(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<Wire>(json);
        }
        catch
        {
            return null;   // corrupt sidecar — treat as ack missing
        }
    }

    private static async Task WriteOneAsync(string path, Wire wire)
    {
        var tmp  = path + ".tmp";
        var json = JsonSerializer.Serialize(wire, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    private static string Sanitise(string s)
    {
        // Maps characters invalid in file names and spaces to underscores, so ids "PC 1" and
        // "PC_1" share one file.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Replace(' ', '_');
    }

    /// <summary>
    /// Property names are the JSON keys read by every machine; renaming them breaks cross-machine
    /// reads.
    /// </summary>
    private class Wire
    {
        public string?       machine_id     { get; set; }
        public string?       last_mirror_at { get; set; }
        public List<string>? photo_ids      { get; set; }
    }
}
