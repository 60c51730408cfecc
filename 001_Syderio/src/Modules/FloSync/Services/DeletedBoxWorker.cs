using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One FloDrive's FloDrive Deleted Items folder: it puts back what someone asked to have back, publishes the list so every
/// computer can show it, and takes the ones that have waited their time for good.
/// <para>
/// It works only through files: a computer asks by dropping a request file in the folder, and this worker does the moving.
/// </para>
/// </summary>
public sealed class DeletedBoxWorker
{
    private readonly DeletedBox _box;
    private readonly string _sharedFolder;
    private readonly DeletedBoxRegistrar? _registrar;
    private readonly FloSyncHistoryRecorder? _history;
    private readonly Func<IEnumerable<DeletedBoxProblem>> _problems;
    private readonly Func<DateTime> _now;

    // What was told about before, so each thing is told about once.
    private List<DeletedBoxResultLine>? _results;
    private string _lastPublished = "";
    private DateTime _shortcutCheckedUtc = DateTime.MinValue;

    public DeletedBoxWorker(DeletedBox box, string sharedFolder, DeletedBoxRegistrar? registrar, FloSyncHistoryRecorder? history,
        Func<IEnumerable<DeletedBoxProblem>>? problems = null, Func<DateTime>? now = null)
    {
        _box = box;
        _sharedFolder = sharedFolder;
        _registrar = registrar;
        _history = history;
        _problems = problems ?? (() => Array.Empty<DeletedBoxProblem>());
        _now = now ?? (() => DateTime.UtcNow);
    }

    public DeletedBox Box => _box;

    private List<DeletedBoxResultLine> Results()
    {
        if (_results is not null)
        {
            return _results;
        }
        var read = DeletedBoxShared.Read(_sharedFolder);
        // The result lines are read from the shared folder only once; when that read is not Ok the
        // worker starts from an empty list and the next publish writes only what it adds from then
        // on.
        _results = read.Status == DeletedBoxListingStatus.Ok ? read.Results.ToList() : new List<DeletedBoxResultLine>();
        return _results;
    }

    private void Result(string requestId, DeletedBoxEntry? e, string entryId, bool ok, string message)
        => Results().Add(new DeletedBoxResultLine(requestId, entryId, e?.Name ?? "", ok, message, _now()));

    /// <summary>Does the round: restore what is asked to be restored, publish the list, purge what is due. Never throws.</summary>
    public DeletedBoxWorkerOutcome Run()
    {
        var restored = 0; var refused = 0; var purged = 0;
        var publishThrough = false;
        try
        {
            // What the folder holds is the right number of days, whatever any one computer was told.
            var keep = DeletedBoxSettings.Read(_sharedFolder);
            // With no settings file in the folder, the days configured for the box are used and
            // the change time is cleared.
            _box.KeepDays = keep?.Days ?? _box.ConfiguredKeepDays;
            _box.KeepDaysChangedUtc = keep?.ChangedUtc;
            // The shortcut is checked from time to time and put back when it is missing.
            if (_box.ShortcutFolder is not null && (DateTime.UtcNow - _shortcutCheckedUtc) > TimeSpan.FromMinutes(30))
            {
                _shortcutCheckedUtc = DateTime.UtcNow;
                var problem = _box.EnsureShortcut();
                if (problem is not null)
                {
                    FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items: " + problem);
                }
            }

            // Recovered entries are registered before any request is read, so an entry left half
            // restored is finished before a request could be refused for it.
            foreach (var back in _box.Recover())
            {
                if (FinishRegister(back))
                {
                    restored++;
                }
            }

            foreach (var (req, file) in DeletedBoxShared.ReadRequests(_sharedFolder))
            {
                var (ok, message, e) = Restore(req);
                if (ok)
                {
                    restored++;
                }
                else
                {
                    refused++;
                }
                Result(req.Id, e, req.EntryId, ok, message);
                FloSyncLog.WriteInfo("[FloSync] FloDrive Deleted Items: restore of " + (e?.Name ?? req.EntryId) + " asked by "
                    + FloSyncHistory.Who(req.By) + ": " + message);
                try
                {
                    // Only a request whose folder passes the write guard is deleted; a refusal
                    // lands in the catch below and the file stays for the next round.
                    FloSyncWriteGuard.ThrowIfRefused(Path.GetDirectoryName(file));
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    // Not removed, it is read again next round, but what was done answers the same then (the folder is either
                    // back or no longer in the box), so it is not done twice.
                    FloSyncLog.WriteWarn("[FloSync] a restore request could not be removed (" + ex.Message
                        + "); it is not done twice: the folder is no longer in the box.");
                }
            }

            var due = _box.PurgeDue(out var stranded);
            foreach (var e in due)
            {
                purged++;
                FloSyncLog.WriteInfo("[FloSync] FloDrive Deleted Items: " + e.Name + " (" + e.RelativePath + ") was deleted for good after "
                    + _box.KeepDays + " days.");
                _history?.DeletedBoxPurged(e, _box.KeepDays);
            }
            foreach (var s in stranded)
            {
                FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items: " + s);
            }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items: " + ex.Message);
        }
        // The list is what every computer is waiting for, so it is said even when something above went wrong.
        publishThrough = Publish();
        // The counts cover only what happened before any failure; a restore from Recover counts as
        // restored and is not tied to a request.
        return new DeletedBoxWorkerOutcome(restored, refused, purged, publishThrough);
    }

