using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// ---------------------------------------------------------------------------
// The fetch wanted-set.
//
// active = the fetches running right now.
// wanted = what the sources ask for this tick.
//
// add/remove comes one event at a time, and a burst would start-stop-start-stop
// rclone mid-set, so:
//   - a running fetch is stopped only after it stays unwanted for checks
//     consecutive evaluations;
//   - a fetch is started only after it stays wanted for checks evaluations.
// ---------------------------------------------------------------------------
public sealed class FetchSteadiness
{
    private readonly int _checks;
    private readonly HashSet<FetchPair> _active = [];
    /// <summary>
    /// Pending start counts, kept only for wanted pairs that are not active.
    /// </summary>
    private readonly Dictionary<FetchPair, int> _in = [];
    /// <summary>
    /// Pending stop counts, kept only for active pairs that are unwanted.
    /// </summary>
    private readonly Dictionary<FetchPair, int> _out = [];

    // startActive seeds what is ALREADY running when this counter is created.
    public FetchSteadiness(int checks, IEnumerable<FetchPair>? startActive = null)
    {
        // Values below 1 are raised to 1, so a pair never changes state sooner than the first
        // Update after the change.
        _checks = Math.Max(1, checks);
        if (startActive is not null)
            // If two pairs claim the same folder, only the first counts.
            foreach (FetchPair p in startActive)
                if (!_active.Any(a => a.FolderId == p.FolderId)) _active.Add(p);
    }

