using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The way computers change FloSync's own files in <c>Syderio System\Control</c>: only the
/// server writes that folder. A computer hands a change to its own files (its card, its link
/// file) to the server through its outbox (<c>Syderio System\_outbox\DEVICE</c>, the same layout
/// as Control), and undoes the change in its own copy; the server takes from each outbox only the
/// files of that computer and sends them to everyone.
/// </summary>
public static class SyderioControlRelay
{
    /// <summary>Marks a file the computer deleted; the server deletes it in Control.</summary>
    public const string DeletedSuffix = ".flosync-deleted";

    /// <summary>How long a handed-over change stays before the computer's own copy is undone.</summary>
    public static readonly TimeSpan RevertAfter = TimeSpan.FromMinutes(2);

    public static string ControlRoot(string systemRoot) => Path.Combine(systemRoot, SyderioSystemLayout.ControlName);

    public static string OutboxRoot(string systemRoot) => Path.Combine(systemRoot, SyderioSystemLayout.OutboxName);

    public static string OutboxOf(string systemRoot, string deviceId) =>
        Path.Combine(OutboxRoot(systemRoot), FloSyncAccess.NormalizeDevice(deviceId));

    /// <summary>The start every file name of a computer's own files shares: <c>MACHINE__USER</c>.</summary>
    public static string StemOf(FloSyncDeviceEntry e) => Path.GetFileNameWithoutExtension(FloSyncRegistry.OwnFileName(e.Machine, e.UserName));

    /// <summary>The relay runs once FloSync's files are in the system folder, or on a native layout.</summary>
    public static bool RelayRuns(SyderioAreaStage stage, bool isNative) => isNative || stage == SyderioAreaStage.Moved;

    /// <summary>The engine's list of local changes, as changes; an answer that cannot be read is none.</summary>
    public static List<SyderioLocalChange> ParseLocalChanged(JsonNode? answer)
    {
        var list = new List<SyderioLocalChange>();
        var files = answer is JsonArray a ? a : answer?["files"] as JsonArray;
        if (files is null) return list;
        foreach (var f in files.OfType<JsonObject>())
        {
            try
            {
                var name = f["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name)) continue;
                var type = f["type"]?.ToString() ?? "";
                list.Add(new SyderioLocalChange(name.Replace('/', '\\'), f["deleted"]?.GetValue<bool>() ?? false,
                    type.Contains("DIRECTORY", StringComparison.OrdinalIgnoreCase) || type == "1"));
            }
            catch { }
        }
        return list;
    }

    private static bool IsOwn(string relativePath, IEnumerable<string> stems)
    {
        var name = Path.GetFileName(relativePath);
        if (name.EndsWith(DeletedSuffix, StringComparison.OrdinalIgnoreCase)) name = name[..^DeletedSuffix.Length];
        return stems.Any(s => s.Length > 0 && name.StartsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    private static string? Inside(string root, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Copies this computer's changed own files from its copy of Control into its outbox (a
    /// deleted one as a deletion mark) and returns when each change was handed over; a change
    /// handed over before keeps its time.
    /// </summary>
    public static Dictionary<string, DateTime> Forward(string systemRoot, string myId, IReadOnlyCollection<string> stems,
        IReadOnlyList<SyderioLocalChange> changes, IReadOnlyDictionary<string, DateTime> handedOver, DateTime nowUtc)
    {
        var next = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var control = ControlRoot(systemRoot);
        var outbox = OutboxOf(systemRoot, myId);
        foreach (var c in changes.Where(c => !c.IsDirectory && IsOwn(c.RelativePath, stems)))
        {
            try
            {
                if (handedOver.TryGetValue(c.RelativePath, out var at)) { next[c.RelativePath] = at; continue; }
                var source = Inside(control, c.RelativePath);
                var target = Inside(outbox, c.RelativePath);
                if (source is null || target is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (c.Deleted || !File.Exists(source))
                {
                    File.WriteAllText(target + DeletedSuffix, nowUtc.ToString("o"));
                    if (File.Exists(target)) File.Delete(target);
                }
                else
                {
                    File.Copy(source, target + ".tmp", overwrite: true);
                    File.Move(target + ".tmp", target, overwrite: true);
                    if (File.Exists(target + DeletedSuffix)) File.Delete(target + DeletedSuffix);
                }
                next[c.RelativePath] = nowUtc;
            }
            catch { }
        }
        return next;
    }

    /// <summary>The local changes are undone once every one of them was handed over a while ago.</summary>
    public static bool ShouldRevert(IReadOnlyList<SyderioLocalChange> changes, IReadOnlyDictionary<string, DateTime> handedOver, DateTime nowUtc) =>
        changes.Count > 0
        && changes.Where(c => !c.IsDirectory).All(c => handedOver.TryGetValue(c.RelativePath, out var at) && nowUtc - at >= RevertAfter);

    /// <summary>What the server took from the outboxes: files applied, files deleted, and changes refused because they were another computer's files.</summary>
    public sealed record ApplyResult(int Applied, int Deleted, int Refused);

    /// <summary>
    /// The server's side: every outbox file of a computer's own files is put into Control, each
    /// deletion mark deletes its file there. <paramref name="seen"/> remembers what was applied, so
    /// an unchanged file is not copied again.
    /// </summary>
    public static ApplyResult Apply(string systemRoot, Func<string, IReadOnlyCollection<string>> stemsOf, Dictionary<string, long> seen)
    {
        int applied = 0, deleted = 0, refused = 0;
        var control = ControlRoot(systemRoot);
        var outboxes = OutboxRoot(systemRoot);
        if (!Directory.Exists(outboxes)) return new ApplyResult(0, 0, 0);
        foreach (var box in Directory.EnumerateDirectories(outboxes))
        {
            var device = FloSyncAccess.NormalizeDevice(Path.GetFileName(box));
            if (!FloSyncRegistry.IsValidDeviceId(device)) continue;
            var stems = stemsOf(device);
            foreach (var file in Directory.EnumerateFiles(box, "*", SearchOption.AllDirectories))
            {
                try
                {
                    if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = Path.GetRelativePath(box, file);
                    if (!IsOwn(rel, stems)) { refused++; continue; }
                    var isMark = rel.EndsWith(DeletedSuffix, StringComparison.OrdinalIgnoreCase);
                    var target = Inside(control, isMark ? rel[..^DeletedSuffix.Length] : rel);
                    if (target is null) { refused++; continue; }
                    var info = new FileInfo(file);
                    var stamp = info.LastWriteTimeUtc.Ticks ^ info.Length;
                    var key = device + "|" + rel;
                    if (seen.TryGetValue(key, out var last) && last == stamp) continue;
                    if (isMark)
                    {
                        if (File.Exists(target)) { File.Delete(target); deleted++; }
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(file, target + ".tmp", overwrite: true);
                        File.Move(target + ".tmp", target, overwrite: true);
                        applied++;
                    }
                    seen[key] = stamp;
                }
                catch { }
            }
        }
        return new ApplyResult(applied, deleted, refused);
    }
}
