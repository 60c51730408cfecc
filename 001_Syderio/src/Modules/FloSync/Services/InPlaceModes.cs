using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which keep mode one site runs per folder, decided from the marks next to
/// that folder's path and from what the site can do at all: the server only keeps
/// placeholders of a folder marked so, everywhere else keep-all is possible and a
/// folder syncs in place, except a device entry, which keeps no data at all. Pure.
/// </summary>
public static class InPlaceModes
{
    public static InPlaceMode Decide(FloSyncSiteKind kind, FloSyncFolder folder, bool pcKeepAll,
        bool folderKeepAll, bool cloudRunnerHere)
    {
        // A device entry keeps no data, on any site kind and with any keep-all flag.
        if (folder.IsDeviceEntry)
        {
            return InPlaceMode.None;
        }

        // the server keeps the placeholders of a folder marked so, nothing in place otherwise
        if (kind == FloSyncSiteKind.Server)
        {
            return folder.ServerKeepsPlaceholdersOnly ? InPlaceMode.Placeholders : InPlaceMode.None;
        }

        // Any one of the three sources is enough for keep-all. Only when all three are false does
        // the folder fall back to placeholders.
        return pcKeepAll || folderKeepAll || cloudRunnerHere
            ? InPlaceMode.KeepAll
            : InPlaceMode.Placeholders;
    }

    /// <summary>
    /// While paused, keep-all at the site kind this applies to drops to
    /// placeholders. Pure.
    /// </summary>
    public static InPlaceMode WhilePaused(InPlaceMode mode, FloSyncSiteKind kind, bool paused)
    {
        // Only the default site kind is affected, and only KeepAll drops. Placeholders and None
        // pass through unchanged while paused.
        return paused && kind == default(FloSyncSiteKind) && mode == InPlaceMode.KeepAll
            ? InPlaceMode.Placeholders
            : mode;
    }
}

/// <summary>
/// The who-is-still-on list: the server and every other device entry whose hold
/// is over and that keeps the given folder whole. This device and paused devices
/// don't count: they won't pull the content down again. The server's mark means
/// the replica keeps that folder whole, but a replica that only keeps the
/// placeholders of a folder leaves nothing real to remake either, so those stay home.
/// </summary>
public static class InPlaceHolders
{
    /// <summary>
    /// Devices are matched by id, case-insensitively, and the result holds no duplicates. Passing
    /// nowUtc makes the hold check repeatable; without it the current UTC time is used.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> For(FloSyncFolder folder,
        System.Collections.Generic.IEnumerable<FloSyncDeviceEntry> others, string myDeviceId,
        System.Collections.Generic.IReadOnlySet<string> paused = null, System.DateTime? nowUtc = null)
    {
        var now = nowUtc ?? System.DateTime.UtcNow;
        var list = new System.Collections.Generic.List<string>();
        foreach (var d in others)
        {
            if (System.StringComparer.OrdinalIgnoreCase.Equals(d.DeviceId, myDeviceId))
            {
                continue;
            }

            if (paused != null && paused.Contains(d.DeviceId))
            {
                continue;
            }

            // Any device still under a hold at now is left out, even when it keeps the folder
            // whole.
            if (FloSyncHoldMark.Effective(d.Hold, now) != null)
            {
                continue;
            }

            // && binds tighter than ||, so the test reads (Server and folder not
            // placeholders-only) or keeps-all. A device named Server still counts through
            // KeepsAllOf when the folder is placeholders-only.
            if (string.Equals(d.UserName, "Server", System.StringComparison.OrdinalIgnoreCase)
                && !folder.ServerKeepsPlaceholdersOnly
                || d.KeepsAllOf(folder.Id))
            {
                list.Add(d.DeviceId);
            }
        }

        // Distinct guards against the same device id appearing more than once in others.
        return list.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>
/// The chooser checkbox's saved marks: folder ids that may keep their content on this PC.
/// Local file next to the host's own settings; the server keeps no memory of this, a fresh
/// profile starts at keep-all off without any blob to restore first.
/// </summary>
public static class InPlaceKeepSettings
{
    public const string FileName = "keepall-folders.json";
    public static string DefaultPath =>
        System.IO.Path.Combine(InPlaceStateStore.DefaultFolder, FileName);

    public static System.Collections.Generic.HashSet<string> Load(string path = null)
    {
        // Folder ids are compared ordinally, unlike the pin paths, which ignore case.
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        try
        {
            var file = path ?? DefaultPath;
            if (!System.IO.File.Exists(file))
            {
                return set;
            }

            var m = System.Text.Json.JsonSerializer.Deserialize<Model>(System.IO.File.ReadAllText(file));
            foreach (var f in m?.Folders ?? new System.Collections.Generic.List<string>())
            {
                // Ids that fail validation are dropped on load, so a hand-edited file can't bring
                // an invalid folder id into the set.
                if (FloSyncFolders.ValidateId(f) == null)
                {
                    set.Add(f);
                }
            }
        }
        catch
        {
            /* unreadable settings: empty set, keep-all nowhere until the chooser is checked again */
        }

        return set;
    }

    /// <summary>
    /// Load, change, save under one lock: the chooser's click, a pause and a syncing bit
    /// each change the set, the file being the only truth they read. Writing the whole
    /// set from a stale copy would bring marks dropped since the last read back to disk.
    /// Call this everywhere the set is written.
    /// </summary>
    public static bool Update(System.Action<System.Collections.Generic.HashSet<string>> change, string path = null)
    {
        // The lock only serializes callers inside this process. Another process writing the same
        // file is not covered.
        lock (UpdateLock)
        {
            var set = Load(path);
            change(set);
            return Save(set, path);
        }
    }

    private static readonly object UpdateLock = new();

    public static bool Save(System.Collections.Generic.IEnumerable<string> folders, string path = null)
    {
        try
        {
            var file = path ?? DefaultPath;
            // GetDirectoryName returns null for a root path, so the caller is expected to pass a
            // path with a parent directory.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            var tmp = file + "." + System.Guid.NewGuid().ToString("N")[..8] + ".tmp";
            System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
                new Model { Folders = System.Linq.Enumerable.ToList
                    (System.Linq.Enumerable.OrderBy(folders, x => x, System.StringComparer.Ordinal)) }));
            // a file move instead of writing the target in place: a read under a partial
            // write would swallow the chooser mark
            System.IO.File.Move(tmp, file, true);
            return true;
        }
        catch
        {
            // On failure the temp file may stay behind; the set on disk is then whatever the last
            // successful Move left.
            return false;
        }
    }

    private sealed class Model
    {
        /// <summary>
        /// Version is written to every file but isn't checked on load.
        /// </summary>
        public int Version { get; set; } = 1;
        public System.Collections.Generic.List<string> Folders { get; set; } = new();
    }
}
