using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One PC that has been removed from the network: its id, the name it had,
/// when it was removed and who removed it.
///
/// <para>While its grace has not run out, a removed PC that still holds
/// folders and knows this file may still tell the network about whatever it
/// changed. The grace is decided from the removal date written in the file.
/// </para>
///
/// <para>Versions below 4.0.33 do not know the file at all: a removed PC
/// running one shares its folders no matter what this file says.</para>
/// </summary>
public sealed record FloSyncRemovedPc(string DeviceId, string Name, DateTime RemovedUtc, string By);

/// <summary>
/// The file read: the list, and how the read ended. A file this build cannot
/// read is Unreadable instead of being treated as if it were empty.
/// </summary>
public sealed record FloSyncRemovedPcsRead(IReadOnlyList<FloSyncRemovedPc> Pcs, StopsStatus Status)
{
    public static FloSyncRemovedPcsRead None { get; } = new(Array.Empty<FloSyncRemovedPc>(), StopsStatus.Missing);

    public static FloSyncRemovedPcsRead Unreadable { get; } = new(Array.Empty<FloSyncRemovedPc>(), StopsStatus.Unreadable);
}

public static class RemovedPcs
{
    /// <summary>In the data directory of the team.</summary>
    public const string FileName = "removed-pcs.json";

    /// <summary>4.0.33 is the first build that knows this file.</summary>
    public const string FirstVersion = "4.0.33";

    /// <summary>The first server build that reads it too.</summary>
    public const string FirstServerVersion = "1.0.38";

    /// <summary>Plenty for small teams, and bounded.</summary>
    public const int MaxPcs = 2000;

    public const long MaxFileBytes = 1048576;

    public const string RemovedLabel = "Removed";

    private static readonly object WriteLock = new();

    /// <summary>The file next to the access file.</summary>
    public static string? FileFor(FloSyncSite site)
    {
        var accessFile = FileAccessStore.FileFor(site);
        return accessFile is null ? null : Path.Combine(Path.GetDirectoryName(accessFile)!, FileName);
    }

    public static bool Knows(string? appVersion, string? appKind = null)
    {
        // A server is checked against the server's own first version, and every other kind against
        // the app's first version.
        var min = FloSyncAppKinds.Normalize(appKind) == "server" ? FirstServerVersion : FirstVersion;
        var compare = FloSyncAppVersion.Compare(appVersion, min);
        // An unknown or unparsable version compares as null and counts as not knowing the file.
        return compare is not null && compare >= 0;
    }

    public static FloSyncRemovedPc? Find(IReadOnlyList<FloSyncRemovedPc> pcs, string? deviceId)
    {
        if (pcs is null || pcs.Count == 0) return null;
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        return pcs.FirstOrDefault(p => string.Equals(p.DeviceId, id, StringComparison.Ordinal));
    }

    public static bool IsRemoved(IReadOnlyList<FloSyncRemovedPc> pcs, string? deviceId) =>
        Find(pcs, deviceId) is not null;

    /// <summary>
    /// True while a removed PC that holds folders and knows this file is
    /// still inside its grace, counted from the removal date.
    /// </summary>
    public static bool MayStillShareWith(
        FloSyncRemovedPc pc, bool holdsAnything, string? appVersion, string? appKind, DateTime nowUtc) =>
        holdsAnything
        && Knows(appVersion, appKind)
        && nowUtc - pc.RemovedUtc < ShareGrace
        // A removal date more than five minutes ahead of this clock gets no
        // grace.
        && pc.RemovedUtc - nowUtc < TimeSpan.FromMinutes(5);

    /// <summary>
    /// True once the grace since the removal is over.
    /// </summary>
    public static bool GraceIsOver(FloSyncRemovedPc pc, DateTime nowUtc)
    {
        // With a removal date ahead of this clock the span is negative, so the grace never counts
        // as over before that date passes.
        var span = nowUtc - pc.RemovedUtc;
        return span >= ShareGrace;
    }

    /// <summary>
    /// Seven days in which a removed PC may still tell the network about
    /// its last changes.
    /// </summary>
    public static readonly TimeSpan ShareGrace = TimeSpan.FromDays(7);

