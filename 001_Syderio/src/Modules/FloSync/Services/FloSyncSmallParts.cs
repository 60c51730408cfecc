using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A paired phone as the page shows it: who it is, whether it is here right now, what it keeps, and its person's computers.</summary>
public sealed record FloSyncPhoneView(
    string TargetId, string PhoneId, string UserId, string PersonName, string? Label, string? Platform,
    bool Online, DateTime? LastSeenUtc, bool Transferring, int KeptFiles, long KeptBytes,
    IReadOnlyList<string> PcIds);

/// <summary>A Resilio share on the drive that may be moved to FloSync: its name and where it is.</summary>
public sealed record ResilioShareView(string Name, string Path);

/// <summary>What the server keeps of a folder: every file ("full"), or only placeholders.</summary>
public static class ServerCopyMode
{
    /// <summary>"full" or "placeholders"; null for a blank or unknown value.</summary>
    public static string? Normalize(string? value) =>
        (value ?? "").Trim().ToLowerInvariant() switch
        {
            "full" => "full",
            "placeholders" => "placeholders",
            _ => null,
        };

    public static bool IsPlaceholders(string? value) => Normalize(value) == "placeholders";
}

/// <summary>
/// The computers the cloud listed before and lists no more: a computer taken out of the company
/// in the cloud is dropped here too. What the cloud listed is remembered in a file, so a removal
/// is seen across restarts.
/// </summary>
public sealed class CloudRemovalWatch
{
    private readonly string? _file;
    private readonly object _gate = new();
    private Dictionary<string, string>? _known;
    private List<(string Id, string Name)> _gone = new();
    private List<(string Id, string Name)> _listedAgain = new();

    public CloudRemovalWatch(string? file) => _file = file;

    public static string? FileFor(FloSyncSite site) =>
        site.AccessStateFolder is { } folder ? Path.Combine(folder, "cloud-devices-seen.json") : null;

    /// <summary>Only a company whose computers come from the cloud watches for removals.</summary>
    public static bool Applies(ICloudDeviceSource? cloudDevices) => cloudDevices != null;

    private Dictionary<string, string> Known()
    {
        if (_known != null) return _known;
        _known = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (_file != null && File.Exists(_file) && JsonNode.Parse(File.ReadAllText(_file)) is JsonObject o)
                foreach (var (id, name) in o) _known[id] = name?.GetValue<string>() ?? id;
        }
        catch { }
        return _known;
    }

    /// <summary>
    /// Takes one good read of the cloud's computers: the ones it lists no more are gone, and the
    /// others are returned without them. A read that is not good changes nothing.
    /// </summary>
    public List<FloSyncDeviceEntry> Apply(CloudDeviceRead cloud, List<FloSyncDeviceEntry> others, DateTime nowUtc, string? myId)
    {
        lock (_gate)
        {
            if (cloud.Status != CloudDeviceStatus.Ok) return others;
            var known = Known();
            var now = cloud.Cards.GroupBy(c => FloSyncAccess.NormalizeDevice(c.DeviceId))
                .ToDictionary(g => g.Key, g => g.First().DisplayName, StringComparer.Ordinal);
            var me = FloSyncAccess.NormalizeDevice(myId);
            _gone = known.Where(k => k.Key != me && !now.ContainsKey(k.Key)).Select(k => (k.Key, k.Value)).ToList();
            // Computers listed now that the last read did not list: they may have been removed before.
            _listedAgain.AddRange(now.Where(k => k.Key != me && !known.ContainsKey(k.Key)).Select(k => (k.Key, k.Value)));
            _known = now;
            try
            {
                if (_file != null)
                {
                    var o = new JsonObject();
                    foreach (var (id, name) in now.OrderBy(x => x.Key, StringComparer.Ordinal)) o[id] = name;
                    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                    File.WriteAllText(_file + ".tmp", o.ToJsonString(), new UTF8Encoding(false));
                    File.Move(_file + ".tmp", _file, overwrite: true);
                }
            }
            catch { }
            var gone = new HashSet<string>(_gone.Select(g => g.Id), StringComparer.Ordinal);
            return others.Where(o => !gone.Contains(FloSyncAccess.NormalizeDevice(o.DeviceId))).ToList();
        }
    }

    /// <summary>The computers the last good read found gone, with their names.</summary>
    public IReadOnlyList<(string Id, string Name)> Gone()
    {
        lock (_gate) return _gone.ToList();
    }

    /// <summary>The computers the cloud lists again since they were last taken, with their names; each is handed out once.</summary>
    public IReadOnlyList<(string Id, string Name)> TakeListedAgain()
    {
        lock (_gate)
        {
            var again = _listedAgain.ToList();
            _listedAgain.Clear();
            return again;
        }
    }
}

