using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Live link state, written directly to FloSync's own registry folder.
/// </summary>
public static class FloSyncLinks
{
    public const string Extension = ".links";
    public static readonly TimeSpan PublishEvery = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan WriteAtLeastEvery = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(180);
    public static readonly TimeSpan RateMaxAge = TimeSpan.FromSeconds(75);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>Publish cadence while a peer link is lit.</summary>
    public static readonly TimeSpan PublishEveryWhileLit = TimeSpan.FromSeconds(5);
    /// <summary>Slack subtracted from <see cref="PublishEveryWhileLit"/> when deciding whether a lit write is due.</summary>
    static readonly TimeSpan LitTolerance = TimeSpan.FromMilliseconds(500);

    /// <summary>Bytes per second above which a link counts as "in use".</summary>
    public const double ActiveBytesPerSec = 4096;

    /// <summary>Relative rate change of an active link that counts as worth publishing.</summary>
    public const double RateChangeFraction = 0.5;

    /// <summary>Consecutive write failures after which <see cref="LinkWriteReporter"/> reports.</summary>
    public const int LogAfterFailures = 3;

    private const int MaxPeers = 128;

    public static bool IsActive(double bytesPerSec) => bytesPerSec > ActiveBytesPerSec;

    /// <summary>Something is traveling on at least one live link - the trigger for the faster publish cadence.</summary>
    public static bool AnyLit(System.Collections.Generic.IReadOnlyList<FloSyncLinkPeer> peers)
        => System.Linq.Enumerable.Any(peers, p => p.Connected && (IsActive(p.InBytesPerSec) || IsActive(p.OutBytesPerSec)));

    /// <summary>The publish cadence for a tick: <see cref="PublishEvery"/>, or
    /// <see cref="PublishEveryWhileLit"/> while a link is lit.</summary>
    public static TimeSpan NextDelay(bool anyLit) => !anyLit ? PublishEvery : PublishEveryWhileLit;

    /// <summary>A change big enough to publish: a different writer identity, the <see cref="WriteAtLeastEvery"/> deadline, a
    /// Hold change, a lit link once <see cref="PublishEveryWhileLit"/> has passed, counts appearing or vanishing, a file in
    /// flight appearing or vanishing, or a connected peer's rate changing. <paramref name="lit"/>, when given, replaces the
    /// lit check on <paramref name="next"/>'s peers.</summary>
    public static bool ShouldWrite(FloSyncLinkFile? previous, FloSyncLinkFile next, DateTime lastWriteUtc, DateTime nowUtc, bool? lit = null)
    {
        // With no earlier file, the first file is always written.
        if (previous == null) return true;
        if (!string.Equals(previous.DeviceId, next.DeviceId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.Machine, next.Machine, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.UserName, next.UserName, StringComparison.OrdinalIgnoreCase)) return true;
        // A negative elapsed time means the wall clock was stepped backwards: publish.
        if (nowUtc < lastWriteUtc || nowUtc - lastWriteUtc >= WriteAtLeastEvery) return true;
        if (!FloSyncHoldMark.Same(previous.Hold, next.Hold)) return true;
        // The tolerance lets a lit write go out a little early, at 4.5 s instead of 5 s, so
        // scheduling jitter does not push it to the following tick. The caller's lit value takes
        // the place of the check on next's peers.
        if ((lit ?? AnyLit(next.Peers)) && nowUtc - lastWriteUtc >= PublishEveryWhileLit - LitTolerance) return true;
        // A change in whether any peer has counts, in either direction, is published.
        if (System.Linq.Enumerable.Any(previous.Peers, p => p.HasCounts) != System.Linq.Enumerable.Any(next.Peers, p => p.HasCounts)) return true;
        // A file in flight coming or going is published at once.
        if (previous.HasGetting != next.HasGetting) return true;
        return PeersChanged(previous.Peers, next.Peers);
    }

    /// <summary>Whether any connected peer differs beyond the rate deadband - see <see cref="ShouldWrite(FloSyncLinkFile?, FloSyncLinkFile, DateTime, DateTime, bool?)"/>.</summary>
    public static bool PeersChanged(IReadOnlyList<FloSyncLinkPeer> previous, IReadOnlyList<FloSyncLinkPeer> next)
    {
        var before = ConnectedById(previous);
        var after = ConnectedById(next);
        // When the counts match, checking that each connected id in after is also in before is
        // enough to find added or dropped peers.
        if (before.Count != after.Count) return true;
        foreach (var p in after)
        {
            if (!before.TryGetValue(p.Key, out var b)) return true;
            if (RateChanged(b.InBytesPerSec, p.Value.InBytesPerSec) || RateChanged(b.OutBytesPerSec, p.Value.OutBytesPerSec)) return true;
        }
        return false;
    }