    public static string Serialize(IEnumerable<FloSyncRemovedPc> pcs)
    {
        var array = new JsonArray();
        // Ordered by id only, never by a name typed in, so the same list
        // always writes the same bytes.
        foreach (var x in pcs.OrderBy(static x => x.DeviceId, StringComparer.Ordinal))
        {
            array.Add(new JsonObject
            {
                ["deviceId"] = x.DeviceId,
                ["name"] = x.Name,
                ["removedUtc"] = x.RemovedUtc.ToUniversalTime().ToString("o"),
                ["by"] = x.By,
            });
        }
        var root = new JsonObject { ["version"] = 1, ["pcs"] = array };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static FloSyncRemovedPcsRead Parse(string? json)
    {
        try
        {
            // Blank text, a root that is not an object, or a missing pcs array all count as
            // Unreadable rather than an empty list.
            if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject root
                || root["pcs"] is not JsonArray array) return FloSyncRemovedPcsRead.Unreadable;
            // One remove per id, the most recent wins.
            var byId = new Dictionary<string, FloSyncRemovedPc>(StringComparer.Ordinal);
            foreach (var node in array)
            {
                if (node is not JsonObject o) continue;
                var id = FloSyncAccess.NormalizeDevice(Text(o["deviceId"]));
                // Entries with an id that is not valid or a date that does not parse are skipped
                // one by one, so a single bad entry does not spoil the rest of the list.
                if (!FloSyncRegistry.IsValidDeviceId(id)) continue;
                if (!DateTime.TryParse(Text(o["removedUtc"]),
                        null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when)) continue;
                var item = new FloSyncRemovedPc(
                    id, Clean(Text(o["name"])), DateTime.SpecifyKind(when, DateTimeKind.Utc), Clean(Text(o["by"])));
                // When an id appears twice, only the later removal date is kept, so the order of
                // entries in the file does not matter.
                if (!byId.TryGetValue(id, out var existing) || existing.RemovedUtc < item.RemovedUtc) byId[id] = item;
                // Deliberately cut off: the list lives on a network share another PC can write to.
                if (byId.Count >= MaxPcs) break;
            }
            return new FloSyncRemovedPcsRead(byId.Values.ToList(), StopsStatus.Ok);
        }
        catch
        {
            return FloSyncRemovedPcsRead.Unreadable;
        }
    }

    /// <summary>
    /// A name or "by" value longer than 128 characters or holding control characters becomes ""
    /// rather than being cut short.
    /// </summary>
    private static string Clean(string s) =>
        s.Length > 128 || s.Any(char.IsControl) ? "" : s;

