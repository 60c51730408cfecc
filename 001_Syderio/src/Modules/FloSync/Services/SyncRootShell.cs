using System.Runtime.InteropServices;
using System.Security.Principal;
using Syderio.Modules.FloSync.Services;
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Put a FloSync sync root in Explorer for real.
/// </summary>
public static class SyncRootShell
{
    /// <summary>
    /// Explorer reads this key under HKEY_LOCAL_MACHINE; ReadRegistry opens it from there and
    /// expects a UserSyncRoots subkey per id, whose values are named by user SID.
    /// </summary>
    public const string RegistryKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    #region OS_SYNCROOT

    // Windows refuses to draw Cloud Files status icons for a sync root that
    // is not registered with Explorer, however complete the placeholder is.

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags,
        string? item1, string? item2);

    // Shell flags, not defined in any .NET assembly
    private const uint ShcneUpdateDir = 0x00001000;

    private const uint ShcneUpdateItem = 0x00002000;
    /// <summary>
    /// SHCNF_PATHW: the item arguments are wide-character path strings, which matches the Unicode
    /// marshalling of the import.
    /// </summary>
    private const uint ShcnfPathW = 0x0005;
    /// <summary>
    /// SHCNF_FLUSHNOWAIT: flushes the notification queue without blocking until Explorer has
    /// handled it.
    /// </summary>
    private const uint ShcnfFlushNoWait = 0x0000_3000;

    /// <summary>
    /// Indirect so it can be tested without begging the machine.
    /// </summary>
    public static ISyncRootShellRegistrar? Registrar { get; set; }

    /// <summary>
    /// The id a root is registered under with the shell.
    /// </summary>
    public static string MakeId(string providerName, string sid, string key)
        => $"{Part(providerName, "FloSync")}!{Part(sid, "S")}!{Part(key, "folder")}";

    /// <summary>
    /// Keeps ASCII letters and digits, '-', '_' and '.', and turns everything else into '_', so '!'
    /// can never appear inside a part. For example "My Docs!" becomes "My_Docs_", and null or
    /// whitespace becomes the fallback.
    /// </summary>
    private static string Part(string? s, string fallback)
    {
        var sb = new System.Text.StringBuilder();
        var src = (s ?? "").Trim();
        foreach (var c in src)
        {
            sb.Append((char.IsLetterOrDigit(c) && c < 128) || c is '-' or '_' or '.' ? c : '_');
        }
        return sb.Length == 0 ? fallback : sb.ToString();
    }

    public static string DisplayNameFor(string rootPath)
    {
        // Trailing separators are trimmed first, or GetFileName would return "" for
        // "C:\Sync\Photos\". A drive root such as "C:\" still gives "", so the full path is shown
        // instead.
        var name = Path.GetFileName((rootPath ?? "").TrimEnd('\\', '/'));
        return $"FloSync - {(name.Length == 0 ? rootPath : name)}";
    }

    /// <summary>
    /// Is it one of OURS on this machine?
    /// </summary>
    public static bool IsOurs(string? id, string providerName, string sid)
        => id != null && id.StartsWith(
            $"{Part(providerName, "FloSync")}!{sid}!",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exactly three '!'-separated parts means the id has MakeId's shape; an id with this provider
    /// prefix but another shape is not treated as ours.
    /// </summary>
    public static bool IsOurProvider(string? id, string providerName)
        => id != null && id.Split('!').Length == 3
           && id.StartsWith($"{Part(providerName, "FloSync")}!",
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which id this root is, or null when it is someone else's!
    /// </summary>
    public static string? ChooseId(
        string? existingId, string wantedId, string providerName, string sid)
        => string.IsNullOrEmpty(existingId) ? wantedId
            : IsOurs(existingId, providerName, sid) ? existingId
            : IsOurProvider(existingId, providerName) ? wantedId
            : null; // another program's entry

    /// <summary>
    /// Compare paths the way the registry sees them.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        // Only separators and trailing backslashes are normalised; ".." segments, short names and
        // relative paths are not resolved, so callers pass full paths.
        string N(string? p)
            => (p ?? "").Replace('/', '\\').TrimEnd('\\'); // drive roots keep theirs

        // An empty path never matches, not even another empty path, so an entry without a path
        // cannot claim every root.
        return N(a).Length > 0
               && N(a).Equals(N(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Which id a sync root is registered under, or null if it is not.
    /// </summary>
    public static string? FindIdIn(
        IEnumerable<(string Id, string Path)> entries, string rootPath)
    {
        foreach (var e in entries)
        {
            if (SamePath(e.Path, rootPath))
            {
                // The first match wins; if the same path were registered under several ids, the
                // later ones are never reported.
                return e.Id;
            }
        }
        return null;
    }

    public static string? CurrentUserSid()
    {
        try
        {
            return WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every (Id, SyncRootPath) pair under SyncRootManager.
    /// </summary>
    public static List<(string Id, string Path)> ReadRegistry(string sid)
    {
        var found = new List<(string, string)>();
        try
        {
            // Any failure here, whether a missing key, no access or something else, yields an
            // empty or partial list rather than an exception.
            using var root = Registry.LocalMachine.OpenSubKey(RegistryKey);
            if (root == null)
            {
                return found;
            }
            foreach (var id in root.GetSubKeyNames())
            {
                try
                {
                    // Entries for other users have no value under this SID and are skipped, so
                    // only the current user's roots are returned.
                    using var usr = root.OpenSubKey($@"{id}\UserSyncRoots");
                    if (usr?.GetValue(sid) is string p)
                    {
                        found.Add((id, p));
                    }
                }
                catch
                {
                    // A sync root without a path of ours is not ours
                }
            }
        }
        catch
        {
        }
        return found;
    }

    /// <summary>
    /// Explorer reads this, not the file system, to decide whether to draw a STATUS icon.
    /// </summary>
    public static bool ExplorerKnows(string rootPath)
    {
        try
        {
            var sid = CurrentUserSid();
            return sid != null && !string.IsNullOrWhiteSpace(rootPath)
                   && FindIdIn(ReadRegistry(sid), Path.GetFullPath(rootPath).TrimEnd('\\')) != null;
        }
        catch
        {
            return false; // the registry must not break the file system
        }
    }

    /// <summary>
    /// Register a root after ConnectSyncRoot. Failures must not fail the provider.
    /// </summary>
    internal static bool TryRegister(string rootPath, string providerName,
        Guid providerId, string version, string? key)
    {
        var reg = Registrar;
        if (reg == null)
        {
            return false; // no registrar: not wanted (or not set up)
        }
        var sid = CurrentUserSid();
        if (sid == null)
        {
            Warn("register", rootPath, "the Windows user's SID cannot be read");
            return false;
        }

        var wantedId = MakeId(providerName, sid,
            string.IsNullOrWhiteSpace(key) ? Path.GetFileName(rootPath)! : key!);

        // The shell's lookup is synchronous COM; one that waits forever would
        // stall every path move behind the host's single dispatch lane.
        string? existing = null;
        // Writes to existing happen on the worker thread. They are read only after a successful
        // Join, which makes them visible here; after a timeout this method returns without reading
        // them.
        if (!Bounded(() => existing = reg.FindId(rootPath), out var lookupError))
        {
            Warn("register", rootPath, $"looking up its Explorer entry: {lookupError}");
            return false;
        }

        // Two Windows users may share this name on one machine: theirs
        // stays theirs.
        var id = ChooseId(existing, wantedId, providerName, sid);
        if (id == null)
        {
            Warn("register", rootPath,
                $"Explorer already has it under '{existing}', which is another " +
                "program's, so it is left alone");
            return false;
        }

        var info = new SyncRootShellInfo(id, rootPath, DisplayNameFor(rootPath),
            providerId, version);
        if (!Bounded(() => reg.Register(info), out var error))
        {
            Warn("register", rootPath, error!);
            return false;
        }

        NotifyExplorer(rootPath);
        // Once per process and id: the host re-asserts every minute and every
        // new engine announces itself, so unconditional logging would say the
        // same thing all day.
        if (Said.TryAdd(id, 0))
        {
            FloSyncLog.WriteInfo(
                $"[FloSync] {rootPath} is registered with Explorer as {id}" +
                $"{(existing == null ? "" : " (it was already)")}: status icons on.");
        }
        return true;
    }

    /// <summary>How long to wait for a shell call before giving up on it.</summary>
    public static TimeSpan CallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Run a shell call on a background thread with a deadline.
    /// </summary>
    internal static bool Bounded(Action action, out string? error)
    {
        string? err = null;
        // A timed-out worker is abandoned, not stopped. It stays blocked in the call as a
        // background thread, so it does not keep the process alive, but it may still finish later.
        var worker = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                err = $"{ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message.Trim()}";
            }
        })
        { IsBackground = true, Name = "FloSync Explorer registration" };

        worker.Start();
        // After a timeout, the shell call's own error, if it arrives later, is lost; the caller
        // only sees the timeout message.
        if (!worker.Join(CallTimeout))
        {
            error = $"Windows did not answer within {CallTimeout.TotalSeconds:0} s";
            return false;
        }
        error = err;
        return err == null;
    }

    /// <summary>One notification for a batch of changed items.</summary>
    public static void NotifyItems(IReadOnlyCollection<string> fullPaths, int max = 200)
    {
        if (Registrar == null || fullPaths.Count == 0)
        {
            return;
        }
        try
        {
            // Each path gets its own notification only up to max. Above that, the notifications go
            // to distinct parent folders, also capped at max, so a huge batch cannot flood the
            // shell.
            if (fullPaths.Count <= max)
            {
                foreach (var p in fullPaths)
                {
                    SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait,
                        p.TrimEnd('\\'), null);
                }
            }
            else
            {
                // Too many to name one by one: the parent folders stand in for
                // them, which still makes Explorer re-read every icon below there.
                foreach (var dir in fullPaths.Select(p => Path.GetDirectoryName(p.TrimEnd('\\')))
                             .Where(d => !string.IsNullOrEmpty(d))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .Take(max))
                {
                    SHChangeNotify(ShcneUpdateDir, ShcnfPathW | ShcnfFlushNoWait, dir, null);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Tell Explorer a root's contents have changed.</summary>
    public static void NotifyExplorer(string rootPath)
    {
        try
        {
            // A drive root loses its backslash here as well ("D:\" becomes "D:"), which
            // SHChangeNotify receives as given.
            var full = rootPath.TrimEnd('\\');
            SHChangeNotify(ShcneUpdateDir, ShcnfPathW | ShcnfFlushNoWait, full, null);
            // The root is sent both as a directory and as an item: the directory notification
            // refreshes what is inside it, and the item notification refreshes the root's own icon
            // in its parent's view.
            SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait, full, null);

            // And the parent folder, as a directory change.
            var parent = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(parent))
            {
                SHChangeNotify(ShcneUpdateDir, ShcnfPathW | ShcnfFlushNoWait, parent, null);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Undo TryRegister, for our roots only.
    /// </summary>
    internal static bool TryUnregister(string rootPath, string providerName)
    {
        var reg = Registrar;
        if (reg == null)
        {
            return false;
        }
        var sid = CurrentUserSid();
        if (sid == null)
        {
            return false;
        }

        string? existing = null;
        // Bounded for the same reason as TryRegister.
        if (!Bounded(() => existing = reg.FindId(rootPath), out _)
            || !IsOurs(existing, providerName, sid))
        {
            return false;
        }
        if (!Bounded(() => reg.Unregister(existing), out var error))
        {
            Warn("unregister", rootPath, error!);
            return false;
        }
        // Forgetting the id lets a later registration log its "registered" line again.
        Said.TryRemove(existing, out _);
        NotifyExplorer(rootPath);
        FloSyncLog.WriteInfo($"[FloSync] {rootPath}: Explorer registration {existing} removed.");
        return true;
    }

    /// <summary>
    /// Every shell failure named exactly once.
    /// </summary>
    /// <summary>
    /// Failures announce themselves too, or the icons' silence just looks right.
    /// </summary>
    private static void Warn(string what, string rootPath, string why)
    {
        var message = $"[FloSync] Explorer {what} of {rootPath} failed ({why ?? "unknown"}); " +
                      "the folder stays registered with the file system only, without status icons.";
        // The key includes the reason, so the same root failing for a new reason is logged again.
        // The same failure is logged only once per process, and the set is never cleared.
        if (Said.TryAdd($"warn|{what}|{rootPath}|{why}", 0))
        {
            FloSyncLog.WriteWarn(message);
        }
    }

    /// <summary>Ids whose Explorer registration this process has announced.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> Said =
        new(StringComparer.OrdinalIgnoreCase);

    #endregion OS_SYNCROOT
}