    private static Dictionary<string, FloSyncLinkPeer> ConnectedById(IReadOnlyList<FloSyncLinkPeer> peers)
    {
        var d = new Dictionary<string, FloSyncLinkPeer>(StringComparer.OrdinalIgnoreCase);
        // A duplicate id overwrites the earlier entry, so the last connected occurrence wins.
        // Disconnected peers are left out, and their rates never trigger a write.
        foreach (var p in peers) if (p.Connected) d[p.PeerId] = p;
        return d;
    }

    private static bool RateChanged(double before, double after)
    {
        var bi = IsActive(before);
        var ai = IsActive(after);
        // Crossing the ActiveBytesPerSec line always counts as a change, even by one byte per
        // second.
        if (bi != ai) return true;      // went from silent to busy (or back)
        if (!ai) return false;           // silent both times
        // The deadband is relative to the earlier rate. For a link at 10000 B/s, a change to 15000
        // does not count, but 15001 does. Both rates are known to be above ActiveBytesPerSec here,
        // so the earlier rate is never zero.
        return Math.Abs(after - before) > 0.5 * before;
    }

    /// <summary>Exception types meaning the file is temporarily unavailable rather than broken. Permanent conditions (path gone,
    /// drive gone) are excluded.</summary>
    public static bool IsSharingOrAccessError(Exception ex)
    {
        // Access denied is treated as transient, because a file being replaced can briefly report
        // it.
        if (ex is UnauthorizedAccessException) return true;
        // These subclasses of IOException are ruled out before the HResult check, so a missing
        // path is never retried.
        if (ex is FileNotFoundException or DirectoryNotFoundException or PathTooLongException or DriveNotFoundException) return false;
        if (ex is IOException io)
        {
            // Only the low 16 bits of HResult hold the Win32 error code that is compared here.
            var code = io.HResult & 0xFFFF; // ERROR_ACCESS_DENIED, ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
            return code is 5 or 32 or 33;
        }
        return false;
    }

    /// <summary>Run <paramref name="write"/>; if it fails with a sharing or access error, call
    /// <paramref name="onFirstAttemptFailed"/>, wait <paramref name="retryDelay"/> (default <see cref="RetryDelay"/>) and retry
    /// exactly once. Returns null on success, otherwise the error of the last attempt.</summary>
    public static async Task<Exception?> TryWriteAsync(Action write, CancellationToken ct, TimeSpan? retryDelay = null, Action? onFirstAttemptFailed = null)
    {
        try { write(); return null; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (!IsSharingOrAccessError(ex)) { return ex; }
        catch (Exception)
        {
            onFirstAttemptFailed?.Invoke();
            // A cancel during the delay throws rather than returning an error, so the second
            // attempt is skipped.
            await Task.Delay(retryDelay ?? RetryDelay, ct).ConfigureAwait(false);
            try { write(); return null; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex2) { return ex2; }
        }
    }

    // --- File name, wire format, IO ---

    /// <summary>The file this machine writes: <c>{Machine}__{UserName}.links</c>, invalid file-name characters replaced by underscores.</summary>
    public static string FileName(string machine, string user)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Control characters below space are replaced too, along with characters the platform
        // disallows. Surrounding whitespace is trimmed first.
        string Clean(string x) => string.Concat(x.Trim().Select(c => bad.Contains(c) || c < ' ' ? '_' : c));
        return Clean(machine) + "__" + Clean(user) + Extension;
    }