    /// <summary>
    /// A JSON value as text, or "" when it is not text (a number where a
    /// string was meant is "" here, never a number dressed up as a name or a
    /// date): a hand written file reaching this build must not throw.
    /// </summary>
    private static string Text(JsonNode? n)
    {
        try
        {
            return n is JsonValue v && v.TryGetValue<string>(out var s) && s is not null ? s : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Read result: a missing file is None, a file that is too large or
    /// cannot be read is Unreadable.
    /// </summary>
    public static FloSyncRemovedPcsRead Read(string? file)
    {
        try
        {
            if (file is null || !File.Exists(file)) return FloSyncRemovedPcsRead.None;
            // Checked once here.
            if (new FileInfo(file).Length > MaxFileBytes) return FloSyncRemovedPcsRead.Unreadable;
            string json;
            try { json = File.ReadAllText(file); }
            catch (IOException) { Thread.Sleep(100); json = File.ReadAllText(file); }
            return Parse(json);
        }
        catch
        {
            return FloSyncRemovedPcsRead.Unreadable;
        }
    }

    /// <summary>
    /// Adds a removal and/or takes a PC off the list, under the write lock.
    /// Returns what it wrote, for the caller's recompute.
    ///
    /// Never rewrites a file it could not read.
    /// </summary>
    public static IReadOnlyList<FloSyncRemovedPc> Change(string folder, FloSyncRemovedPc? add, string? removeId)
    {
        FloSyncWriteGuard.ThrowIfRefused(folder);
        var file = Path.Combine(folder, FileName);
        lock (WriteLock)
        {
            // The read happens inside the lock so two changes from this process cannot both start
            // from the same list and lose one another's edit.
            var read = Read(file);
            // A file this build cannot read is not rewritten (see the doc
            // comment above).
            if (read.Status == StopsStatus.Unreadable)
                throw new IOException("the list of removed computers could not be read just now, so it was not changed");
            var pcs = read.Pcs.ToList();
            var before = pcs.Count;
            var changed = false;
            if (removeId is not null) changed |= pcs.RemoveAll(p => p.DeviceId == FloSyncAccess.NormalizeDevice(removeId)) > 0;
            if (add is not null)
            {
                // Adding again replaces the earlier removal for that id, so the new date and
                // remover take its place.
                pcs.RemoveAll(p => p.DeviceId == add.DeviceId);
                pcs.Add(add);
                changed = true;
            }
            // Nothing was removed and nothing was added, so the file is left untouched and its
            // bytes and time stay as they were.
            if (!changed && pcs.Count == before) return pcs;
            // This limit is checked after the edit, so a change that would push the list past
            // MaxPcs is refused and the file is left as it was.
            if (pcs.Count > MaxPcs)
                throw new InvalidOperationException($"there are too many removed computers ({pcs.Count})");
            // Creates the share folder when it does not exist yet, in the same
            // step as the file.
            Directory.CreateDirectory(folder);
            // The list is written to a side file first and then moved over the real one, so a
            // reader never sees a half-written list.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, Serialize(pcs), new UTF8Encoding(false));
            File.Move(tmp, file, true);
            return pcs;
        }
    }

    /// <summary>
    /// The confirmation question, in one place so every caller words the
    /// consequences the same.
    /// </summary>
    public static string Question(string name) =>
        $"{name} will lose all access to the Flo drive folders, and every work folder on that computer will be removed. This cannot be undone on that computer. Files stay on the server and on the other computers.";

    public static string YesText(string name) => $"Yes, remove {name}";
}

/// <summary>
/// Remembers the last readable removed PC list, so a file read that fails
/// does not, by itself, make a removal be forgotten. Reads fresh on every
/// call so other PCs' changes keep arriving.
/// </summary>
public sealed class RemovedPcsKeeper
{
    private readonly Func<string?> _file;
    private IReadOnlyList<FloSyncRemovedPc>? _lastGood;
    private readonly object _lock = new();

    public RemovedPcsKeeper(Func<string?> file) => _file = file;

    public IReadOnlyList<FloSyncRemovedPc> Current()
    {
        // The file is read outside the lock so a slow share does not hold up other callers; only
        // the swap of the cached list is locked.
        var read = RemovedPcs.Read(_file());
        lock (_lock)
        {
            if (read.Status == StopsStatus.Ok)
            {
                _lastGood = read.Pcs;
                return read.Pcs;
            }
            // A missing file or a read that fails keeps the last good copy
            // when there is one, so a removal is not read as absent.
            if (read.Status == StopsStatus.Missing)
            {
                if (_lastGood is null || _lastGood.Count == 0)
                {
                    _lastGood = Array.Empty<FloSyncRemovedPc>();
                    return _lastGood;
                }
            }
            // Unreadable also lands here: it returns the last good list, or an empty one before
            // any good read.
            return _lastGood ?? Array.Empty<FloSyncRemovedPc>();
        }
    }
}

/// <summary>
/// Removing a PC from the network and adding it back. Pure checks so the
/// buttons and the chooser screen can test them without a window and so every
/// caller states the same refusal.
///
/// <para>The server cannot be removed, and no PC can remove itself.</para>
/// </summary>
public static class RemovedPcChange
{
    /// <summary>Null when the chooser can offer this PC for removal.</summary>
    public static string? RemoveRefusal(
        string? deviceId, string? myId, bool isServer, bool known, IReadOnlyList<FloSyncRemovedPc> removed)
    {
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id) || !known)
            return "That is not a computer FloSync knows.";
        if (isServer)
            return "The server cannot be removed from the network.";
        if (!string.IsNullOrEmpty(myId) && string.Equals(id, FloSyncAccess.NormalizeDevice(myId), StringComparison.Ordinal))
            return "This PC cannot remove itself. Do it from another PC or the server.";
        if (RemovedPcs.IsRemoved(removed, id))
            return "That PC is already removed from the network.";
        return null;
    }