/// <summary>
/// The pull errors each folder had lately: the engine lists only some of them at a time, so the
/// ones seen in the last day are remembered and counted together.
/// </summary>
public sealed class PullErrorMemory
{
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(1);

    private readonly string? _file;
    private readonly object _gate = new();
    private Dictionary<string, Dictionary<string, DateTime>>? _seen;

    public PullErrorMemory(string? file) => _file = file;

    public static string? FileFor(FloSyncSite site) =>
        site.AccessStateFolder is { } folder ? Path.Combine(folder, "pull-errors.json") : null;

    /// <summary>Adds the errors the engine lists now and returns every error of the folder seen in the last day.</summary>
    public IReadOnlyCollection<string> Remember(string folderId, IEnumerable<string>? errorPaths)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            _seen ??= Load();
            if (!_seen.TryGetValue(folderId, out var paths)) _seen[folderId] = paths = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in errorPaths ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(p)) paths[p] = now;
            foreach (var old in paths.Where(kv => now - kv.Value > KeepFor).Select(kv => kv.Key).ToList()) paths.Remove(old);
            Save();
            return paths.Keys.ToList();
        }
    }

    private Dictionary<string, Dictionary<string, DateTime>> Load()
    {
        try
        {
            if (_file != null && File.Exists(_file))
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, DateTime>>>(File.ReadAllText(_file))
                       ?? new();
        }
        catch { }
        return new();
    }

    private void Save()
    {
        try
        {
            if (_file == null || _seen == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_seen), new UTF8Encoding(false));
        }
        catch { }
    }
}

/// <summary>The company cloud's speed limit, kept in the cloud status folder of the company.</summary>
public static class CloudBandwidthStore
{
    public const string FileName = "speed-limit.json";

    /// <summary>The saved limit; none when there is no folder, no file, or one that cannot be read.</summary>
    public static CloudBandwidthLimit Read(string? memberFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(memberFolder)) return CloudBandwidthLimit.None;
            var file = Path.Combine(memberFolder, FileName);
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o) return CloudBandwidthLimit.None;
            return new CloudBandwidthLimit(
                Math.Clamp(o["upKBps"]?.GetValue<int>() ?? 0, 0, CloudBandwidthLimit.MaxKBps),
                Math.Clamp(o["downKBps"]?.GetValue<int>() ?? 0, 0, CloudBandwidthLimit.MaxKBps),
                CloudBandwidthLimit.NormalizeTime(o["from"]?.GetValue<string>()),
                CloudBandwidthLimit.NormalizeTime(o["to"]?.GetValue<string>()),
                o["weekdaysOnly"]?.GetValue<bool>() ?? false);
        }
        catch { return CloudBandwidthLimit.None; }
    }

    /// <summary>Saves the limit; only the owner sets it.</summary>
    public static void Write(string memberFolder, CloudProvider provider, CloudBandwidthLimit limit, bool isOwner)
    {
        if (!CloudAllocationStore.CanAllocate(isOwner)) throw new UnauthorizedAccessException("Only the company owner can set the speed limit.");
        Directory.CreateDirectory(memberFolder);
        var file = Path.Combine(memberFolder, FileName);
        var o = new JsonObject
        {
            ["provider"] = CloudProviderInfo.Key(provider),
            ["upKBps"] = limit.UpKBps,
            ["downKBps"] = limit.DownKBps,
            ["from"] = limit.From,
            ["to"] = limit.To,
            ["weekdaysOnly"] = limit.WeekdaysOnly,
        };
        File.WriteAllText(file + ".tmp", o.ToJsonString(), new UTF8Encoding(false));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
