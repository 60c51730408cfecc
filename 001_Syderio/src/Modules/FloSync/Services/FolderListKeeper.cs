using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Holds the last folder list that read properly, and decides what to do when a later read does
/// not, or is empty.
/// </summary>
/// <remarks>
/// A list that does not read Ok is never allowed to feed the removal rule: once the list were
/// empty, the removal would want to take every folder this computer has off, which is not
/// "follow the list". So a bad read leaves the last good folders in place and only writes a line
/// to FloSync.log, once, until the file reads Ok again. The very first read can still be a bad
/// one - for that the last good list from an earlier run, kept in a file on this PC, is the one
/// used until the file reads Ok for the first time (<see cref="HasGoodList"/>).
///
/// And a good read that left a folder out is not trusted as removal on its own either: a folder
/// only leaves this computer once <see cref="FolderRemovalGate"/> agrees.
/// </remarks>
public sealed class FolderListKeeper
{
    /// <summary>
    /// Supplies each read. Any exception it throws is turned into an Unreadable read, so Refresh
    /// itself does not throw from it.
    /// </summary>
    private readonly Func<FolderListRead> _read;
    private readonly string? _lastGoodFile;
    /// <summary>
    /// Per-run removal agreement. Reset on every bad read, so a folder's progress toward removal
    /// only builds across unbroken good reads.
    /// </summary>
    private readonly FolderRemovalGate _gate = new();
    /// <summary>
    /// Set by a good read or by a readable saved file, and never cleared afterwards.
    /// </summary>
    private bool _haveGood;
    private bool _loadedSaved;
    private IReadOnlyList<FloSyncFolder> _entries = FloSyncFolders.None;
    private IReadOnlyList<FloSyncFolder> _removed = FloSyncFolders.None;
    private string _savedText = "";
    /// <summary>
    /// Starts as Ok so that a first bad read differs from it and logs once. Repeats of the same bad
    /// status stay silent.
    /// </summary>
    private FolderListStatus _lastStatus = FolderListStatus.Ok;
    /// <summary>
    /// The last logged set of dropped entries. The warning is written only when the set changes,
    /// and an empty set never logs.
    /// </summary>
    private string _lastDropped = "";

    public FolderListKeeper(Func<FolderListRead> read, string? lastGoodFile)
    {
        _read = read;
        _lastGoodFile = lastGoodFile;
    }

    /// <summary>The folders to work with: this read's when it is Ok, otherwise the last good ones.</summary>
    public IReadOnlyList<FloSyncFolder> Entries => _entries;

    /// <summary>The tombstones along with <see cref="Entries"/>, same rules: good reads only, saved beside it.</summary>
    public IReadOnlyList<FloSyncFolder> Removed => _removed;

    /// <summary>True once a good list is available, from this read or an earlier one.</summary>
    public bool HasGoodList => _haveGood;

    /// <summary>
    /// True when the LAST <see cref="Refresh"/> read the list file successfully. A list saved in an
    /// earlier run still counts for <see cref="HasGoodList"/>, but not for this.
    /// </summary>
    public bool LastReadWasOk { get; private set; }

    /// <summary>How the latest read went (so callers can report what is happening).</summary>
    public FolderListStatus LastStatus => _lastStatus;

    /// <summary>
    /// Reads and decides. Call from the same timer as the reconcile; it touches the disk.
    /// Returns what <see cref="Entries"/> now is.
    /// </summary>
    /// <remarks>
    /// The saved last good list is loaded on the FIRST read of the run, not in the constructor,
    /// so a first read that fails falls back to it straight away.
    /// </remarks>
    public IReadOnlyList<FloSyncFolder> Refresh()
    {
        FolderListRead read;
        try { read = _read(); }
        catch (Exception ex) { read = new FolderListRead(FloSyncFolders.None, FolderListStatus.Unreadable, new[] { ex.Message }); }
        // The saved file is loaded after the read but before the decision, so a failed first read
        // can already use it.
        if (!_loadedSaved) LoadSaved();

        if (read.Status == FolderListStatus.Ok)
        {
            LastReadWasOk = true;
            _haveGood = true;
            _entries = read.Folders;
            _removed = read.Removed;
            _lastStatus = FolderListStatus.Ok;
            string dropped = string.Join("; ", read.Dropped);
            if (dropped != _lastDropped)
            {
                _lastDropped = dropped;
                if (dropped.Length > 0) FloSyncLog.WriteWarn("[FloSync] folder list entries left out: " + dropped);
            }
            // Only good reads are persisted, so the saved file never holds a list that failed to
            // read.
            Save(read.Folders, read.Removed);
            return _entries;
        }

        LastReadWasOk = false;
        // Clears whatever agreement the gate had built up. Without this, earlier good reads plus a
        // later good read could remove a folder across a gap.
        _gate.Reset(); // a bad read is not agreement that a folder is gone, whatever was in progress
        if (_lastStatus != read.Status)
        {
            // Any non-Missing failure is reported as "could not be read".
            string what = read.Status == FolderListStatus.Missing ? "does not exist right now" : "could not be read";
            FloSyncLog.WriteWarn($"[FloSync] the folder list {what}: "
                + (_haveGood ? "keeping the last good list, nothing is removed until the file reads Ok again." : "no folder is configured from it, nothing is removed."));
        }
        _lastStatus = read.Status;
        // With no good list from this run or a saved file, the result is empty. Removal still
        // cannot act on it, because LastReadWasOk is false.
        if (!_haveGood)
        {
            _entries = FloSyncFolders.None;
            _removed = FloSyncFolders.None;
        }
        return _entries;
    }

