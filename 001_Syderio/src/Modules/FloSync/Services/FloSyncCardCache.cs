using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// FloSync's LAST-GOOD card cache: a copy of each other computer's registry card, so a computer whose
/// card vanished mid-run STILL shows what it was showing before the loss instead of a "waiting for a
/// card" line that looks like breakage. Stored as ONE small file.
///
/// Bounded and tamper-safe by construction: at most <see cref="MaxCards"/> cards, each at most
/// <see cref="MaxCardChars"/> characters, the owner's own card never cached, entries past
/// RegistryMaxAge drop at the next write, and a card whose file name disagrees with its own machine
/// name is ignored (so a planted file under any name proves nothing). Written atomically, and only
/// when something changed: a change in the card's timestamp alone re-saves at most every
/// <see cref="TimeOnlySaveEvery"/> (otherwise idle folders churn sync-app snapshots). Every failure is
/// swallowed: a corrupt cache must never break a poll.
/// </summary>
public sealed class FloSyncCardCache
{
    /// <summary>The cache's file name.</summary>
    public const string FileName = "cards-last-good.json";
    /// <summary>At most this many registered computers are remembered.</summary>
    public const int MaxCards = 300;
    /// <summary>A cached card's JSON longer than this is ignored.</summary>
    public const int MaxCardChars = 65536;

    /// <summary>
    /// One cache per registry folder across the app. Keys come from Key, so spellings of the same
    /// folder share one cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FloSyncCardCache> ByFolder =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Points the app at the cache file for a registry folder — called by the FloSync surfaces that
    /// have already resolved the folder. A changed cache file replaces the held cache.
    /// </summary>
    public static void Use(string registryFolder, string cacheFile)
    {
        string key = Key(registryFolder);
        if (key == null || string.IsNullOrWhiteSpace(cacheFile)) return;
        // The held cache is kept while the file is the same, so its unsaved changes survive
        // repeated Use calls. A different file starts a fresh, unloaded cache.
        ByFolder.AddOrUpdate(key, _ => new FloSyncCardCache(cacheFile),
            (_, old) => string.Equals(old._file, cacheFile, StringComparison.OrdinalIgnoreCase)
                ? old
                : new FloSyncCardCache(cacheFile));
    }

    /// <summary>Drops the app's cache for a folder.</summary>
    public static void Forget(string registryFolder)
    {
        string key = Key(registryFolder);
        if (key != null) ByFolder.TryRemove(key, out _);
    }

    /// <summary>The app's cache for the folder, set by <see cref="Use"/>; null until then.</summary>
    public static FloSyncCardCache For(string registryFolder)
    {
        string key = Key(registryFolder);
        return key != null && ByFolder.TryGetValue(key, out FloSyncCardCache cache) ? cache : null;
    }

