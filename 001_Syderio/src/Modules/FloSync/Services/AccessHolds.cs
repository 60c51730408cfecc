using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What each computer says it holds, published in its own file in the shared
/// <c>access-holds</c> folder: the folders still on it, the ones it took away on purpose, why it
/// is still letting go of some, and the removals it is counting down.
/// </summary>
public static class AccessHolds
{
    public const string FolderName = "access-holds";

    /// <summary>A file not written for this long is left out; its computer is gone.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>A countdown not moved for this long is taken as over.</summary>
    public static readonly TimeSpan RemovingFresh = TimeSpan.FromMinutes(30);

    public const long MaxFileBytes = 1024 * 1024;

    /// <summary>Why a computer still has a folder it is letting go of, and since when.</summary>
    public sealed record HoldWait(string Reason, DateTime SinceUtc)
    {
        public const int MaxReason = 200;

        /// <summary>A reason as it is published: one line, at most <see cref="MaxReason"/> characters.</summary>
        public static string Clip(string? reason)
        {
            var text = new string((reason ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            return text.Length > MaxReason ? text[..MaxReason].TrimEnd() + "..." : text;
        }
    }

    /// <summary>
    /// A folder a computer is taking off itself: how many files are left of how many, when it last
    /// said so, and whether it stopped short and tries again.
    /// </summary>
    public sealed record HoldRemoving(string Id, string Name, long Left, long Total, DateTime UpdatedUtc, bool Retrying)
    {
        /// <summary>Whether the countdown moved lately; one that stopped moving is taken as over.</summary>
        public bool IsFresh(DateTime nowUtc) => nowUtc - UpdatedUtc <= RemovingFresh;

        /// <summary>The words in a list's second column.</summary>
        public string ShortText() =>
            Retrying
                ? "Removing, " + Left.ToString("N0", CultureInfo.InvariantCulture) + " left, trying again"
                : "Removing, " + Left.ToString("N0", CultureInfo.InvariantCulture) + " of " + Total.ToString("N0", CultureInfo.InvariantCulture) + " left";

        /// <summary>The whole sentence, for a tip.</summary>
        public string Text() =>
            "Taking " + Name + " off this computer: " + Left.ToString("N0", CultureInfo.InvariantCulture)
            + (Left == 1 ? " file" : " files") + " of " + Total.ToString("N0", CultureInfo.InvariantCulture) + " left"
            + (Retrying ? ". Some could not be removed yet; it tries again at its next check." : ".");
    }

    /// <summary>One computer's published file.</summary>
    public sealed record HoldsFile(
        string DeviceId,
        IReadOnlySet<string> Folders,
        IReadOnlyDictionary<string, DateTime> Declined,
        IReadOnlyDictionary<string, HoldWait> Waiting,
        IReadOnlyList<HoldRemoving> Removing,
        DateTime UpdatedUtc);

    /// <summary>The holds folder beside the site's folder list, or null where the registry is not a known one.</summary>
    public static string? FolderFor(FloSyncSite site)
    {
        var list = FloSyncFolders.FileFor(site);
        return list == null ? null : Path.Combine(Path.GetDirectoryName(list)!, FolderName);
    }

    /// <summary>Writes this computer's file whole, through a temporary file.</summary>
    public static void WriteOwn(string? folder, string deviceId, IEnumerable<string> holds, DateTime nowUtc,
        IReadOnlyDictionary<string, DateTime>? declined, IReadOnlyDictionary<string, HoldWait>? waiting,
        IEnumerable<HoldRemoving>? removing)
    {
        if (string.IsNullOrEmpty(folder)) return;
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncAccess.IsValidDevice(id)) throw new ArgumentException("not a device id", nameof(deviceId));
        var o = new JsonObject
        {
            ["deviceId"] = id,
            ["updatedUtc"] = nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["folders"] = new JsonArray(holds.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)
                .Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()),
        };
        var d = new JsonObject();
        foreach (var (f, at) in (declined ?? new Dictionary<string, DateTime>()).OrderBy(x => x.Key, StringComparer.Ordinal))
            d[f] = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        o["declined"] = d;
        var w = new JsonObject();
        foreach (var (f, hw) in (waiting ?? new Dictionary<string, HoldWait>()).OrderBy(x => x.Key, StringComparer.Ordinal))
            w[f] = new JsonObject
            {
                ["reason"] = HoldWait.Clip(hw.Reason),
                ["sinceUtc"] = hw.SinceUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            };
        o["waiting"] = w;
        o["removing"] = new JsonArray((removing ?? Array.Empty<HoldRemoving>()).Select(r => (JsonNode?)new JsonObject
        {
            ["id"] = r.Id,
            ["name"] = r.Name,
            ["left"] = r.Left,
            ["total"] = r.Total,
            ["updatedUtc"] = r.UpdatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["retrying"] = r.Retrying,
        }).ToArray());
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, id + ".json");
        var temp = file + ".tmp";
        File.WriteAllText(temp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// Every computer's file that reads, keyed by device id. A file that cannot be read, names
    /// another computer than its own name, or is older than <see cref="MaxAge"/> is left out.
    /// </summary>
    public static IReadOnlyDictionary<string, HoldsFile> ReadAllFull(string? folder, DateTime nowUtc)
    {
        var all = new Dictionary<string, HoldsFile>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return all;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                if (new FileInfo(file).Length > MaxFileBytes) continue;
                var h = Parse(File.ReadAllText(file));
                if (h == null || !string.Equals(h.DeviceId, FloSyncAccess.NormalizeDevice(Path.GetFileNameWithoutExtension(file)), StringComparison.Ordinal))
                    continue;
                if (nowUtc - h.UpdatedUtc > MaxAge) continue;
                all[h.DeviceId] = h;
            }
            catch { }
        }
        return all;
    }

    private static HoldsFile? Parse(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject o) return null;
        var id = FloSyncAccess.NormalizeDevice(o["deviceId"]?.GetValue<string>());
        if (!FloSyncAccess.IsValidDevice(id)) return null;
        if (!TryTime(o["updatedUtc"], out var updated)) return null;
        var folders = new HashSet<string>(StringComparer.Ordinal);
        if (o["folders"] is JsonArray fa)
            foreach (var n in fa)
                if (n?.GetValue<string>() is { Length: > 0 } f && FloSyncFolders.ValidateId(f) == null) folders.Add(f);
        var declined = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        if (o["declined"] is JsonObject d)
            foreach (var (f, n) in d)
                if (FloSyncFolders.ValidateId(f) == null && TryTime(n, out var at)) declined[f] = at;
        var waiting = new Dictionary<string, HoldWait>(StringComparer.Ordinal);
        if (o["waiting"] is JsonObject w)
            foreach (var (f, n) in w)
                if (FloSyncFolders.ValidateId(f) == null && n is JsonObject wo && TryTime(wo["sinceUtc"], out var since))
                    waiting[f] = new HoldWait(HoldWait.Clip(wo["reason"]?.GetValue<string>()), since);
        var removing = new List<HoldRemoving>();
        if (o["removing"] is JsonArray ra)
            foreach (var n in ra)
            {
                if (n is not JsonObject r || r["id"]?.GetValue<string>() is not { } rid || FloSyncFolders.ValidateId(rid) != null) continue;
                if (!TryTime(r["updatedUtc"], out var at)) continue;
                removing.Add(new HoldRemoving(rid, r["name"]?.GetValue<string>() ?? rid,
                    Math.Max(0, r["left"]?.GetValue<long>() ?? 0), Math.Max(0, r["total"]?.GetValue<long>() ?? 0),
                    at, r["retrying"]?.GetValue<bool>() ?? false));
            }
        return new HoldsFile(id, folders, declined, waiting, removing, updated);
    }

    private static bool TryTime(JsonNode? n, out DateTime utc)
    {
        utc = default;
        try
        {
            if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return false;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                return false;
            utc = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The folders each computer took away on purpose, and when.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, DateTime>> DeclinedOf(IReadOnlyDictionary<string, HoldsFile>? files) =>
        (files ?? new Dictionary<string, HoldsFile>()).Where(kv => kv.Value.Declined.Count > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value.Declined, StringComparer.Ordinal);

    /// <summary>Why each computer is still letting go of its folders.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, HoldWait>> WaitingOf(IReadOnlyDictionary<string, HoldsFile>? files) =>
        (files ?? new Dictionary<string, HoldsFile>()).Where(kv => kv.Value.Waiting.Count > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value.Waiting, StringComparer.Ordinal);

    /// <summary>The removals each computer is counting down, leaving out countdowns that stopped moving.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<HoldRemoving>> RemovingOf(IReadOnlyDictionary<string, HoldsFile>? files, DateTime nowUtc)
    {
        var all = new Dictionary<string, IReadOnlyList<HoldRemoving>>(StringComparer.Ordinal);
        foreach (var (id, f) in files ?? new Dictionary<string, HoldsFile>())
        {
            var live = f.Removing.Where(r => r.IsFresh(nowUtc)).ToList();
            if (live.Count > 0) all[id] = live;
        }
        return all;
    }
}