    /// <summary>Serialize a link file. The counters outFiles, outBytes, batchFiles and batchBytes are written only for peers with
    /// counts, as non-negative numbers; countsUtc is written only when some peer has counts.</summary>
    /// <remarks>Hold is written by <see cref="FloSyncHoldMark"/>; the files in flight and their total follow when present.</remarks>
    public static string Serialize(FloSyncLinkFile f)
    {
        var peers = new JsonArray();
        foreach (var p in f.Peers.Take(MaxPeers))
        {
            peers.Add(new JsonObject
            {
                ["peer"] = p.PeerId,
                ["connected"] = p.Connected,
                ["in"] = Math.Round(p.InBytesPerSec),
                ["out"] = Math.Round(p.OutBytesPerSec)
            });
        }
        // Counters are added in a second pass by index. This relies on peers[i] having been built
        // from f.Peers[i] in the loop above, both capped at MaxPeers.
        for (var i = 0; i < peers.Count && i < f.Peers.Count; i++)
        {
            var p = f.Peers[i];
            if (!p.HasCounts) continue;
            var o = (JsonObject)peers[i]!;
            o["outFiles"] = Math.Max(0L, p.OutFiles);
            o["outBytes"] = Math.Max(0L, p.OutBytes);
            o["batchFiles"] = Math.Max(0L, p.BatchFiles);
            o["batchBytes"] = Math.Max(0L, p.BatchBytes);
        }
        var root = new JsonObject
        {
            ["deviceId"] = f.DeviceId,
            ["machine"] = f.Machine,
            ["userName"] = f.UserName,
            ["updatedUtc"] = f.UpdatedUtc.ToUniversalTime().ToString("o"),
            ["peers"] = peers
        };
        if (f.Peers.Any(p => p.HasCounts))
            root["countsUtc"] = (f.CountsUtc ?? f.UpdatedUtc).ToUniversalTime().ToString("o");
        FloSyncHoldMark.Write(root, f.Hold);
        if (f.HasGetting)
        {
            root["getting"] = FloSyncBusyFiles.ToJson(f.Getting!);
            // The written total is never below the number of listed files, capped at 10. For 3
            // listed files and a GettingTotal of 0, the total written is 3. For 25 listed files
            // and a GettingTotal of 12, it is 12.
            root["gettingTotal"] = Math.Max(f.GettingTotal, Math.Min(f.Getting!.Count, 10));
        }
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Best-effort everywhere, exceptions are swallowed: anything malformed reads as null.</summary>
    public static FloSyncLinkFile? Parse(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject root) return null;
            // Device ids are trimmed and upper-cased so that comparisons elsewhere match the
            // casing that Build writes.
            var deviceId = root["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var machine = root["machine"]?.GetValue<string>()?.Trim() ?? "";
            var user = root["userName"]?.GetValue<string>()?.Trim() ?? "";
            // Machine names must be 1 to 64 characters. A file that fails these checks is dropped
            // whole.
            if (!FloSyncRegistry.IsValidDeviceId(deviceId) || machine.Length == 0 || machine.Length > 64 || user.Length > MaxPeers)
                return null;
            if (!DateTime.TryParse(root["updatedUtc"]?.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var updated))
                return null;
            var peers = new List<FloSyncLinkPeer>();
            if (root["peers"] is JsonArray arr)
            {
                foreach (var node in arr.Take(MaxPeers))
                {
                    try
                    {
                        var pid = node?["peer"]?.GetValue<string>()?.Trim().ToUpperInvariant();
                        // A peer with an invalid id is skipped rather than failing the file.
                        if (!FloSyncRegistry.IsValidDeviceId(pid)) continue;
                        // A missing rate reads as 0, and a negative one is clamped to 0.
                        var inR = Math.Max(0, node!["in"]?.GetValue<double>() ?? 0);
                        var outR = Math.Max(0, node["out"]?.GetValue<double>() ?? 0);
                        peers.Add(new FloSyncLinkPeer(pid!, node["connected"]?.GetValue<bool>() ?? false, inR, outR,
                            Count(node, "outFiles"), Count(node, "outBytes"), Count(node, "batchFiles"), Count(node, "batchBytes")));
                    }
                    catch { /* one bad peer does not cost the whole file */ }
                }
            }
            DateTime? counts = null;
            if (DateTime.TryParse(root["countsUtc"]?.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedCounts))
                counts = DateTime.SpecifyKind(parsedCounts, DateTimeKind.Utc);
            var getting = FloSyncBusyFiles.FromJson(root["getting"]);
            // On read, the total is clamped between the number of listed files and 1000000, and it
            // is zero when no files are listed.
            var gettingTotal = getting.Count == 0 ? 0 : (int)Math.Clamp(Count(root, "gettingTotal"), getting.Count, 1000000L);
            return new FloSyncLinkFile(deviceId!, machine, user, DateTime.SpecifyKind(updated, DateTimeKind.Utc),
                peers, counts, FloSyncHoldMark.Read(root), getting.Count > 0 ? getting : null, gettingTotal);
        }
        catch { return null; }
    }

    /// <summary>Unknown or invalid counters read as 0; only non-negatives are taken.</summary>
    static long Count(JsonNode? n, string name)
    {
        try { return Math.Max(0L, n?[name]?.GetValue<long>() ?? 0L); }
        catch { return 0L; }
    }

