/*
 * Builds history entries for each kind of change by passing the current actor, the current time
 * and the change's details to FloSyncHistory's factory methods, then hands each entry to the
 * shared writer. The actor, name lookup and clock come in as delegates and are called again for
 * every recorded change, so each entry reflects the moment it is recorded. Every recording method
 * wraps its whole body in a catch-all, and the private helpers fall back to defaults. A failure
 * therefore drops the entry, or the entries not yet written, instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One place that turns each kind of change into history entries and hands them to the writer.
/// Recording never throws.
/// </summary>
public sealed class FloSyncHistoryRecorder
{
    private readonly FloSyncHistoryWriter _writer;
    private readonly Func<FloSyncActor> _actor;
    private readonly Func<string, string> _nameOf;
    private readonly Func<DateTime> _now;

    public FloSyncHistoryRecorder(FloSyncHistoryWriter writer, Func<FloSyncActor> actor, Func<string, string> nameOf = null, Func<DateTime> now = null)
    {
        _writer = writer;
        _actor = actor;
        // May stay null; NameOf then yields an empty string, which the callers below treat as "no
        // name known" and replace with a fallback.
        _nameOf = nameOf;
        // Without a clock, entries are stamped with DateTime.UtcNow.
        _now = now ?? (() => DateTime.UtcNow);
    }

    public FloSyncHistoryWriter Writer => _writer;

    private FloSyncActor Actor()
    {
        try
        {
            return _actor();
        }
        catch
        {
            // If the actor delegate throws, the entry is still recorded, with only the local user
            // and machine names filled in and the other fields empty.
            return new FloSyncActor("", "", "", Environment.UserName, Environment.MachineName, "", false);
        }
    }

    private string NameOf(string id)
    {
        try
        {
            // A missing lookup and a lookup that returns null both give "", so callers only need
            // to test Length.
            return _nameOf?.Invoke(id) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private void Write(FloSyncHistoryEntry e)
    {
        // A factory may return null for a change it does not record; that is skipped quietly.
        if (e == null)
        {
            return;
        }
        try
        {
            // Append's bool result is ignored: a line that could not be written stays queued
            // inside the writer and is tried again with the next change.
            _writer.Append(e);
        }
        catch
        {
        }
    }

    public void AccessSaved(AccessRead before, AccessRead after, IEnumerable<string> changedTargets, IReadOnlyList<FloSyncFolder> company)
    {
        try
        {
            // NameOf is passed as the lookup, so names resolved inside the factory get the same
            // fallback. The loop runs inside the try, so if enumeration fails midway, entries
            // already written stay and the rest are dropped.
            foreach (FloSyncHistoryEntry entry in FloSyncHistory.ForAccessSave(Actor(), _now(), before, after, changedTargets, company, NameOf))
            {
                Write(entry);
            }
        }
        catch
        {
        }
    }

    public void StaleCopyRemoved(string deviceId, string machineName, StaleCopyOutcome o)
    {
        try
        {
            Write(FloSyncHistory.ForStaleCopy(Actor(), _now(), deviceId, machineName, o.FolderName, o.FolderPath, o.ToBin, o.Held, o.Kept, o.Problem));
        }
        catch
        {
        }
    }

    public void ResilioShareAnswered(string deviceId, string machineName, ResilioRemoveOutcome o)
    {
        try
        {
            // Only removal requests are recorded; answers to any other request kind leave no
            // history.
            if (o.Request.Kind != ResilioRemoveKind.Remove)
            {
                return;
            }
            // The answer's state enum name is lowercased before it is stored.
            Write(FloSyncHistory.ForResilioShare(Actor(), _now(), deviceId, machineName, o.Answer.Share,
                o.Answer.State.ToString().ToLowerInvariant(), o.Request.RequestedBy, o.Answer.Message));
        }
        catch
        {
        }
    }

    public void FolderAdded(FloSyncFolder folder, string detail = "")
    {
        try
        {
            Write(FloSyncHistory.ForFolder("folder-added", Actor(), _now(), folder, detail));
        }
        catch
        {
        }
    }

    public void DeletedBoxBoxed(DeletedBoxEntry e, int keepDays)
    {
        try
        {
            Write(FloSyncHistory.ForDeletedBox("boxed", Actor(), _now(), e.Name, e.RelativePath, keepDays, e.DeletedBy));
        }
        catch
        {
        }
    }

    public void DeletedKeepDaysChanged(int days)
    {
        try
        {
            // A keep-days change concerns no single item, so name, path and deleted-by stay empty
            // and days carries the new setting.
            Write(FloSyncHistory.ForDeletedBox("deleted-keep-days", Actor(), _now(), "", "", days, ""));
        }
        catch
        {
        }
    }

    public void DeletedBoxRestoreAsked(DeletedBoxListedEntry e)
    {
        try
        {
            // A restore request records 0 days and no deleted-by; the person is carried by the
            // actor.
            Write(FloSyncHistory.ForDeletedBox("restore-asked", Actor(), _now(), e.Name, e.RelativePath, 0, ""));
        }
        catch
        {
        }
    }

    public void DeletedBoxRestored(DeletedBoxEntry e, FloSyncFolder folder, string askedBy)
    {
        try
        {
            // Prefers the restored folder's name and path, and falls back to the box entry's own
            // values when no folder is given.
            Write(FloSyncHistory.ForDeletedBox("restored", Actor(), _now(), folder?.Name ?? e.Name, folder?.RelativePath ?? e.RelativePath, 0, askedBy));
        }
        catch
        {
        }
    }

    public void DeletedBoxPurged(DeletedBoxEntry e, int keepDays)
    {
        try
        {
            Write(FloSyncHistory.ForDeletedBox("purged", Actor(), _now(), e.Name, e.RelativePath, keepDays, e.DeletedBy));
        }
        catch
        {
        }
    }

    public void CloudCopyDeleted(CloudProvider provider, string name, string path)
    {
        try
        {
            Write(FloSyncHistory.ForCloudCopyDeleted(Actor(), _now(), provider, name, path));
        }
        catch
        {
        }
    }

    public void FolderRemovedForEveryone(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("folder-removed", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void MovedToFloSync(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("moved-to-flosync", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void GivenBack(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("given-back", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void DeletedForEveryone(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("deleted-for-everyone", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void StoppedSyncing(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("stopped-syncing", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void Cleared(FloSyncFolder folder)
    {
        try
        {
            Write(FloSyncHistory.ForFolder("cleared", Actor(), _now(), folder, ""));
        }
        catch
        {
        }
    }

    public void ServerCopyChanged(FloSyncFolder folder, bool placeholdersOnly, string serverId)
    {
        try
        {
            // A blank server id skips the lookup. Example: an id whose name cannot be found gives
            // "", so the entry reads "The server" while still carrying the raw id.
            string serverName = string.IsNullOrWhiteSpace(serverId) ? "" : NameOf(FloSyncAccess.NormalizeDevice(serverId));
            Write(FloSyncHistory.ForServerCopy(Actor(), _now(), folder, placeholdersOnly, serverId,
                serverName.Length > 0 ? serverName : "The server"));
        }
        catch
        {
        }
    }

    public void Renamed(string deviceId, string oldName, string newName)
    {
        try
        {
            Write(FloSyncHistory.ForRename(Actor(), _now(), deviceId, oldName, newName));
        }
        catch
        {
        }
    }

    public void KeepAllChanged(string deviceId, bool on)
    {
        try
        {
            string deviceName = NameOf(FloSyncAccess.NormalizeDevice(deviceId));
            // The lookup uses the normalized id, but the entry keeps the id as given and falls
            // back to it when no name is found.
            Write(FloSyncHistory.ForKeepAll(Actor(), _now(), deviceId, deviceName.Length > 0 ? deviceName : deviceId, on));
        }
        catch
        {
        }
    }

    public void StoppedOn(string targetId, IEnumerable<string> paths, bool again = false)
    {
        try
        {
            // Materialized once so the paths are read a single time and can be counted; an empty
            // list records nothing.
            List<string> list = paths.ToList();
            if (list.Count == 0)
            {
                return;
            }
            // "ALL" is the stop target for every computer; it is shown as "Everyone" without a
            // name lookup.
            string targetName = targetId == "ALL" ? "Everyone" : NameOf(FloSyncAccess.NormalizeDevice(targetId));
            Write(FloSyncHistory.ForStop(Actor(), _now(), targetId, targetName.Length > 0 ? targetName : targetId, list, again));
        }
        catch
        {
        }
    }

    public void PcRemoved(string deviceId, string name, bool back = false)
    {
        try
        {
            string deviceName = NameOf(FloSyncAccess.NormalizeDevice(deviceId));
            // Three-step fallback: the looked-up name, then the name the caller passed, then the
            // raw device id.
            Write(FloSyncHistory.ForPcRemoved(Actor(), _now(), deviceId,
                deviceName.Length > 0 ? deviceName : name.Length > 0 ? name : deviceId, back));
        }
        catch
        {
        }
    }

    public void CloudChanged(CloudProvider provider, string detail)
    {
        try
        {
            Write(FloSyncHistory.ForCloud(Actor(), _now(), provider, detail));
        }
        catch
        {
        }
    }
}
