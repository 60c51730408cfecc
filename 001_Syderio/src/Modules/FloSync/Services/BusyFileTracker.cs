/*
 * Tracks which files are being downloaded right now, from a stream of server events that carry
 * ids. Apply sorts each batch by id, skips events it has already seen, and then changes the list:
 * a progress event replaces the whole list, and a finished event removes one entry. Current takes
 * the list under the same lock and builds a capped, named copy outside it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed class BusyFileTracker
{
    /// <summary>
    /// Guards _lastId and _files together, so a reader never sees one of them changed without the
    /// other.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Highest event id applied so far. An event with a positive id at or below it counts as
    /// already seen.
    /// </summary>
    private long _lastId;
    /// <summary>
    /// Always swapped for a new list and never changed in place, so Current can read the reference
    /// it took after the lock is released.
    /// </summary>
    private List<FloSyncBusyFile> _files = new();

    public void Reset()
    {
        lock (_lock) { _lastId = 0; _files = new List<FloSyncBusyFile>(); }
    }

    public void Apply(IEnumerable<JsonObject>? events, bool newest = false)
    {
        if (events is null) return;
        // A missing or unreadable id becomes 0, so it sorts first. For example, ids 5, 0, 3 are
        // applied in the order 0, 3, 5.
        var seq = events.Select(e => (id: IdOf(e), e)).OrderBy(x => x.id).ToList();
        lock (_lock)
        {
            // Example: _lastId is 900, newest is set, and the batch's highest id is 12, so the
            // state is cleared before the batch is applied.
            if (newest && seq.Count > 0 && seq[^1].id > 0 && seq[^1].id < _lastId)
            {
                // The server's ids went back, so its feed started over. Forget the old
                // state rather than keeping an id that would make every newer read look
                // like history forever.
                _lastId = 0;
                _files = new List<FloSyncBusyFile>();
            }

            foreach (var (id, e) in seq)
            {
                // With _lastId at 7, id 7 is skipped and id 8 is applied. An id of 0 is never
                // skipped.
                if (id > 0 && id <= _lastId) continue;
                // The id counts as seen even when the event has no data object and is skipped just
                // below.
                if (id > _lastId) _lastId = id;
                var type = Str(e["type"]) ?? "";
                if (e["data"] is not JsonObject data) continue;
                // The data maps folder id to an object whose keys are paths. The values under
                // those keys are ignored, and an empty payload empties the list.
                if (type == "DownloadProgress")
                {
                    var list = new List<FloSyncBusyFile>();
                    foreach (var item in data)
                    {
                        if (item.Value is not JsonObject files) continue;
                        foreach (var p in files)
                        {
                            var path = FloSyncBusyFiles.CleanPath(p.Key);
                            if (path is not null && !string.IsNullOrWhiteSpace(item.Key))
                                list.Add(new FloSyncBusyFile(item.Key, path, null));
                        }
                    }
                    _files = list;
                }
                else if (type == "ItemFinished")
                {
                    var folder = Str(data["folder"]);
                    // The item is cleaned the same way as the stored paths, so "a/b" matches a
                    // stored "a\b". The folder must match exactly, while the path match ignores
                    // case.
                    var item = FloSyncBusyFiles.CleanPath(Str(data["item"]));
                    if (folder is not null && item is not null)
                        _files = _files.Where(f => !(f.FolderId == folder
                            && string.Equals(f.Path, item, System.StringComparison.OrdinalIgnoreCase))).ToList();
                }
            }
        }
    }

    public FloSyncBusyList Current(System.Func<string, string?>? folderName = null, int max = FloSyncBusyFiles.MaxInFile)
    {
        List<FloSyncBusyFile> snapshot;
        lock (_lock) snapshot = _files;
        if (snapshot.Count == 0) return FloSyncBusyList.Empty;
        // Only max entries get a folder name, but the total still counts every entry. A null
        // folderName gives null names.
        var named = snapshot.Take(max).Select(f => f with { FolderName = folderName?.Invoke(f.FolderId) }).ToList();
        return new FloSyncBusyList(named, snapshot.Count);
    }

    private static long IdOf(JsonObject e)
    {
        // A missing, null or non-numeric id reads as 0.
        try { return e["id"]?.GetValue<long>() ?? 0; } catch { return 0; }
    }

    private static string? Str(JsonNode? n)
    {
        // A node that is not a string reads as null.
        try { return n?.GetValue<string>(); } catch { return null; }
    }
}
