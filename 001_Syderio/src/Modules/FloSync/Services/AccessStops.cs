using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Folders whose access has been stopped. Each entry names a target, either ALL for every device or one device id,
/// and the path of the stopped folder. The list is kept as JSON next to the device access file.
/// </summary>
public static class AccessStops
{
    public const string FileName  = "access-stopped.json";
    public const string Everyone  = "ALL";
    public const string FirstVersion = "4.0.30";
    public const string FirstServerVersion = "1.0.37";

    public const int    MaxStops      = 5000;
    public const long   MaxFileBytes  = 2 * 1024 * 1024;

    /// <summary>
    /// Where the stop list of a site lives: in the same folder as its device access file. Null when that file is unknown.
    /// </summary>
    public static string FileFor(FloSyncSite site)
    {
        var deviceIni = FileAccessStore.FileFor(site);
        return deviceIni == null ? null : Path.Combine(Path.GetDirectoryName(deviceIni)!, FileName);
    }

    /// <summary>Whether a target is ALL or a valid device id.</summary>
    public static bool IsValidTarget(string target)
        => string.Equals(target, Everyone, StringComparison.Ordinal)
           || FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(target));

    /// <summary>
    /// Brings a stopped path into its canonical form. Null when the path is empty, too long or holds an empty,
    /// relative or drive part.
    /// </summary>
    public static string CleanPath(string path)
    {
        var p = FloSyncAccess.CanonPath(path);
        // Paths above 400 characters are rejected after canonicalizing, so the limit applies to
        // the canonical form.
        if (p.Length == 0 || p.Length > 400) return null;
        foreach (var part in p.Split('\\'))
            if (part.Length == 0 || part == "." || part == ".." || part.Contains(':'))
                return null;
        return p;
    }

    /// <summary>
    /// Whether an app of the given version and kind can honour stops. Server apps need at least the first server version,
    /// all other kinds the first desktop version. An unknown version cannot.
    /// </summary>
    public static bool CanStopOn(string appVersion, string appKind = null)
    {
        // A null result means the version could not be compared and is treated as unable to stop.
        var v = FloSyncAppVersion.Compare(appVersion,
            FloSyncAppKinds.Normalize(appKind) == "server" ? FirstServerVersion : FirstVersion);
        return v.HasValue && v.Value >= 0;
    }

    public static string Serialize(IEnumerable<FloSyncStop> stops)
    {
        var arr = new JsonArray();
        foreach (var s in stops.OrderBy(x => x.Target, StringComparer.Ordinal)
                               .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
        {
            arr.Add(new JsonObject
            {
                ["target"] = s.Target,
                ["path"]   = s.Path,
                ["utc"]    = s.Utc.ToUniversalTime().ToString("o"),
                ["by"]     = s.By
            });
        }
        var root = new JsonObject { ["version"] = 1, ["stops"] = arr };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static FloSyncStopsRead Parse(string json)
    {
        // Any throw while parsing, malformed JSON included, yields Unreadable rather than an empty
        // list, so callers can tell a broken file from one with no stops.
        try
        {
            if (string.IsNullOrWhiteSpace(json)
                || (JsonNode.Parse(json) as JsonObject) is not { } root
                || (root["stops"] as JsonArray) is not { } arr)
                return FloSyncStopsRead.Unreadable;

            // One stop per target and path; the later one wins.
            var byKey = new Dictionary<string, FloSyncStop>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                // The target is trimmed and, unless it is exactly ALL, normalized the same way as
                // on writing, so both forms meet on one key.
                var target = Text(o["target"]).Trim();
                if (!string.Equals(target, Everyone, StringComparison.Ordinal))
                    target = FloSyncAccess.NormalizeDevice(target);
                var path = CleanPath(Text(o["path"]));
                if (!IsValidTarget(target) || path is null) continue;
                // A time with no zone is taken as UTC, and one with an offset is shifted to UTC,
                // so "2024-01-01T02:00+02:00" is kept as 00:00 UTC.
                if (!DateTime.TryParse(Text(o["utc"]), null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)) continue;
                var by = Text(o["by"]);
                // A bad author name does not drop the stop; only the name is blanked.
                if (by.Length > 128 || by.Any(char.IsControl)) by = "";

                var stop = new FloSyncStop(target, path, DateTime.SpecifyKind(utc, DateTimeKind.Utc), by);
                var key  = target + "|" + path;
                // Ties keep the earlier entry: a later entry with the same key replaces it only
                // when its time is strictly newer.
                if (!byKey.TryGetValue(key, out var prev) || prev.Utc < stop.Utc) byKey[key] = stop;
                // Reading stops once MaxStops distinct keys are held; entries further on, even
                // newer duplicates of kept keys, are ignored.
                if (byKey.Count >= MaxStops) break;
            }
            return new FloSyncStopsRead(byKey.Values.ToList(), StopsStatus.Ok);
        }
        catch { return FloSyncStopsRead.Unreadable; }
    }

    private static string Text(JsonNode n)
    {
        // Non-string values such as numbers or null come back as "", which the checks below then
        // reject.
        try { return (n as JsonValue)?.TryGetValue<string>(out var s) == true && s is not null ? s : ""; }
        catch { return ""; }
    }

    public static FloSyncStopsRead Read(string file)
    {
        try
        {
            if (file is null) return FloSyncStopsRead.None;
            if (!File.Exists(file)) return FloSyncStopsRead.None;
            // An oversized file counts as unreadable, not as missing, so Change refuses to
            // overwrite it and StopsKeeper keeps its last list.
            if (new FileInfo(file).Length > MaxFileBytes) return FloSyncStopsRead.Unreadable;
            string json;
            try { json = File.ReadAllText(file); }
            catch (IOException) { Thread.Sleep(100); json = File.ReadAllText(file); }
            return Parse(json);
        }
        catch { return FloSyncStopsRead.Unreadable; }
    }

    /// <summary>Whether a stop for the target covers the path or a folder above it.</summary>
    public static bool IsStopped(IReadOnlyList<FloSyncStop> stops, string targetId, string path)
    {
        if (stops is null || stops.Count == 0) return false;
        var p = FloSyncAccess.CanonPath(path);
        return stops.Any(s => s.AppliesTo(targetId) && FloSyncAccess.Covers(s.Path, p));
    }

    /// <summary>The stops for the target that cover the path.</summary>
    public static IReadOnlyList<FloSyncStop> Covering(IReadOnlyList<FloSyncStop> stops, string targetId, string path)
    {
        if (stops is null || stops.Count == 0) return Array.Empty<FloSyncStop>();
        var p = FloSyncAccess.CanonPath(path);
        return stops.Where(s => s.AppliesTo(targetId) && FloSyncAccess.Covers(s.Path, p)).ToList();
    }

    /// <summary>
    /// Removes stopped folders from the access list so that they show unticked. A read that cannot be changed
    /// is returned as it is.
    /// </summary>
    public static AccessRead ShowUnticked(AccessRead read, IReadOnlyList<FloSyncStop> stops,
                                          IEnumerable<FloSyncFolder> list)
    {
        if (stops is null || stops.Count == 0 || !read.CanAdd) return read;
        var company = list?.ToList();
        var l = read.List;
        var changed = false;
        // Devices known only from metadata are visited too, so a device with meta but no list
        // entry is still checked.
        foreach (var target in read.Meta.Keys.Concat(read.List.DeviceIds).Distinct(StringComparer.Ordinal).ToList())
        {
            var roots = read.List.Roots(target);
            var kept  = roots.Where(r => !IsStopped(stops, target, r)).ToList();
            // The list is only rebuilt when a stopped root was dropped; otherwise the original
            // read is returned unchanged.
            if (kept.Count != roots.Count) { l = l.With(target, kept, company); changed = true; }
        }
        return changed ? read with { List = l } : read;
    }

    /// <summary>
    /// The access changes to save, the stops they lift and the stops to add for other devices.
    /// </summary>
    public sealed record SavePlan(IReadOnlyDictionary<string, IReadOnlyList<string>> Changed,
                                  IReadOnlyList<FloSyncStop> Unstop,
                                  IReadOnlyList<FloSyncStop> Add)
    {
        public bool ChangesStops => Unstop.Count > 0 || Add.Count > 0;
    }

    public static SavePlan ForSave(IReadOnlyDictionary<string, IReadOnlyList<string>> changed,
                                   AccessRead raw, IReadOnlyList<FloSyncStop> stops,
                                   IReadOnlyList<FloSyncFolder> company, DateTime nowUtc, string by)
    {
        // With no stops, or a read that cannot be changed, the requested changes pass through
        // untouched and nothing is lifted or added.
        if (stops is null || stops.Count == 0 || !raw.CanAdd)
            return new SavePlan(changed, Array.Empty<FloSyncStop>(), Array.Empty<FloSyncStop>());

        var newChanged = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var unstop     = new List<FloSyncStop>();
        var add        = new List<FloSyncStop>();
        var root       = FloSyncFolders.CompanyFolders(company);

        foreach (var kv in changed)
        {
            var target = FloSyncAccess.NormalizeDevice(kv.Key);
            var file   = (kv.Value ?? Array.Empty<string>())
                         .Select(FloSyncAccess.CanonPath).Where(p => p.Length > 0).ToList();
            var newRoots = new List<string>(file);
            var before  = AccessApply.RootsOf(raw, target, root);  // The device's folders before the change

            foreach (var r in before)
            {
                var covering = Covering(stops, target, r);
                if (covering.Count == 0) continue;

                // Only a root that a newly ticked folder covers lifts its stops; a stopped root
                // the request does not reach stays out of effect but is carried over into the
                // saved roots.
                if (!file.Any(n => FloSyncAccess.Covers(n, r)))
                {
                    // A stopped folder the change leaves untouched is kept.
                    newRoots.Add(r);
                    continue;
                }

                foreach (var s in covering)
                {
                    // One stop may cover several roots of the device; it is lifted and fanned out
                    // only once.
                    if (unstop.Contains(s)) continue;
                    unstop.Add(s);

                    // Lifting a stop for everyone keeps it in force for every other device that has a folder on that path.
                    if (!s.IsForEveryone) continue;
                    foreach (var other in raw.Meta.Keys.Concat(raw.List.DeviceIds).Distinct(StringComparer.Ordinal))
                    {
                        if (string.Equals(other, target, StringComparison.Ordinal)) continue;
                        // Ids that are not valid devices, such as ALL itself, never receive a
                        // copy.
                        if (!FloSyncRegistry.IsValidDeviceId(other)) continue;
                        // Another device gets its own stop only when one of its roots lies under
                        // the stopped path or above it.
                        if (!AccessApply.RootsOf(raw, other, root).Any(x => FloSyncAccess.Covers(s.Path, x)
                                                                          || FloSyncAccess.Covers(x, s.Path))) continue;
                        if (add.Any(a => a.Target == other && string.Equals(a.Path, s.Path, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        add.Add(new FloSyncStop(other, s.Path, nowUtc.ToUniversalTime(), by));
                    }
                }
            }
            // The result is keyed by the caller's original key, not the normalized one, so callers
            // can match it back.
            newChanged[kv.Key] = FloSyncAccess.Minimal(newRoots);
        }
        return new SavePlan(newChanged, unstop, add);
    }

    /// <summary>
    /// Age after which a stop that is no longer needed is removed.
    /// </summary>
    public static readonly TimeSpan PruneAfter = TimeSpan.FromDays(30);

    private static readonly object WriteLock = new();

    /// <summary>
    /// Changes the stop list in a folder. The list is read fresh, changed and written back through a temporary file.
    /// An unreadable list is never overwritten. Returns the list after the change.
    /// </summary>
    public static IReadOnlyList<FloSyncStop> Change(string folder, Func<List<FloSyncStop>, bool> change,
                                                    DateTime nowUtc,
                                                    Func<FloSyncStop, bool> stillNeeded = null)
    {
        // Checked before taking the lock, so a refused folder never reads or writes the file.
        FloSyncWriteGuard.ThrowIfRefused(folder);
        var file = Path.Combine(folder, FileName);
        lock (WriteLock)
        {
            // The file is read again inside the lock, so two writers in this process cannot base
            // changes on the same stale list.
            var cur = Read(file);
            if (cur.Status == StopsStatus.Unreadable)
                throw new IOException("the list of stopped folders could not be read just now, so it was not changed");

            var list = cur.Stops.ToList();
            var wanted = change(list);

            // Old stops are only removed when they are known to be no longer needed.
            var before = list.Count;
            // Pruning needs all three: older than PruneAfter, a stillNeeded check supplied, and
            // that check saying no. Without a check nothing is pruned by age.
            list.RemoveAll(s => nowUtc - s.Utc > PruneAfter
                                && stillNeeded is not null
                                && !SafeNeeded(stillNeeded, s));

            // When the change reports nothing and pruning removed nothing, the file is left as it
            // is.
            if (!wanted && list.Count == before) return list;
            // The limit is checked after pruning, so pruning can bring an over-full list back
            // under MaxStops.
            if (list.Count > MaxStops)
                throw new InvalidOperationException($"there are too many stopped folders ({list.Count})");

            Directory.CreateDirectory(folder);
            var tmp = file + ".tmp";
            // Written without a byte order mark to a temporary file first, then moved over the
            // list, so a failed write leaves the old list whole.
            File.WriteAllText(tmp, Serialize(list), new UTF8Encoding(false));
            File.Move(tmp, file, true);
            return list;
        }
    }

    private static bool SafeNeeded(Func<FloSyncStop, bool> stillNeeded, FloSyncStop s)
    {
        try { return stillNeeded(s); }
        catch { return true; }   // cannot be evaluated - it is kept
    }

    /// <summary>Adds and removes stops in one change.</summary>
    public static IReadOnlyList<FloSyncStop> Apply(string folder,
                                                   IEnumerable<FloSyncStop> add, IEnumerable<FloSyncStop> remove,
                                                   DateTime nowUtc, Func<FloSyncStop, bool> stillNeeded = null)
    {
        var toAdd    = add.ToList();
        var toRemove = remove.ToList();
        return Change(folder, list =>
        {
            var before = list.Count;
            var changed = list.RemoveAll(s => toRemove.Any(r => r.Target == s.Target
                                                                && string.Equals(r.Path, s.Path, StringComparison.OrdinalIgnoreCase))) > 0;
            foreach (var s in toAdd)
            {
                // An added stop replaces any with the same target and path, whatever its time, so
                // the list keeps one entry per key.
                list.RemoveAll(x => x.Target == s.Target
                                    && string.Equals(x.Path, s.Path, StringComparison.OrdinalIgnoreCase));
                list.Add(s);
                changed = true;
            }
            return changed || list.Count != before;
        }, nowUtc, stillNeeded);
    }
}

/// <summary>
/// Reads the stop list on demand and keeps the last readable one. A missing file counts as no stops only while no
/// stops have been seen yet; an unreadable or missing file otherwise leaves the last readable list in force.
/// </summary>
public sealed class StopsKeeper
{
    private readonly Func<string> _file;
    private readonly object _lock = new();
    private IReadOnlyList<FloSyncStop> _lastGood = Array.Empty<FloSyncStop>();

    public StopsKeeper(Func<string> file) { _file = file; }

    public IReadOnlyList<FloSyncStop> Current()
    {
        var r = AccessStops.Read(_file());
        lock (_lock)
        {
            if (r.Status == StopsStatus.Ok) { _lastGood = r.Stops; return r.Stops; }
            // Missing resets to no stops only while nothing has been seen; once stops are known, a
            // vanished file keeps them in force.
            if (r.Status == StopsStatus.Missing && (_lastGood is null || _lastGood.Count == 0))
                return _lastGood = Array.Empty<FloSyncStop>();
            return _lastGood ?? Array.Empty<FloSyncStop>();
        }
    }
}

/// <summary>
/// Who changed a device's access and when.
/// </summary>
public sealed record AccessMeta(string ChangedBy, DateTime ChangedUtc);