    /// <summary>
    /// The Syncthing folder ids to remove: what <see cref="SyncthingConfigPlanner.FoldersToRemove"/>
    /// computes, but only after the latest read was Ok and only those <see cref="FolderRemovalGate"/>
    /// lets through. After a bad read nothing but the default folder is returned.
    /// </summary>
    public List<string> RemovalsFor(JsonArray? syncthingFolders, IEnumerable<string> wantedIds)
    {
        var removals = SyncthingConfigPlanner.FoldersToRemove(syncthingFolders, wantedIds);
        // "default" bypasses both the read check and the gate, so it is removed even after a bad
        // read.
        var allowed = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(removals, id => id == "default"));
        // Any other removal needs the latest read to be Ok. A list kept only from a saved file
        // does not count.
        if (!LastReadWasOk) return allowed;
        // The gate decides which of the remaining ids actually go this time.
        allowed.AddRange(_gate.Observe(System.Linq.Enumerable.Where(removals, id => id != "default")));
        return allowed;
    }

    /// <summary>
    /// Tells the gate to forget a folder, so a returning folder starts afresh
    /// (<see cref="FolderRemovalGate.Forget"/>).
    /// </summary>
    public void Forget(string id) => _gate.Forget(id);

    private void LoadSaved()
    {
        // Set before any work, so a missing or broken file is tried only once per run.
        _loadedSaved = true;
        if (_lastGoodFile == null) return;
        try
        {
            if (!System.IO.File.Exists(_lastGoodFile)) return;
            // Parsed with the same parser as the live list, and kept only when it reads Ok.
            var read = FloSyncFolders.Parse(System.IO.File.ReadAllText(_lastGoodFile));
            if (read.Status != FolderListStatus.Ok)
            {
                FloSyncLog.WriteWarn("[FloSync] the saved last good folder list on this PC is not readable, it is ignored.");
                return;
            }
            // The saved list is a startup hint for "what should be in here", and the next good read replaces it.
            _entries = read.Folders;
            _removed = read.Removed;
            _haveGood = true;
            // Seed the "do we need to rewrite" text so the next good read from the list
            // does not pointlessly rewrite an identical file (its Removed block included: a
            // difference there is a real change worth a rewrite).
            _savedText = FloSyncFolders.Serialize(read.Folders, read.Removed);
            FloSyncLog.WriteInfo($"[FloSync] the last good folder list saved on this PC is ready ({FloSyncFolders.CompanyFolders(read.Folders).Count} folders), used until the folder list file reads Ok.");
        }
        catch (Exception ex) { FloSyncLog.WriteWarn($"[FloSync] the saved last good folder list could not be read: {ex.Message}"); }
    }

    private void Save(IReadOnlyList<FloSyncFolder> folders, IReadOnlyList<FloSyncFolder> removed)
    {
        if (_lastGoodFile == null) return;
        try
        {
            string text = FloSyncFolders.Serialize(folders, removed);
            // Skips disk writes while the list is stable. _savedText moves only after a successful
            // move, so a failed save is retried on the next good read.
            if (text == _savedText) return; // unchanged since the last save
            string? dir = System.IO.Path.GetDirectoryName(_lastGoodFile);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // Writing to a temporary file first and then moving it over the target means a crash
            // mid-write leaves the old file whole, never half a list.
            string path = _lastGoodFile + ".tmp";
            // UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            System.IO.File.Move(path, _lastGoodFile, overwrite: true);
            _savedText = text;
        }
        catch (Exception ex) { FloSyncLog.WriteWarn($"[FloSync] the last good folder list could not be saved on this PC: {ex.Message}"); }
    }
}
