using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where the old sync setups on this PC - OneDrive, Dropbox, Google Drive and any
/// registered cloud provider - keep their roots, and which programs are running.
/// Every probe can be replaced, so tests never read the machine.
/// </summary>
public sealed class OldToolSources
{
    /// <summary>
    /// Provider name and root of every sync root registered under
    /// <c>Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager</c>, in the machine
    /// and the user hive. The provider is the key's part before the first <c>!</c>.
    /// </summary>
    public Func<IReadOnlyList<(string Provider, string Root)>> SyncRoots { get; init; } =
        () => Array.Empty<(string, string)>();

    /// <summary>OneDrive's own record of its roots: its environment variables and each account's <c>UserFolder</c>.</summary>
    public Func<IReadOnlyList<string>> OneDriveRoots { get; init; } = () => Array.Empty<string>();

    /// <summary>Dropbox's own record of its roots - its <c>info.json</c> account file.</summary>
    public Func<IReadOnlyList<string>> DropboxRoots { get; init; } = () => Array.Empty<string>();

    /// <summary>Google Drive's volumes and the profile's My Drive folder, no live client needed.</summary>
    public Func<IReadOnlyList<string>> GoogleDriveRoots { get; init; } = () => Array.Empty<string>();

    /// <summary>Names of the processes running right now.</summary>
    public Func<IReadOnlyList<string>> RunningPrograms { get; init; } = () => Array.Empty<string>();

    /// <summary>True for an existing directory that is not a reparse point.</summary>
    public Func<string, bool> IsRealDirectory { get; init; } = d =>
    {
        // A reparse point named like a marker does not count, so a linked marker folder is not
        // taken as a real share.
        try { return Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0; }
        catch { return false; }
    };

    /// <summary>
    /// Shared instance whose probes read the live machine; IsRealDirectory keeps its default.
    /// </summary>
    public static OldToolSources Real { get; } = new()
    {
        SyncRoots = RealSyncRoots,
        OneDriveRoots = RealOneDriveRoots,
        DropboxRoots = RealDropboxRoots,
        GoogleDriveRoots = RealGoogleDriveRoots,
        RunningPrograms = RealRunningPrograms,
    };

    private static IReadOnlyList<(string, string)> RealSyncRoots()
    {
        var list = new List<(string, string)>();
        // Both hives are read; a failure in one skips that hive only, so the other's roots still
        // count.
        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            try
            {
                using var mgr = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager");
                if (mgr == null) continue;
                foreach (var key in mgr.GetSubKeyNames())
                {
                    // A key without '!' yields the whole key name as the provider.
                    var provider = key.Split('!')[0];
                    // Our own sync roots are not another sync tool's find.
                    if (provider.StartsWith("FloSync", StringComparison.OrdinalIgnoreCase)) continue;
                    using var k = mgr.OpenSubKey(key);
                    using var user = k?.OpenSubKey("UserSyncRoots");
                    if (user == null) continue;
                    foreach (var v in user.GetValueNames())
                        if (user.GetValue(v) is string s && s.Length > 2)
                            list.Add((provider, s.TrimEnd('\\')));
                }
            }
            catch { /* unreadable keys are skipped */ }
        return list;
    }

