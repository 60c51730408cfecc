using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What is still to be delivered over one link: files and bytes left, and the files and bytes of
/// the whole batch they belong to.
/// </summary>
public readonly record struct LinkCount(long Files, long Bytes, long BatchFiles, long BatchBytes)
{
    public static LinkCount operator +(LinkCount a, LinkCount b) =>
        new(a.Files + b.Files, a.Bytes + b.Bytes, a.BatchFiles + b.BatchFiles, a.BatchBytes + b.BatchBytes);
}

/// <summary>
/// Counts, per peer, what this computer still has to send it: the engine's completion of each
/// folder shared with that peer, added up. A batch starts when a peer has something to get and
/// ends when it has everything.
/// </summary>
public sealed class LinkCounter
{
    /// <summary>How long one round may ask before it hands back what it has.</summary>
    public static readonly TimeSpan RoundBudget = TimeSpan.FromSeconds(20);

    private readonly Func<CancellationToken, Task<JsonObject?>> _config;
    private readonly Func<string, string, CancellationToken, Task<JsonObject?>> _completion;
    private readonly object _gate = new();
    private readonly Dictionary<string, LinkCount> _batches = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _dry = new(StringComparer.OrdinalIgnoreCase);

    public LinkCounter(Func<CancellationToken, Task<JsonObject?>> config,
        Func<string, string, CancellationToken, Task<JsonObject?>> completion)
    {
        _config = config;
        _completion = completion;
    }

    /// <summary>The peers that had nothing to get at the last count.</summary>
    public IReadOnlySet<string> NothingToSend { get { lock (_gate) return new HashSet<string>(_dry, StringComparer.OrdinalIgnoreCase); } }

    /// <summary>
    /// One round: the lit peers first, then every other peer not known to have nothing to get,
    /// as far as the budget reaches.
    /// </summary>
    public async Task<Dictionary<string, LinkCount>> RefreshAsync(IReadOnlyCollection<string> allPeers,
        IReadOnlyCollection<string> litPeers, string myId, DateTime nowUtc, CancellationToken ct, TimeSpan budget)
    {
        var counts = new Dictionary<string, LinkCount>(StringComparer.OrdinalIgnoreCase);
        var cfg = await _config(ct).ConfigureAwait(false);
        if (cfg?["folders"] is not JsonArray folders) return counts;
        var me = FloSyncAccess.NormalizeDevice(myId);
        var shared = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in folders.OfType<JsonObject>())
        {
            var id = f["id"]?.GetValue<string>();
            if (id is null || f["paused"]?.GetValue<bool>() == true || f["devices"] is not JsonArray devices) continue;
            foreach (var d in devices.OfType<JsonObject>())
            {
                var dev = FloSyncAccess.NormalizeDevice(d["deviceID"]?.GetValue<string>());
                if (dev.Length == 0 || dev == me) continue;
                if (!shared.TryGetValue(dev, out var list)) shared[dev] = list = new List<string>();
                list.Add(id);
            }
        }
        HashSet<string> dry;
        lock (_gate) dry = new HashSet<string>(_dry, StringComparer.OrdinalIgnoreCase);
        var order = litPeers.Concat(allPeers.Where(p => !dry.Contains(p)))
            .Select(FloSyncAccess.NormalizeDevice).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var started = DateTime.UtcNow;
        foreach (var peer in order)
        {
            if (DateTime.UtcNow - started > budget) break;
            if (!shared.TryGetValue(peer, out var ids)) continue;
            long files = 0, bytes = 0;
            foreach (var folder in ids)
            {
                ct.ThrowIfCancellationRequested();
                var c = await _completion(folder, peer, ct).ConfigureAwait(false);
                files += Math.Max(0, c?["needItems"]?.GetValue<long>() ?? 0);
                bytes += Math.Max(0, c?["needBytes"]?.GetValue<long>() ?? 0);
            }
            lock (_gate)
            {
                if (files == 0 && bytes == 0)
                {
                    _batches.Remove(peer);
                    _dry.Add(peer);
                    counts[peer] = default;
                    continue;
                }
                _dry.Remove(peer);
                var batch = _batches.TryGetValue(peer, out var b) ? b : default;
                batch = new LinkCount(0, 0, Math.Max(batch.BatchFiles, files), Math.Max(batch.BatchBytes, bytes));
                _batches[peer] = batch;
                counts[peer] = new LinkCount(files, bytes, batch.BatchFiles, batch.BatchBytes);
            }
        }
        return counts;
    }
}

/// <summary>The words on a link between two computers: the speeds each way and what is left to deliver.</summary>
public static class LinkLabelText
{
    /// <summary>The whole label, one part per line: "↓ 1.2 MB/s ↑ 20 KB/s" and "12 of 40 files left".</summary>
    public static string Full(double aToB, double bToA, LinkCount count)
    {
        var lines = new List<string>();
        if (aToB > 0 || bToA > 0) lines.Add("→ " + FloSyncText.Speed(aToB) + "  ← " + FloSyncText.Speed(bToA));
        if (count.Files > 0)
        {
            var left = count.Files.ToString("N0", CultureInfo.InvariantCulture);
            lines.Add(count.BatchFiles > count.Files
                ? left + " of " + count.BatchFiles.ToString("N0", CultureInfo.InvariantCulture) + " files left"
                : left + (count.Files == 1 ? " file left" : " files left"));
        }
        return string.Join("\n", lines);
    }

    /// <summary>The ways a label may be written, the full one first, then each shorter one.</summary>
    public static IReadOnlyList<string[]> Variants(string? text)
    {
        var lines = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return new[] { new[] { "" } };
        var variants = new List<string[]> { lines };
        if (lines.Length > 1) variants.Add(new[] { string.Join("  ", lines) });
        variants.Add(new[] { lines[0] });
        return variants;
    }
}