    // Deterministic order (by folder), independent of hash order.
    public IReadOnlyCollection<FetchPair> Active =>
        _active.OrderBy(p => p.FolderId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Matches any provider for the folder, not one specific pair.
    /// </summary>
    public bool IsActive(string folderId) => _active.Any(p => p.FolderId == folderId);

    // Advances one evaluation. Returns the fetches to start now and the
    // fetches to stop now. Each returned fetch changes _active.
    public (IReadOnlyList<FetchPair> Start, IReadOnlyList<FetchPair> Stop) Update(IEnumerable<FetchPair> wanted)
    {
        var want = new HashSet<FetchPair>(wanted);
        var start = new List<FetchPair>();
        var stop = new List<FetchPair>();

        // Iterates a copy because matured pairs are removed from _active inside the loop.
        foreach (FetchPair p in _active.ToList())
        {
            if (want.Contains(p))
            {
                // Resetting here means only consecutive misses count toward a stop.
                _out.Remove(p); // wanted again: the removal was not a removal
                continue;
            }

            // Each evaluation a pair stays unwanted adds one; reaching _checks stops it. With
            // checks = 2, unwanted, unwanted stops on the second Update, while unwanted, wanted,
            // unwanted starts the count over.
            _out[p] = _out.TryGetValue(p, out int c) ? c + 1 : 1;
            if (_out[p] < _checks) continue;

            _active.Remove(p);
            _out.Remove(p);
            stop.Add(p);
        }

        // Ordered by folder, then provider, so when two providers want the same folder in one tick
        // the lower provider value starts first and the other waits.
        foreach (FetchPair p in want.OrderBy(x => x.FolderId, StringComparer.Ordinal).ThenBy(x => (int)x.Provider))
        {
            // An already-running pair needs no start count, so any partial one is dropped.
            if (_active.Contains(p)) { _in.Remove(p); continue; }

            _in[p] = _in.TryGetValue(p, out int c) ? c + 1 : 1;
            if (_in[p] < _checks) continue;
            // One fetch per folder at a time: while another fetch of the same
            // folder is running, never start a second one.
            if (_active.Any(a => a.FolderId == p.FolderId)) continue;

            _active.Add(p);
            _in.Remove(p);
            start.Add(p);
        }

        // Pending starts that are not wanted this tick are forgotten, so a start needs _checks
        // consecutive wanted evaluations.
        foreach (FetchPair p in _in.Keys.Where(k => !want.Contains(k)).ToList()) _in.Remove(p);

        return (start, stop);
    }

    public static string Serialize(IEnumerable<FetchPair> pairs)
        => new JsonObject
        {
            ["version"] = 1,
            ["pairs"] = new JsonArray(pairs.Select(p => (JsonNode)new JsonObject
            {
                ["folder"] = p.FolderId,
                ["provider"] = CloudProviderInfo.Key(p.Provider),
            }).ToArray()),
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    public static List<FetchPair> Parse(string? json)
    {
        var result = new List<FetchPair>();
        try
        {
            // Null input parses as an empty string, which throws and is caught below, giving an
            // empty list.
            var root = JsonNode.Parse(json ?? "") as JsonObject;
            if (root?["pairs"] is not JsonArray arr) return result;
            foreach (JsonNode? n in arr)
            {
                if (n is not JsonObject o) continue;
                // A non-string "folder" throws from GetValue, and the catch then drops every
                // remaining pair along with it.
                string id = o["folder"]?.GetValue<string>() ?? "";
                CloudProvider? provider = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
                // Entries with an unknown provider, an id rejected by ValidateId, or a folder
                // already listed are skipped, so the result holds at most one pair per folder and
                // the first one wins.
                if (provider is null || FloSyncFolders.ValidateId(id) is not null ||
                    result.Any(x => x.FolderId == id)) continue;
                result.Add(new FetchPair(id, provider.Value));
            }
        }
        catch { /* a corrupt trail is just no trail */ }
        return result;
    }
}

// ---------------------------------------------------------------------------
// A per-folder claim: TryEnter succeeds only for a folder not already held.
// ---------------------------------------------------------------------------
public sealed class CloudFolderGate
{
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns false if the folder is already held; the caller that gets true must call Exit,
    /// otherwise the folder stays busy.
    /// </summary>
    public bool TryEnter(string folderId) { lock (_busy) return _busy.Add(folderId); }
    /// <summary>
    /// Releasing a folder that is not held does nothing.
    /// </summary>
    public void Exit(string folderId) { lock (_busy) _busy.Remove(folderId); }
    public bool IsBusy(string folderId) { lock (_busy) return _busy.Contains(folderId); }
}

// ---------------------------------------------------------------------------
// Settings and hooks for the cloud fetch.
// ---------------------------------------------------------------------------
public sealed record CloudFetchOptions
{
    public string RcloneExe { get; init; } = "";
    public string TokenFolder { get; init; } = "";
    public string StatusFolder { get; init; } = "";
    public string CloudRoot { get; init; } = "";
    public string MachineName { get; init; } = Environment.MachineName;
    public string UserName { get; init; } = Environment.UserName;
    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan RefusalRetry { get; init; } = CloudRefusals.RetryAfter;
    public TimeSpan WaitingGrace { get; init; } = CloudRefusals.WaitingGrace;
    public TimeSpan CheckEvery { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan SignInCheckEvery { get; init; } = TimeSpan.FromMinutes(1);

    public int SteadyChecks { get; init; } = 2;

    public int DropAfterChecks { get; init; } = 3;

    public Func<CancellationToken, Task<CloudPeerInfo>> Peers { get; init; } = _ => Task.FromResult(CloudPeerInfo.Unknown);
    public Func<CloudPeerInfo, IReadOnlyList<FolderSource>> Sources { get; init; } = _ => [];
    public Func<string, CloudProvider, bool> CoveredByCopy { get; init; } = (_, _) => false;
    public Func<FloSyncFolder, string> FolderKeeps { get; init; } = _ => "";
    public Func<string, CancellationToken, Task<bool>> FolderQuiet { get; init; } = (_, _) => Task.FromResult(true);

    public Func<CloudProvider, bool?> MayNeedSignIn { get; init; } = _ => null;
    public Func<IReadOnlyList<FloSyncFolder>> GuardList { get; init; } = () => [];
    /// <summary>
    /// These have no usable default and must be set by whoever builds the options.
    /// </summary>
    public DeviceKeyStore Keys { get; init; } = null!;
    public CloudFolderGate Gate { get; init; } = null!;
    public Func<string, string> DeviceName { get; init; } = CloudSync.Sanitize;
    public Func<CloudFetchJob, CancellationToken, Task<CloudSyncResult>> FetchJob { get; init; }
    public Func<RcloneCall, CancellationToken, Task<RcloneRunResult>> Runner { get; init; } = CloudSync.RunAsync;
}
