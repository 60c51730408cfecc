namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What one zero-knowledge read makes every subsystem converge on, computed once: the company
/// folders (the library), the access-grant subs, and - per device - exactly the folders that
/// device is wanted on. One wanted map feeds every subsystem, so they can never drift apart.
/// </summary>
public sealed class AccessWorld
{
    /// <summary>Everywhere a grant lands.</summary>
    public IReadOnlyList<FloSyncFolder> Company { get; }
    /// <summary>Created only on a host someone is granted under; <c>HostId</c> = that host.</summary>
    public IReadOnlyList<FloSyncFolder> Subs { get; }
    /// <summary>Grant paths that collide (two grantees leaf the same name into one id).</summary>
    public IReadOnlyList<string> Skipped { get; }

    /// <summary>Every device in the read (registered or not), keyed by normalised id.</summary>
    public IReadOnlyCollection<AccessDevice> Devices => _devices.Values;

    private readonly Dictionary<string, AccessWanted> _wanted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccessDevice> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<FloSyncFolder>> _clouds = new(StringComparer.Ordinal);

    private AccessWorld(IReadOnlyList<FloSyncFolder> company, IReadOnlyList<FloSyncFolder> subs,
        IReadOnlyList<string> skipped)
    {
        Company = company; Subs = subs; Skipped = skipped;
    }

    /// <summary>The owners as a predicate on device ids (ids compared normalised).</summary>
    public static Func<string, bool> OwnerPredicate(IReadOnlyCollection<string>? owners)
    {
        // A null owner list gives a predicate that is false for every id.
        var set = new HashSet<string>((owners ?? Array.Empty<string>()).Select(FloSyncAccess.NormalizeDevice),
            StringComparer.Ordinal);
        return id => set.Contains(FloSyncAccess.NormalizeDevice(id));
    }

