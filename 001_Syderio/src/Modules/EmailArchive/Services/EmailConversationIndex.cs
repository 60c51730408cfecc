using System.Text.Json;
using Syderio.Data;
using Syderio.Helpers;

// Outlook conversation ID -> the project folder on disk, built from
// backups already done, so a Sent Items reply whose headers match nothing
// can still find its folder.
namespace Syderio.Modules.EmailArchive.Services;

// Loaded from the settings store for each run. Any failure (missing value,
// corrupt JSON) means starting fresh, never a crash.
internal sealed class EmailConversationIndex
{
    internal const string SettingKey = "EmailArchive.ConversationIndex.v1";
    /// <summary>
    /// Also used as the multiplier for the year in stamps, which keeps them ordered: 2024-03-05
    /// gives 20240305.
    /// </summary>
    internal const int MaxEntries = 10000;

    // A conversation ID seen in two different folders belongs to neither.
    // Stored as -1: a dead-end, where the sent item is not filed rather
    // than guessed.
    private const int Ambiguous = -1;

    private readonly List<string> _paths = new();
    private readonly Dictionary<string, int> _pathIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int PathId, int Stamp)> _entries = new(StringComparer.Ordinal);

    public int Count => _entries.Count;

    public static EmailConversationIndex Load(SyderioDatabase db)
    {
        var index = new EmailConversationIndex();
        try
        {
            var raw = db.GetSetting(SettingKey);
            if (string.IsNullOrWhiteSpace(raw)) return index;

            var stored = JsonSerializer.Deserialize<Stored>(raw);
            // Both lists must be present; half a stored index is treated as none.
            if (stored?.P == null || stored.C == null) return index;

            foreach (var path in stored.P)
                index.PathId(path);
            foreach (var (id, pair) in stored.C)
            {
                // Entries pointing past the stored path list are dropped rather than trusted.
                if (pair is [var pathId, var stamp, ..] &&
                    (pathId == Ambiguous || pathId >= 0 && pathId < index._paths.Count))
                    index._entries[id] = (pathId, stamp);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[EmailArchive] Conversation index unreadable, starting fresh: " + ex.Message);
        }
        return index;
    }

    public void Record(string conversationId, string diskPath, DateTime when)
    {
        if (string.IsNullOrWhiteSpace(conversationId) || string.IsNullOrWhiteSpace(diskPath)) return;

        var pathId = PathId(diskPath);
        // Only the day is kept, so two sightings on the same day give the same stamp.
        var stamp = when.Year * MaxEntries + when.Month * 100 + when.Day;
        if (_entries.TryGetValue(conversationId, out var have))
        {
            // Never downgrade what was already learned: a different folder
            // makes the conversation Ambiguous, and Ambiguous is never
            // repaired by a later folder.
            var merged = have.PathId == pathId ? pathId : Ambiguous;
            // The newest stamp is kept so a busy conversation stays within the saved limit.
            _entries[conversationId] = (merged, Math.Max(have.Stamp, stamp));
        }
        else
        {
            _entries[conversationId] = (pathId, stamp);
        }
    }

    public string? Lookup(string conversationId)
        => _entries.TryGetValue(conversationId, out var have) && have.PathId != Ambiguous
            ? _paths[have.PathId]
            : null;

    public void Save(SyderioDatabase db)
    {
        // Only the most recently seen conversations are kept when over the limit; ties among equal
        // stamps fall in no set order.
        var kept = _entries.OrderByDescending(kv => kv.Value.Stamp)
            .Take(MaxEntries)
            .ToList();

        var paths = new List<string>();
        var remap = new Dictionary<int, int>();
        var conversations = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var (id, (pathId, stamp)) in kept)
        {
            int mapped;
            if (pathId == Ambiguous)
            {
                mapped = Ambiguous;
            }
            else if (!remap.TryGetValue(pathId, out mapped))
            {
                // Paths are renumbered so only those used by kept entries are saved, which drops
                // folders no entry points to.
                mapped = paths.Count;
                paths.Add(_paths[pathId]);
                remap[pathId] = mapped;
            }
            // Stored as [path id, stamp]; Load reads the first two values and ignores any more.
            conversations[id] = [mapped, stamp];
        }

        db.SetSetting(SettingKey,
            JsonSerializer.Serialize(new Stored { P = paths, C = conversations }));
    }

    private int PathId(string path)
    {
        if (_pathIndex.TryGetValue(path, out var id)) return id;
        id = _paths.Count;
        _paths.Add(path);
        _pathIndex[path] = id;
        return id;
    }

    private sealed class Stored
    {
        /// <summary>
        /// Short property names keep the stored JSON small at up to ten thousand entries.
        /// </summary>
        public List<string>? P { get; set; }
        public Dictionary<string, int[]>? C { get; set; }
    }
}