    /// <summary>
    /// Puts a restored folder back in the folder list, for the server only, and forgets it in the box.
    /// </summary>
    private bool FinishRegister(DeletedBoxEntry e)
    {
        if (_registrar is null)
        {
            // Without a registrar nothing is registered and the entry is kept in the box, so it is
            // tried again next round.
            return false;
        }
        var by = e.RestoreBy ?? "someone";
        var r = _registrar.Register(e, by + " (restored from FloDrive Deleted Items)");
        if (!r.Ok)
        {
            FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items: " + e.Name + " is back in its old place but not in the folder list yet: " + r.Message);
            return false;
        }
        // The entry is forgotten only after the register succeeded; a failed register keeps it in
        // the box so that Recover or a later request can finish it.
        _box.Forget(e.Id);
        _history?.DeletedBoxRestored(e, r.Folder!, by);
        FloSyncLog.WriteInfo("[FloSync] FloDrive Deleted Items: " + e.Name + " was restored to " + e.RelativePath + " (asked by " + by + "), for the server only.");
        return true;
    }

    /// <summary>
    /// Restores what is asked to be restored. The entry is looked up afresh each time, so a restore is not done twice if a
    /// round runs over into the next.
    /// </summary>
    private (bool Ok, string Message, DeletedBoxEntry? Entry) Restore(DeletedBoxRequest req)
    {
        // An id that is not found also covers a request read a second time after its folder was
        // restored and forgotten, which gives a refusal and not a second move.
        var e = _box.Entries().FirstOrDefault(x => x.Id == req.EntryId);
        if (e is null)
        {
            return (false, "That folder is no longer in the server's FloDrive Deleted Items.", null);
        }
        if (_registrar is null)
        {
            return (false, "The folder list is not available on this server.", e);
        }
        if (e.Takeover)
        {
            return (false, DeletedBox.TakeoverRestoreText(e.Name), e);
        }
        // One that was being put back before it was finished is finished: there is nothing to move, only to be put into the
        // folder list.
        if (e.State == DeletedBoxState.Restoring)
        {
            // A Restoring entry reaches here only through a request; no folder is moved, and a
            // failed register is reported as a refusal though the folder is already back in place.
            return FinishRegister(e) ? (true, "Restored.", e) : (false, "It is being restored, the folder list is tried again.", e);
        }
        // Nothing is put back over a place someone has put a folder in since.
        var dest = Path.Combine(_box.SiteRoot, e.RelativePath);
        // A file at the destination path blocks the restore just as a folder does.
        if (Directory.Exists(dest) || File.Exists(dest))
        {
            return (false, DeletedBox.NameTakenText(e.Name, dest), e);
        }
        var who = FloSyncHistory.Who(req.By);
        // A non-null return is a refusal text; out writes is read only when Prepare returned null.
        var prepared = _registrar.Prepare(e, who, out var writes);
        if (prepared is not null)
        {
            // Nothing has been moved yet, so there is nothing to put back, and the folder stays in the box to be asked about
            // again.
            return (false, prepared, e);
        }
        if (writes is not null)
        {
            // Access writes are recorded before the move, so they appear in the history even when
            // MoveBack then fails.
            _history?.AccessSaved(writes.Value.Item1, writes.Value.Item2, writes.Value.Item3, writes.Value.Item4);
        }
        var res = _box.MoveBack(e.Id, req.Id, who);
        if (!res.Done)
        {
            return (false, res.Message, e);
        }
        // The entry MoveBack returned is preferred over the earlier lookup, since it reflects the
        // state after the move.
        return FinishRegister(res.Entry ?? e)
            ? (true, "“" + e.Name + "” is back on the server. It syncs to the server only until computers are ticked for it.", e)
            : (false, "“" + e.Name + "” is back in its old place on the server but could not be put in the folder list yet. It is tried again.", e);
    }

    /// <summary>
    /// The list is published when something on it or said of it has changed, or when the published file is missing.
    /// Returns whether this round wrote it.
    /// </summary>
    public bool Publish()
    {
        // An empty or blank shared folder means there is nowhere to publish, so this returns false
        // without touching the cache.
        if (string.IsNullOrWhiteSpace(_sharedFolder))
        {
            return false;
        }
        try
        {
            if (!Directory.Exists(_sharedFolder))
            {
                return false;
            }
            var now = _now();
            var listing = DeletedBoxShared.ListingOf(_box, _problems(), Results(), now);
            // What is remembered here is what is written, so what a computer will say is what was worked out here.
            _results = listing.Results.ToList();
            var s = DeletedBoxShared.Serialize(listing, withTime: false);
            // Both must hold to skip: an unchanged listing is still written again when the
            // published file has gone missing, so a deleted file is always brought back.
            if (s == _lastPublished && File.Exists(DeletedBoxShared.ListingFile(_sharedFolder)))
            {
                return false;
            }
            DeletedBoxShared.Write(_sharedFolder, listing);
            _lastPublished = s;
            return true;
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] FloDrive Deleted Items list could not be published: " + ex.Message);
            return false;
        }
    }
}
