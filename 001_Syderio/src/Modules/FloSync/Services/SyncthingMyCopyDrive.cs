/*
 * Presents a mounted Syncthing folder through IMyCopyDrive by merging two views of it. ListAsync
 * takes the remote listing from the in-place engine's last global snapshot, or browses the REST
 * API when there is none, then WalkDisk adds what exists only on disk. ServerFileAsync reads one
 * file's global record. MakeHeldAsync pulls a placeholder's data through the engine, then polls
 * the REST API until the local record matches the global version.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// A mounted FloSync folder as a MyCopy drive: the server's listing comes from Syncthing's global index
/// (the in-place engine's last copy when there is one), the local side from a walk of the folder itself.
public sealed class SyncthingMyCopyDrive : IMyCopyDrive
{
    /// <summary>
    /// Reason returned by AdoptAsync and MakeHeldAsync when no in-place engine was supplied.
    /// </summary>
    private const string NoPlaceholders = "placeholders are not switched on for this folder on this PC";

    private readonly SyncthingApiClient _api;
    private readonly string _folderId;
    private readonly string _folder;
    private readonly InPlaceEngine _engine;
    /// <summary>
    /// Predicate on a relative path; any path it returns true for is left out of listings.
    /// </summary>
    private readonly Func<string, bool> _ignored;

    public SyncthingMyCopyDrive(SyncthingApiClient api, string folderId, string folder, InPlaceEngine engine, Func<string, bool> ignored)
    {
        _api = api;
        _folderId = folderId;
        // Trailing backslashes are trimmed so Abs and WalkDisk build paths from a bare root.
        _folder = folder.TrimEnd('\\');
        _engine = engine;
        _ignored = ignored;
    }

    private string Abs(string rel) => Path.Combine(_folder, rel);

    public bool IsPlaceholder(string rel)
    {
        // Any failure while probing counts as not a placeholder, so callers treat the path as an
        // ordinary file.
        try { return CloudFilesInPlace.IsPlaceholderWithoutData(Abs(rel)); }
        catch { return false; }
    }

    public async Task<IReadOnlyList<MyCopyServerEntry>> ListAsync(CancellationToken ct)
    {
        // Case-insensitive keys make an index entry and an on-disk name differing only in letter
        // case one entry; index entries go in first and so win.
        var map = new Dictionary<string, MyCopyServerEntry>(StringComparer.OrdinalIgnoreCase);
        // The engine's cached snapshot is preferred; the REST API is browsed only when the engine
        // or its snapshot is missing.
        IEnumerable<GlobalEntry>? global = _engine?.LastGlobal?.Values;
        if (global == null && _api != null)
        {
            JsonArray? listing = await _api.BrowseGlobalAsync(_folderId, null, -1, ct).ConfigureAwait(false);
            if (listing != null) global = InPlaceNames.ParseGlobal(listing).Values;
        }
        foreach (GlobalEntry entry in global ?? Array.Empty<GlobalEntry>())
        {
            if (entry.Orphan || _ignored(entry.Rel)) continue;
            // A file counts as held here only when it exists and is not a dataless placeholder;
            // directories never do.
            bool hasLocalData = !entry.IsDirectory && File.Exists(Abs(entry.Rel)) && !IsPlaceholder(entry.Rel);
            map[entry.Rel] = new MyCopyServerEntry(entry.Rel, entry.IsDirectory, entry.IsDirectory ? 0L : entry.Size, entry.ModifiedUtc, hasLocalData);
        }
        // The disk walk runs on the thread pool; cancellation is checked inside WalkDisk and
        // surfaces as an exception from this await.
        await Task.Run(() => WalkDisk(_folder, "", map, ct), CancellationToken.None).ConfigureAwait(false);
        return map.Values.ToList();
    }

    /// Adds what is on disk but not in the index; recurses into reparse-point directories only when they are cloud-files placeholders.
    private void WalkDisk(string dir, string rel, Dictionary<string, MyCopyServerEntry> map, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        List<FileSystemInfo> items;
        // An unreadable directory is skipped silently, together with its whole subtree.
        try { items = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
        catch { return; }
        foreach (FileSystemInfo item in items)
        {
            // Relative paths are joined with backslashes, e.g. rel "a" and item "b.txt" give
            // "a\b.txt".
            string childRel = rel.Length == 0 ? item.Name : rel + "\\" + item.Name;
            if (_ignored(childRel) || InPlaceNames.IsInternal(childRel)) continue;
            bool reparse = (item.Attributes & FileAttributes.ReparsePoint) != 0;
            if (item is DirectoryInfo)
            {
                if (!map.ContainsKey(childRel))
                    map[childRel] = new MyCopyServerEntry(childRel, true, 0L, item.LastWriteTimeUtc, false);
                // Ordinary directories and cloud-files placeholder directories are descended into;
                // other reparse points are listed but not followed.
                if (!reparse || AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(item.FullName)))
                    WalkDisk(item.FullName, childRel, map, ct);
            }
            else if (!map.ContainsKey(childRel))
            {
                var file = (FileInfo)item;
                // A disk-only file is added only when its data is present, and is then marked as
                // held.
                if (!CloudFilesInPlace.IsDataNotOnDisk(file.Attributes))
                    map[childRel] = new MyCopyServerEntry(childRel, false, file.Length, file.LastWriteTimeUtc, true);
            }
        }
    }

    public async Task<MyCopyServerFile?> ServerFileAsync(string rel, CancellationToken ct)
    {
        if (_api == null) return null;
        JsonObject? global;
        try
        {
            var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
            global = info?["global"] as JsonObject;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
        // Deleted or invalid global records give null, the same as an API error or a missing
        // record.
        if (global == null || (global["deleted"]?.GetValue<bool>() ?? false) || (global["invalid"]?.GetValue<bool>() ?? false))
            return null;
        // -1 marks a record that carries no size.
        long size = global["size"]?.GetValue<long>() ?? -1L;
        // When the timestamp is missing or unparsable, modified stays DateTime.MinValue, which is
        // still tagged UTC below.
        DateTime.TryParse(global["modified"]?.GetValue<string>(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime modified);
        string? blocksHash = null;
        // A blocksHash that cannot be read as a string is treated as absent; an empty one also
        // becomes null below.
        try { blocksHash = global["blocksHash"]?.GetValue<string>(); } catch { }
        return new MyCopyServerFile(rel, size, DateTime.SpecifyKind(modified, DateTimeKind.Utc),
            string.IsNullOrEmpty(blocksHash) ? null : blocksHash);
    }

    /// <summary>
    /// Without an engine, adoption is refused with the NoPlaceholders reason rather than by
    /// throwing.
    /// </summary>
    public Task<AdoptResult> AdoptAsync(string rel, VerifiedLocalFile verified, CancellationToken ct)
        => _engine != null
            ? _engine.AdoptLocalAsync(rel, verified, ct)
            : Task.FromResult(AdoptResult.No(NoPlaceholders));

    /// Makes sure the file's data is on this PC, then waits (bounded) until Syncthing lists the local copy at the global version.
    public async Task<(bool Ok, string Reason)> MakeHeldAsync(string rel, CancellationToken ct)
    {
        // A file that is not a placeholder needs no work; only its existence is reported.
        if (!IsPlaceholder(rel))
        {
            bool present = File.Exists(Abs(rel));
            return (present, present ? "" : "the file is not there");
        }
        if (_engine == null) return (false, NoPlaceholders);
        if (!await _engine.KeepOnThisPcAsync(rel, ct).ConfigureAwait(false))
            return (false, "the data did not arrive from the other computers");
        // Polling lasts at most 90 seconds with 400 ms pauses, so about 225 attempts at most.
        DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                JsonObject? info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
                // Held means the local record is not ignored, invalid or deleted, its version JSON
                // matches the global one text for text, and the file is no longer a placeholder on
                // disk.
                if (info?["local"] is JsonObject local
                    && local["ignored"]?.GetValue<bool>() != true
                    && local["invalid"]?.GetValue<bool>() != true
                    && local["deleted"]?.GetValue<bool>() != true
                    && local["version"]?.ToJsonString() == info["global"]?["version"]?.ToJsonString()
                    && !IsPlaceholder(rel))
                    return (true, "");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
            // Failed requests are swallowed and tried again on the next round until the deadline
            // passes.
            await Task.Delay(400, ct).ConfigureAwait(false);
        }
        return (false, "Syncthing has not listed the file as held yet");
    }
}