    /// <summary>
    /// The whole-folder key (full path, trimmed, trailing separators dropped, case-insensitive). Null for
    /// "no folder" or a path that cannot be resolved.
    /// </summary>
    private static string Key(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // A trailing separator is trimmed off, so "C:\reg\" and "C:\reg" map to the same key.
        try { return Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/'); }
        catch { return null; }
    }

    private readonly string _file;

    private FloSyncCardCache(string file)
    {
        _file = file;
    }

    /// <summary>Where the cache lives (tests read it back).</summary>
    public string File => _file;

    private Dictionary<string, (string Json, FloSyncDeviceEntry Card)> _cards;
    private bool _dirty;
    private readonly object _lock = new();

    /// <summary>Remembers one other computer's card (never the owner's own, never when it already has it).</summary>
    public void Remember(string cardPath, FloSyncDeviceEntry card, DateTime nowUtc)
    {
        try
        {
            // Stored only under a file name whose machine part matches the card, so a card copied
            // under another machine's name is not kept.
            if (card.FromLinksFallback || card.IsOwnerDevice) return;
            string name = Path.GetFileName(cardPath);
            if (!MachineMatches(name, card.Machine)) return;
            string json = FloSyncRegistry.Serialize(card);
            // Oversized cards are skipped here and also on load, so the file never holds one.
            if (json.Length > MaxCardChars) return;
            lock (_lock)
            {
                Load();
                if (_cards.TryGetValue(name, out (string Json, FloSyncDeviceEntry Card) held))
                {
                    if (held.Json == json) return;            // nothing moved: leave the file (and mtime) as it is
                    // A time-only change: the stamp moved less than the save interval allows and nothing else the card says moved.
                    if (card.UpdatedUtc >= held.Card.UpdatedUtc && card.UpdatedUtc - held.Card.UpdatedUtc < TimeOnlySaveEvery
                        && FloSyncRegistry.Serialize(card with { UpdatedUtc = held.Card.UpdatedUtc }) == held.Json)
                        return;
                }
                _cards[name] = (json, card);
                _dirty = true;
            }
        }
        catch { /* the cache is a convenience */ }
    }

    /// <summary>
    /// The cached card for a card file that still exists on disk. The cached entry's file name must
    /// still describe the same machine, and the entry must be within RegistryMaxAge.
    /// </summary>
    public FloSyncDeviceEntry LastGood(string cardPath, DateTime nowUtc)
    {
        try
        {
            // A card whose file has been deleted from disk gets no fallback, so a removed computer
            // does not linger.
            if (string.IsNullOrEmpty(cardPath) || !System.IO.File.Exists(cardPath)) return null;
            string name = Path.GetFileName(cardPath);
            lock (_lock)
            {
                Load();
                if (!_cards.TryGetValue(name, out (string Json, FloSyncDeviceEntry Card) held)) return null;
                // The match is checked again on read, so an entry cannot be served under a name it
                // does not belong to.
                if (!MachineMatches(name, held.Card.Machine)) return null;
                return nowUtc - held.Card.UpdatedUtc <= FloSyncConstants.RegistryMaxAge ? held.Card : null;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the cache down: drops every past-the-window entry, trims to the newest
    /// <see cref="MaxCards"/>, then saves only when something actually changed. An unchanged cache
    /// writes nothing, so a steady-state FloSync folder stays as idle as it was before the cache existed.
    /// </summary>
    public void Flush(DateTime nowUtc)
    {
        try
        {
            lock (_lock)
            {
                // Nothing was ever loaded or remembered, so there is nothing to write.
                if (_cards == null) return;
                int before = _cards.Count;
                foreach (string k in _cards.Where(kv => nowUtc - kv.Value.Card.UpdatedUtc > FloSyncConstants.RegistryMaxAge)
                    .Select(kv => kv.Key).ToList()) _cards.Remove(k);
                if (_cards.Count > MaxCards)
                    foreach (string k in _cards.OrderByDescending(kv => kv.Value.Card.UpdatedUtc)
                        .Skip(MaxCards).Select(kv => kv.Key).ToList()) _cards.Remove(k);
                // Pruning only removes entries, so an unchanged count with no dirty flag means the
                // file already matches.
                if (!_dirty && _cards.Count == before) return;
                JsonObject cards = new();
                // Keys are written in sorted order, so the same content always produces the same
                // file bytes.
                foreach (KeyValuePair<string, (string Json, FloSyncDeviceEntry Card)> kv in _cards.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                    cards[kv.Key] = kv.Value.Json;               // the stored JSON, reparsed on read
                JsonObject document = new()
                {
                    ["version"] = 1,
                    ["savedUtc"] = nowUtc.ToUniversalTime().ToString("o"),
                    ["cards"] = cards,
                };
                string dir = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                DurableFile.WriteAllTextAtomic(_file, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    encoding: null, tmpPath: _file + ".tmp");
                _dirty = false;
            }
        }
        catch { /* the cache is a convenience */ }
    }

    /// <summary>
    /// Reads the file once (a missing, unreadable or corrupt file starts empty: the registry remains the
    /// source of truth). Too-long cards, unparseable cards and file/machine mismatches are dropped here.
    /// </summary>
    private void Load()
    {
        // The file is read once per instance. Later changes to it on disk are not seen until Use
        // makes a new instance.
        if (_cards != null) return;
        _cards = new Dictionary<string, (string Json, FloSyncDeviceEntry Card)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!System.IO.File.Exists(_file)) return;
            if (JsonNode.Parse(System.IO.File.ReadAllText(_file)) is not JsonObject doc) return;
            if (doc["cards"] is not JsonObject cards) return;
            foreach (KeyValuePair<string, JsonNode> kv in cards)
            {
                string json = null;
                try { json = kv.Value?.GetValue<string>(); } catch { }
                if (json == null || json.Length > MaxCardChars) continue;
                FloSyncDeviceEntry card = FloSyncRegistry.Parse(json);
                if (card == null || !MachineMatches(kv.Key, card.Machine)) continue;
                _cards[kv.Key] = (json, card);
            }
        }
        catch { /* start empty */ }
    }

    /// <summary>
    /// How late a TIME-ONLY save may be (an idle computer's card stays the same and only its heartbeat
    /// moves). Saving every 6 hours keeps an idle folder quiet.
    /// </summary>
    public static readonly TimeSpan TimeOnlySaveEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// A card belongs with the file it is stored under when the file name's machine part (before any
    /// "__") matches the machine part of the card's own file name.
    /// </summary>
    public static bool MachineMatches(string fileName, string machine)
    {
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrWhiteSpace(machine)) return false;
        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        string stem = fileName[..^".json".Length];
        int cut = stem.IndexOf("__", StringComparison.Ordinal);
        string fromName = cut >= 0 ? stem[..cut] : stem;
        // The expected machine part comes from the registry's own naming with a placeholder
        // suffix. Names are compared in that encoded form, not as raw machine strings.
        string expected = FloSyncRegistry.OwnFileName(machine, "x");
        // This assumes OwnFileName always includes "__". Without it, IndexOf returns -1, the slice
        // throws, and callers swallow the exception.
        expected = expected[..expected.IndexOf("__", StringComparison.Ordinal)];
        return string.Equals(fromName, expected, StringComparison.OrdinalIgnoreCase);
    }
}