    /// <summary>Whether <paramref name="file"/> lies inside <paramref name="folder"/>, by <see cref="CloudStatusStore.IsInsideFolder"/>.</summary>
    public static bool IsInsideFolder(string file, string folder) => CloudStatusStore.IsInsideFolder(file, folder);

    /// <summary>Write this machine's own link file, atomically. Refuses a path that would escape the folder.</summary>
    public static void WriteOwn(string folder, FloSyncLinkFile f)
    {
        var path = Path.Combine(folder, FileName(f.Machine, f.UserName));
        // This check runs after FileName has already cleaned the name. Together they keep a
        // separator in the machine or user name from producing a path outside the folder.
        if (!IsInsideFolder(path, folder) || !path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("link file outside the registry folder");
        Directory.CreateDirectory(folder);
        // The write goes through a .tmp file next to the target, so readers never see a
        // half-written link file.
        DurableFile.WriteAllTextAtomic(path, Serialize(f), null, path + ".tmp");
    }

    /// <summary>The trust-checked form of <see cref="WriteOwn(string, FloSyncLinkFile)"/>: the folder must be a known registry
    /// folder and the file must pass <see cref="FloSyncPathGuard.IsAllowedRegistryFile"/>. Nothing else gets written.</summary>
    public static void WriteOwn(FloSyncSite site, FloSyncLinkFile f)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder))
            throw new InvalidOperationException("not a known registry folder");
        var written = Path.Combine(site.RegistryFolder, FileName(f.Machine, f.UserName));
        // This check runs in addition to the inner WriteOwn checks, not instead of them.
        if (!FloSyncPathGuard.IsAllowedRegistryFile(written, site))
            throw new InvalidOperationException("link file outside the registry folder");
        WriteOwn(site.RegistryFolder, f);
    }

    /// <summary>Where a machine publishes its link file: the registry folder for a server, a folder outside the system root or an
    /// invalid device id; otherwise the <c>devices</c> folder of its own control outbox.</summary>
    public static string PublishFolder(string registryFolder, bool isServer, string siteRoot, string deviceId)
    {
        // Servers, folders outside the system root, and bad device ids all fall back to the
        // registry folder itself.
        if (isServer || !SyderioSystemLayout.IsUnderSystemRoot(registryFolder)
            || !FloSyncRegistry.IsValidDeviceId(deviceId?.Trim().ToUpperInvariant()))
            return registryFolder;
        return Path.Combine(SyderioControlRelay.OutboxOf(SyderioSystemLayout.SystemRoot(siteRoot), deviceId), "devices");
    }

    /// <summary>Whether <see cref="PublishFolder"/> routes the link file away from the registry folder.</summary>
    public static bool UsesOutbox(string registryFolder, bool isServer, string siteRoot, string deviceId)
        => !string.Equals(PublishFolder(registryFolder, isServer, siteRoot, deviceId).TrimEnd('\\'), registryFolder.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Write this machine's link file where <see cref="PublishFolder"/> says, for a known registry folder. Returns the
    /// path written.</summary>
    public static string WriteOwnRouted(FloSyncSite site, FloSyncLinkFile f)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder))
            throw new InvalidOperationException("not a known registry folder");
        return WriteRouted(site.RegistryFolder, site.Kind == FloSyncSiteKind.Server, site.RootFolder, f);
    }

    /// <summary>
    /// <see cref="WriteOwnRouted(FloSyncSite, FloSyncLinkFile)"/> minus the known-registry-folder check: the file goes to the
    /// registry folder, or into the outbox when <see cref="UsesOutbox"/> says so. Returns the path written.
    /// </summary>
    public static string WriteRouted(string registryFolder, bool isServer, string siteRoot, FloSyncLinkFile f)
    {
        if (!UsesOutbox(registryFolder, isServer, siteRoot, f.DeviceId))
        {
            WriteOwn(registryFolder, f);
            return Path.Combine(registryFolder, FileName(f.Machine, f.UserName));
        }
        var folder = PublishFolder(registryFolder, isServer, siteRoot, f.DeviceId);
        // A trailing backslash is added so the prefix test cannot match a sibling folder whose
        // name merely starts with the outbox name.
        var outbox = SyderioControlRelay.OutboxRoot(SyderioSystemLayout.SystemRoot(siteRoot)).TrimEnd('\\') + "\\";
        var file = Path.Combine(folder, FileName(f.Machine, f.UserName));
        if (!IsInsideFolder(file, folder) || !file.StartsWith(outbox, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("link file outside the outbox");
        WriteOwn(folder, f);
        return file;
    }

    /// <summary>Every parseable link file in the folder, filtered by <see cref="FilterFresh"/>.</summary>
    public static List<FloSyncLinkFile> ReadFresh(string folder, string ownDeviceId, DateTime nowUtc)
    {
        var all = new List<FloSyncLinkFile>();
        try
        {
            if (Directory.Exists(folder))
                foreach (var path in Directory.EnumerateFiles(folder, "*.links"))
                {
                    // Enumerate patterns with a three-letter-plus extension can return longer
                    // extensions, hence the exact suffix check.
                    if (!path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) continue; // "*.links" also matches e.g. "x.links.bak"
                    // Parse returns null for bad content, and FilterFresh removes those entries.
                    try { all.Add(Parse(File.ReadAllText(path))!); }
                    catch { /* skip the unreadable file, keep the others */ }
                }
        }
        catch { /* the folder read is best-effort */ }
        return FilterFresh(all, ownDeviceId, nowUtc);
    }

    /// <summary>The files minus nulls, minus our own, minus anything older than <see cref="MaxAge"/>; the newest file per device.</summary>
    public static List<FloSyncLinkFile> FilterFresh(IEnumerable<FloSyncLinkFile> files, string ownDeviceId, DateTime nowUtc)
        => files
            .Where(f => f != null)
            .Where(f => !string.Equals(f.DeviceId, ownDeviceId, StringComparison.OrdinalIgnoreCase))
            .Where(f => nowUtc - f.UpdatedUtc <= MaxAge)
            .GroupBy(f => f.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(f => f.UpdatedUtc).First())
            .ToList();

    /// <summary>One row per unordered device pair, merged from our own file and the others: connected if either side says so,
    /// the higher rate per direction, and the counts with the most batch bytes per direction. Files older than
    /// <see cref="MaxAge"/> are skipped; rates and counts older than <see cref="RateMaxAge"/> read as zero.</summary>
    public static List<PcLink> MergePairs(FloSyncLinkFile? own, IEnumerable<FloSyncLinkFile> others, DateTime nowUtc)
    {
        var acc = new Dictionary<(string A, string B), (bool Connected, double InBps, double OutBps, LinkCount OutCount, LinkCount BatchCount)>();

        void Add(FloSyncLinkFile f)
        {
            // Merge applies MaxAge itself, so it is safe on unfiltered input, including the
            // machine's own file.
            if (nowUtc - f.UpdatedUtc > MaxAge) return;
            var rateStale = nowUtc - f.UpdatedUtc > RateMaxAge;
            var id = f.DeviceId.ToUpperInvariant();
            foreach (var p in f.Peers)
            {
                var pid = p.PeerId.ToUpperInvariant();
                // Self-links and empty ids are skipped.
                if (pid == id || pid.Length == 0 || id.Length == 0) continue;
                // The lower id in ordinal order is always side A, so both machines' reports of one
                // link land on the same key. For ids "AAA" and "BBB", a file from "BBB" naming
                // peer "AAA" still uses the key (AAA, BBB).
                var fileIsA = string.CompareOrdinal(id, pid) < 0;
                var key = fileIsA ? (id, pid) : (pid, id);
                acc.TryGetValue(key, out var cur);
                // The in and out rates are swapped when the writer is side A, so that InBps and
                // OutBps always mean the same direction for a pair, whichever side reported them.
                var inR = fileIsA ? p.OutBytesPerSec : p.InBytesPerSec;
                var outR = fileIsA ? p.InBytesPerSec : p.OutBytesPerSec;
                // A stale or severed report still contributes to Connected through the OR below,
                // but it adds no traffic.
                if (!p.Connected || rateStale) { inR = 0; outR = 0; }    // severed, or a dead file, carries no traffic
                // Counts are trusted only when the peer is connected and its file is fresh. When
                // CountsUtc is present, it must also be within RateMaxAge. A missing CountsUtc
                // counts as fresh.
                var counted = p.Connected && !rateStale
                              && p.HasCounts && (!f.CountsUtc.HasValue || nowUtc - f.CountsUtc.Value <= RateMaxAge);
                var count = counted ? p.Count : default;
                var outCount = cur.OutCount;
                var batchCount = cur.BatchCount;
                if (fileIsA)
                {
                    // With >=, a later report with equal batch bytes replaces the earlier one. The
                    // winner is the report with the most batch bytes, not the newest.
                    if (count.BatchBytes >= outCount.BatchBytes) outCount = count;
                }
                else if (count.BatchBytes >= batchCount.BatchBytes) batchCount = count;

                // Connected is an OR over both sides, and each direction keeps the higher rate.
                // One side reporting traffic is enough to light the pair.
                acc[key] = (cur.Connected || p.Connected, Math.Max(cur.InBps, inR), Math.Max(cur.OutBps, outR), outCount, batchCount);
            }
        }

        // The machine's own file goes in first. Because the comparison is >=, when a later file
        // has equal batch bytes, its counts win.
        if (own != null) Add(own);
        foreach (var f in others) Add(f);
        return acc
            .OrderBy(k => k.Key.A, StringComparer.Ordinal).ThenBy(k => k.Key.B, StringComparer.Ordinal)
            .Select(k => new PcLink(k.Key.A, k.Key.B, k.Value.Connected, k.Value.InBps, k.Value.OutBps,
                                    k.Value.OutCount, k.Value.BatchCount))
            .ToList();
    }
}

/// <summary>Counts consecutive link-file write failures: reports once when <see cref="FloSyncLinks.LogAfterFailures"/> in a row
/// are reached, and once more on the next success. The caller decides how to show the lines.</summary>
public sealed class LinkWriteReporter
{
    int _failures;
    bool _reported;

    /// <summary>The recovery line to toast, or null: nothing to say if the failure was never reported.</summary>
    public string? Succeeded()
    {
        var was = _reported;
        _failures = 0;
        _reported = false;
        // A recovery line appears only if a failure line was issued.
        return was ? "link file writes recovered" : null;
    }

    /// <summary>The failure line to toast, or null until the third consecutive failure (and once per outage).</summary>
    public string? Failed(string reason)
    {
        _failures++;
        // A report is issued once per outage. Later failures stay silent until Succeeded clears
        // the reported flag.
        if (_reported || _failures < FloSyncLinks.LogAfterFailures) return null;
        _reported = true;
        return $"link file write failed {_failures} times in a row: {reason}";
    }
}

/// <summary>Turns cumulative per-connection byte totals into rates and builds this machine's link file from them.</summary>
public sealed class LinkRateTracker
{
    private readonly Dictionary<string, (long In, long Out, DateTime At)> _last = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rates since the previous sample of <paramref name="id"/>; zero on the first sample, a clock step back or a
    /// counter reset.</summary>
    public (double InBps, double OutBps) Update(string id, long inTotal, long outTotal, DateTime now)
    {
        double inBps = 0, outBps = 0;
        // Every condition must hold for a rate to be computed. A repeated or earlier timestamp, or
        // a total that shrank, yields zero, and the new sample still replaces the old one.
        if (_last.TryGetValue(id, out var prev) && now > prev.At && inTotal >= prev.In && outTotal >= prev.Out)
        {
            // The half-second floor keeps two samples taken close together from producing huge
            // rates. A 1000-byte step 0.1 s apart reads as 2000 B/s, not 10000 B/s.
            var seconds = Math.Max((now - prev.At).TotalSeconds, 0.5);
            inBps = (inTotal - prev.In) / seconds;
            outBps = (outTotal - prev.Out) / seconds;
        }
        // The sample is stored even on a zero result, so the next call measures against this one.
        _last[id] = (inTotal, outTotal, now);
        return (inBps, outBps);
    }

    /// <summary>A link file from a connections object: one peer per valid device id, with rates only while connected.</summary>
    public FloSyncLinkFile Build(JsonObject? conns, string myId, string machine, string user, DateTime now)
    {
        var peers = new List<FloSyncLinkPeer>();
        if (conns?["connections"] is JsonObject connections)
        {
            foreach (var kv in connections)
            {
                if (kv.Value is not JsonObject c || !FloSyncRegistry.IsValidDeviceId(kv.Key)) continue;
                var connected = c["connected"]?.GetValue<bool>() ?? false;
                var (inBps, outBps) = Update(kv.Key, c["inBytesTotal"]?.GetValue<long>() ?? 0L, c["outBytesTotal"]?.GetValue<long>() ?? 0L, now);
                // Update runs for disconnected peers too, so their totals stay current. Their
                // rates are still published as zero.
                peers.Add(new FloSyncLinkPeer(kv.Key.ToUpperInvariant(), connected, connected ? inBps : 0, connected ? outBps : 0, 0, 0, 0, 0));
            }
        }
        return new FloSyncLinkFile(myId.ToUpperInvariant(), machine, user, now, peers, null, null, null, 0);
    }
}