    private static IReadOnlyList<string> RealOneDriveRoots()
    {
        var list = new List<string>();
        foreach (var v in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var env = Environment.GetEnvironmentVariable(v);
            if (env != null && env.Length > 2) list.Add(env.TrimEnd('\\'));
        }
        try { // every signed-in account's own, authoritative folder
            using var acc = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (acc != null) foreach (var a in acc.GetSubKeyNames())
                using (var k = acc.OpenSubKey(a))
                    if (k?.GetValue("UserFolder") as string is { Length: > 2 } f) list.Add(f.TrimEnd('\\'));
        }
        catch { }
        // Environment variables and account folders often name the same root, so duplicates are
        // dropped ignoring case.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IReadOnlyList<string> RealDropboxRoots()
    {
        var list = new List<string>();
        foreach (var data in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) })
            try
            {
                var info = Path.Combine(data, "Dropbox", "info.json");
                if (!File.Exists(info)) continue;
                // Each top-level property is an account; only a string "path" longer than two
                // characters is taken.
                if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(info)) is System.Text.Json.Nodes.JsonObject o)
                    foreach (var acct in o)
                        if (acct.Value?["path"]?.GetValue<string>() is { Length: > 2 } p)
                            list.Add(p.TrimEnd('\\'));
            }
            catch { }
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IReadOnlyList<string> RealGoogleDriveRoots()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                if (d.DriveType == DriveType.Fixed && d.IsReady
                    && string.Equals(d.VolumeLabel, "Google Drive", StringComparison.OrdinalIgnoreCase))
                    list.Add(d.RootDirectory.FullName.TrimEnd('\\'));
        }
        catch { }

        // A "My Drive" folder in the user profile counts as Google Drive too.
        try
        {
            var myDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "My Drive");
            // Added without trimming a trailing backslash; Inside trims both sides anyway.
            if (Directory.Exists(myDrive)) list.Add(myDrive);
        }
        catch { }
        return list;
    }

    private static IReadOnlyList<string> RealRunningPrograms()
    {
        try
        {
            return System.Diagnostics.Process.GetProcesses()
                .Select(p => { try { return p.ProcessName; } catch { return ""; } })
                .Where(n => n.Length > 0).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}

/// <summary>
/// Old sync tool discovery - markers in the folder and its parents, the roots each
/// client records, registered sync roots and running processes. Every probe is
/// independent and the whole thing swallows what the machine refuses to say: on a
/// fresh install most probes find nothing, and "nothing" is a finding, not an error.
/// Our own sync roots aren't other tools and aren't reported as such.
/// </summary>
public static class OldToolProbe
{
    /// <summary>Client process name -> the kind of tool it is, and its display name.</summary>
    private static readonly (string Process, OldToolKind Kind, string Name)[] Clients =
    {
        ("OneDrive", OldToolKind.OneDrive, "OneDrive"),
        ("Dropbox", OldToolKind.Dropbox, "Dropbox"),
        ("GoogleDriveFS", OldToolKind.GoogleDrive, "Google Drive"),
        ("rslsync", OldToolKind.Resilio, "Resilio Sync"),
        ("Resilio Sync", OldToolKind.Resilio, "Resilio Sync"),
    };

    /// <summary>Equal root or inside it, case-insensitively — never a sibling that merely shares the start.</summary>
    private static bool Inside(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        // Both sides get one trailing backslash, so C:\Data\Box is not counted inside C:\Data\B,
        // yet C:\Data\B itself and C:\Data\B\x are.
        var p = path.TrimEnd('\\') + '\\';
        var r = root.TrimEnd('\\') + '\\';
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Finds what is actually on this machine. Default sources read this machine.</summary>
    public static IReadOnlyList<OldToolFinding> Look(string folder, OldToolSources? sources = null)
    {
        var found = new List<OldToolFinding>();
        var src = sources ?? OldToolSources.Real;
        string clean;
        // An unresolvable folder gives an empty list rather than an error; a trailing backslash is
        // dropped so roots compare evenly.
        try { clean = Path.GetFullPath(folder).TrimEnd('\\'); }
        catch { return found; }

        HashSet<string> running;
        // If listing processes fails, every finding is reported as not running instead of aborting
        // the look.
        try { running = new(src.RunningPrograms(), StringComparer.OrdinalIgnoreCase); }
        catch { running = new(StringComparer.OrdinalIgnoreCase); }
        // A kind counts as live when any of its client processes is running, e.g. either rslsync
        // or Resilio Sync for Resilio; kinds with no client entry are never live.
        bool Live(OldToolKind k) => Clients.Any(c => c.Kind == k && running.Contains(c.Process));

        // 1) Resilio Sync and Syncthing markers in the folder or up to eleven of its parents.
        try
        {
            var d = clean;
            // Walks at most twelve levels, the folder and eleven parents; GetDirectoryName returns
            // null at a drive root, which ends the walk early.
            for (int i = 0; i < 12 && !string.IsNullOrEmpty(d); i++, d = Path.GetDirectoryName(d))
            {
                if (src.IsRealDirectory(Path.Combine(d, MyCopyResilio.MarkerFolder))
                    && MyCopyResilio.IsShare(d))
                    Add(OldToolKind.Resilio, "Resilio Sync", d, "the folder is a Resilio share");
                if (src.IsRealDirectory(Path.Combine(d, ".stfolder")))
                    Add(OldToolKind.OtherSyncTool, "another Syncthing", d, "the folder has a Syncthing marker");
            }
        }
        catch { }

        // 2) OneDrive — every place it records an account root.
        try
        {
            foreach (var root in src.OneDriveRoots())
                if (Inside(clean, root))
                    Add(OldToolKind.OneDrive, "OneDrive", root, "the folder is inside OneDrive");
        }
        catch { }

        // 3) Dropbox - its own account file.
        try
        {
            foreach (var root in src.DropboxRoots())
                if (Inside(clean, root))
                    Add(OldToolKind.Dropbox, "Dropbox", root, "the folder is inside Dropbox");
        }
        catch { }

        // 4) Google Drive - its named volumes, live or not.
        try
        {
            foreach (var root in src.GoogleDriveRoots())
                if (Inside(clean, root))
                    Add(OldToolKind.GoogleDrive, "Google Drive", root, "the folder is inside Google Drive");
        }
        catch { }

        // 5) Everything else that claims the folder — any registered sync root counts,
        //    whichever provider it names.
        try
        {
            foreach (var (provider, root) in src.SyncRoots())
            {
                if (!Inside(clean, root)) continue;
                var kind = KindOfProvider(provider);
                // Only unknown providers pass their own name; known kinds get their fixed name
                // from NameOfKind and the empty string is ignored.
                Add(kind, kind == OldToolKind.OtherCloudFiles ? provider : "", root,
                    $"Windows lists the folder as a sync folder of {provider}");
            }
        }
        catch { }

        return found;

        void Add(OldToolKind k, string name, string root, string detail)
        {
            // A root reported by both a client's own record and the registry keeps only the first
            // finding, so the earlier probes win and their display names stick.
            if (found.Any(f => f.Kind == k && string.Equals(f.Root, root, StringComparison.OrdinalIgnoreCase))) return;
            found.Add(new OldToolFinding(k, NameOfKind(k, name), root, Live(k), detail));
        }
    }

    private static OldToolKind KindOfProvider(string provider)
    {
        if (provider.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return OldToolKind.OneDrive;
        if (provider.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) return OldToolKind.Dropbox;
        // Any provider beginning with Google counts as Google Drive, which already covers
        // GoogleDrive.
        if (provider.StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase)
            || provider.StartsWith("Google", StringComparison.OrdinalIgnoreCase)) return OldToolKind.GoogleDrive;
        return OldToolKind.OtherCloudFiles;
    }

    private static string NameOfKind(OldToolKind k, string fallback) => k switch
    {
        OldToolKind.OneDrive => "OneDrive",
        OldToolKind.Dropbox => "Dropbox",
        OldToolKind.GoogleDrive => "Google Drive",
        OldToolKind.Resilio => "Resilio Sync",
        _ => string.IsNullOrWhiteSpace(fallback) ? "another sync tool" : fallback,
    };

    /// <summary>Resilio Sync's first finding among the rest, or none.</summary>
    public static OldToolFinding? ResilioOf(IReadOnlyList<OldToolFinding> found)
        => found.FirstOrDefault(f => f.Kind == OldToolKind.Resilio);

    /// <summary>Every finding that is not Resilio Sync.</summary>
    public static IReadOnlyList<OldToolFinding> Others(IReadOnlyList<OldToolFinding> found)
        => found.Where(f => f.Kind != OldToolKind.Resilio).ToList();
}