    /// <summary>
    /// <paramref name="devices"/> = the registered devices; every OTHER device in the read is
    /// declared anyway, as a non-host.
    ///
    /// <paramref name="declined"/> = what each device currently DISOWNS, with the moment it said so;
    /// a decline only holds while the device's entry hasn't been written since.
    /// </summary>
    /// <param name="stops">
    /// Which (device, folder) pairs an owner has decided to stop syncing. They only ever shrink what
    /// is wanted: we never add a folder, we take it away.
    /// </param>
    /// <param name="removed">
    /// Device ids an owner has removed - a removed non-host device is wanted on nothing at all.
    /// </param>
    /// <param name="serverless">
    /// True when no device in the read is a host: the owners then stand in as hosts when reading
    /// each device's roots.
    /// </param>
    /// <param name="owners">The device ids defined as OWNERS - what the serverless switch asks.</param>
    public static AccessWorld Build(AccessRead read,
        IEnumerable<FloSyncFolder> company, IEnumerable<AccessDevice> devices, string selfId,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DateTime>>? declined = null,
        IReadOnlyList<FloSyncStop>? stops = null,
        IReadOnlyCollection<string>? removed = null,
        bool serverless = false,
        IReadOnlyCollection<string>? owners = null)
    {
        var library = FloSyncFolders.CompanyFolders(company);
        var skipped = new List<string>();

        // Device ids first, normalised; a device listed twice is a host if either says so.
        var known = new Dictionary<string, AccessDevice>(StringComparer.Ordinal);
        foreach (var d in devices)
        {
            var id = FloSyncAccess.NormalizeDevice(d.Id);
            if (!FloSyncRegistry.IsValidDeviceId(id)) continue;
            // Normalising before the validity check means two spellings of one device merge into
            // one entry, and a host flag from either copy survives the merge.
            known[id] = known.TryGetValue(id, out var prior) ? prior with { IsServer = prior.IsServer || d.IsServer } : new AccessDevice(id, d.IsServer);
        }
        foreach (var id in read.Meta.Keys)                             // the host's own entry + names
            if (!known.ContainsKey(id) && FloSyncRegistry.IsValidDeviceId(id))
                known[id] = new AccessDevice(id, false);

        var self = FloSyncAccess.NormalizeDevice(selfId);
        var hasServer = known.Values.Any(k => k.IsServer);
        // With a real host present, the serverless switch and owners are ignored; with neither,
        // RootsOf gets a null predicate.
        var isServer = hasServer ? (Func<string, bool>)(id => known.TryGetValue(id, out var k) && k.IsServer)
                     : serverless ? OwnerPredicate(owners) : null;

        // One entry per grant path (compared case-insensitively) - the first spelling wins.
        var grants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each device's split: the library folders it holds whole and the grant paths it holds.
        var perDevice = new Dictionary<string, (List<FloSyncFolder> W, List<string> G)>(StringComparer.Ordinal);

        foreach (var d in known.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            // A removed DEVICE owns nothing; a removed HOST still serves the grants.
            if (!d.IsServer && removed is not null && removed.Contains(d.Id))
            {
                // An empty split is recorded rather than skipping the device, so the final pass
                // finds it and gives it nothing instead of treating it as a full-access host.
                perDevice[d.Id] = (new List<FloSyncFolder>(), new List<string>());
                continue;
            }

            // A host with no entry is full-access (no split decided).
            if (d.IsServer && !AccessApply.HasEntry(read, d.Id)) continue;

            // Roots are read with isServer, so in serverless mode the owners act as hosts while
            // each device's roots are resolved.
            var (mine, subs) = AccessApply.Split(AccessApply.RootsOf(read, d.Id, library, isServer), library);

            // Declines first, so stops only ever act on folders that are actually still granted.
            (mine, subs) = WithoutDeclined(mine, subs, d.Id, read, declined);

            // The owner's stops come last: they take folders away from whatever the rest said.
            (mine, subs) = WithoutStopped(mine, subs, d.Id, stops);

            perDevice[d.Id] = (mine, subs);
            // TryAdd keeps the first spelling met; devices are walked in ordinal id order, so
            // which spelling wins is the same every run.
            foreach (var s in subs) grants.TryAdd(s, s);
        }

        // The single grant set, one folder per grant path.
        var wholeSubs = new List<FloSyncFolder>();
        // Seeding with library ids means a grant whose derived id equals a company folder id is
        // skipped, never shadowing the library folder.
        var seen = new HashSet<string>(library.Select(c => c.Id), StringComparer.Ordinal);
        // Folder ids come from NAMES, so NAME order picks the winner on a collision - logs and
        // Skipped read the same run to run, whatever order the file listed them.
        var entryByPath = new Dictionary<string, FloSyncFolder>(StringComparer.OrdinalIgnoreCase);
        // Sorting case-insensitively before assigning ids makes the alphabetically first path win
        // a collision; later ones land in Skipped.
        foreach (var path in grants.Values.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var id = AccessApply.SubId(path);
            // A skipped path gets no entry in entryByPath, so every device that held it silently
            // loses it below.
            if (seen.Contains(id)) { skipped.Add($"{path}: the folder id {id} is already in use"); continue; }
            seen.Add(id);
            var entry = new FloSyncFolder(id, AccessApply.SubName(path), path, "access", null, self,
                ServerCopy: "full");
            wholeSubs.Add(entry);
            entryByPath[path] = entry;
        }

        var world = new AccessWorld(library, wholeSubs, skipped);
        foreach (var d in known.Values)
        {
            world._devices[d.Id] = d;   // registered or not - a first-move bundle reads these
            // Only a host that has no entry of its own lacks a split here; every other device in
            // known got one in the first loop.
            if (!perDevice.TryGetValue(d.Id, out var split))
            {
                // A host with no entry of its own wants the whole library and every grant,
                // bar the owner's stops.
                world._wanted[d.Id] = new AccessWanted(
                    library.Where(c => !AccessStops.IsStopped(stops, d.Id, c.RelativePath)).ToList(),
                    wholeSubs.Where(s => !AccessStops.IsStopped(stops, d.Id, s.RelativePath)).ToList());
                continue;
            }
            var mine = split.W;
            // Filtering through entryByPath drops the paths that collided, and maps each kept path
            // to the one shared folder object.
            var subs = split.G.Where(entryByPath.ContainsKey).Select(p => entryByPath[p]).ToList();
            if (d.IsServer)
            {
                // A host also takes every other grant that lies strictly inside a folder it holds whole.
                foreach (var s in wholeSubs.Where(s => !subs.Contains(s)).ToList())
                {
                    // Only strict containment counts, so a grant at exactly a whole folder's path
                    // is not added twice; stops still apply to these extra grants.
                    if (mine.Any(w => FloSyncAccess.StrictlyInside(w.RelativePath, s.RelativePath))
                        && !AccessStops.IsStopped(stops, d.Id, s.RelativePath))
                        subs.Add(s);
                }
                // Sorting by path keeps a host's subs in a stable order after the inside-grants
                // are appended.
                subs = subs.OrderBy(s => s.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
            }
            world._wanted[d.Id] = new AccessWanted(mine, subs);
        }

        // Every CLOUD's panel: the library folders its roots cover, bar the owner's stops. No
        // per-device declines exist for one.
        foreach (var cloud in AccessTargets.Clouds)
            world._clouds[cloud] = AccessApply.Split(AccessApply.RootsOf(read, cloud, library, null), library).Item1
                                       .Where(c => !AccessStops.IsStopped(stops, cloud, c.RelativePath))
                                       .ToList();

        return world;
    }

    private static (List<FloSyncFolder> W, List<string> G) WithoutStopped(
        List<FloSyncFolder> whole, List<string> subs, string deviceId, IReadOnlyList<FloSyncStop>? stops)
    {
        // With no stops the same lists are returned, not copies.
        if (stops is null || stops.Count == 0) return (whole, subs);
        return (whole.Where(f => !AccessStops.IsStopped(stops, deviceId, f.RelativePath)).ToList(),
                subs.Where(s => !AccessStops.IsStopped(stops, deviceId, s)).ToList());
    }

    /// <summary>
    /// A grant THIS device declined is OFF ON THIS DEVICE: it is stripped from both the whole
    /// folders and the grant paths. The decline only stands while the device's entry hasn't been
    /// written since it was made; once the entry changes after the decline, the decision is
    /// acknowledged and the folder is no longer stripped here.
    /// </summary>
    private static (List<FloSyncFolder> W, List<string> G) WithoutDeclined(
        List<FloSyncFolder> whole, List<string> subs, string deviceId, AccessRead read,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DateTime>>? declined)
    {
        if (declined is null || !declined.TryGetValue(deviceId, out var mine) || mine.Count == 0)
            return (whole, subs);
        // With no meta entry for the device, changed is null and every recorded decline stands;
        // the lookup key is normalised because read.Meta is keyed by normalised ids.
        DateTime? changed = read.Meta.TryGetValue(FloSyncAccess.NormalizeDevice(deviceId), out var m)
            ? m.ChangedUtc : null;
        // A decline holds while the entry's ChangedUtc is at or before the decline time; an entry
        // written even one tick later lifts it. Example: declined at 10:00, entry changed 09:59
        // keeps it stripped, 10:01 restores it.
        bool mineStand(string folderId) => mine.TryGetValue(folderId, out var at)
            && (changed is null || changed.Value <= at);
        // Grant paths are matched by the id SubId derives from them, the same id the folder gets
        // below, so a decline on that id strips the path.
        return (whole.Where(f => !mineStand(f.Id)).ToList(), subs.Where(s => !mineStand(AccessApply.SubId(s))).ToList());
    }

    /// <summary>The wanted map for a device; an unknown device wants nothing.</summary>
    public AccessWanted WantedOf(string deviceId) =>
        _wanted.TryGetValue(FloSyncAccess.NormalizeDevice(deviceId), out var w) ? w : AccessWanted.Nothing;

    /// <summary>The folders this CLOUD should have in its panel; an unknown target gets none.</summary>
    public IReadOnlyList<FloSyncFolder> WantedOfCloud(string targetId) =>
        _clouds.TryGetValue(FloSyncAccess.NormalizeDevice(targetId), out var c) ? c : Array.Empty<FloSyncFolder>();

    public bool Wants(string deviceId, string folderId) => WantedOf(deviceId).Has(folderId);
    public bool IsServer(string deviceId) => _devices.TryGetValue(FloSyncAccess.NormalizeDevice(deviceId), out var d) && d.IsServer;

    public IReadOnlyList<string> ServerIds =>
        _devices.Values.Where(d => d.IsServer).Select(d => d.Id).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>Devices that should hold this folder: wanted it, plus any listed in its config (a participant's record-keeping may lag the entry).</summary>
    public IReadOnlyList<string> DevicesFor(string folderId, IReadOnlyDictionary<string, IReadOnlySet<string>>? holds = null)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var d in _devices.Values)
        {
            // A device that wants the folder is added once and the holds check is skipped for it;
            // the SortedSet keeps the result ordinal-sorted and free of duplicates.
            if (WantedOf(d.Id).Has(folderId)) { set.Add(d.Id); continue; }
            if (holds is not null && holds.TryGetValue(d.Id, out var held) && held.Contains(folderId)) set.Add(d.Id);
        }
        return set.ToList();
    }
}