    /// <summary>
    /// Writes the removal, then records it, empties its access entry and
    /// drops its pending stops. Only the removal itself has to succeed.
    /// </summary>
    public static FolderAddResult Remove(
        string folder, IAccessStore store, string deviceId, string name, string by, DateTime nowUtc,
        FloSyncHistoryRecorder history, string? appVersion)
    {
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        // The removal date is taken as UTC here so the grace is counted the same way on every PC.
        try { RemovedPcs.Change(folder, new FloSyncRemovedPc(id, name, nowUtc.ToUniversalTime(), by), null); }
        catch (Exception ex) { return new FolderAddResult(false, $"Could not remove it: {ex.Message}", null); }
        history.PcRemoved(id, name, false);
        // Only the first seven characters of the id go into the log; shorter ids are logged whole.
        FloSyncLog.WriteInfo($"[FloSync] {name} ({id[..Math.Min(7, id.Length)]}) was removed from the network by {by}.");
        // Emptying the access entry goes through the store, stamped with the
        // same time.
        string? accessNote = null;
        try
        {
            // The empty list for this id, stamped with nowUtc, leaves the PC with no folders in
            // the access list.
            var gave = store.Save(
                new Dictionary<string, IReadOnlyList<string>> { [id] = Array.Empty<string>() }, by, nowUtc, true);
            if (!gave.Ok) accessNote = $" Its entry in the access list could not be emptied yet ({gave.Message}); it gets nothing anyway.";
        }
        catch (Exception ex) { accessNote = $" Its entry in the access list could not be emptied yet ({ex.Message}); it gets nothing anyway."; }
        // Drops every pending stop aimed at the removed PC.
        try { AccessStops.Change(folder, l => l.RemoveAll(s => s.Target == id) > 0, nowUtc); }
        catch { }
        var msg =
            $"{name} is removed from the network. Its FloSync folders are removed from it once it has sent its last changes.";
        // Builds older than RemovedPcs.FirstVersion do not know the removal,
        // so say plainly what happens with them.
        if (!RemovedPcs.Knows(appVersion))
            msg += $" It runs {(FloSyncAppVersion.Normalize(appVersion) is { } v ? $"Syderio {v}" : "an older Syderio")}: " +
                   $"it gets nothing from now on, and its folders are only removed from it once it is updated to Syderio {RemovedPcs.FirstVersion} or newer.";
        return new FolderAddResult(true, msg + accessNote, null);
    }

    /// <summary>Null when the PC can be taken off the list again.</summary>
    public static string? AddBackRefusal(string? deviceId, IReadOnlyList<FloSyncRemovedPc> removed) =>
        RemovedPcs.IsRemoved(removed, deviceId) ? null : "That PC is not removed from the network.";

    /// <summary>
    /// Taking it off the list is the whole thing: nothing here changes who
    /// else has which folders, where folders sit, or the access list, so a
    /// PC added back starts with nothing until someone makes folders for
    /// it, exactly like a brand new device.
    /// </summary>
    public static FolderAddResult AddBack(string folder, string deviceId, string name, FloSyncHistoryRecorder history)
    {
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        try { RemovedPcs.Change(folder, null, id); }
        catch (Exception ex) { return new FolderAddResult(false, $"Could not add it back: {ex.Message}", null); }
        // The last argument marks this history entry as adding the PC back, not removing it.
        history.PcRemoved(id, name, true);
        FloSyncLog.WriteInfo($"[FloSync] {name} ({id[..Math.Min(7, id.Length)]}) was added back to the network.");
        return new FolderAddResult(true, $"{name} is back on the network. It gets no folders until you tick them for it.", null);
    }
}
