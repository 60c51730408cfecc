/*
 * Decides, for each area of a site, whether its data lives under the general root or the system
 * root, and turns general-relative paths into the actual path to read, write or list. Decide works
 * out an area's place from the native state, the area's stage file and its manifest. Look caches
 * that result for 30 seconds, and Refresh drops the cache. ReadPath, WritePath and
 * ExistingDirectories all go through the same cache, and any I/O error makes an area count as
 * general.
 */
using System.IO;

namespace Syderio.Modules.FloSync.Services;

public sealed class SyderioDataLocations
{
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Holds each area's decision with the clock time it was made; an entry is overwritten when it
    /// is recomputed, and Refresh empties the whole cache.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<SyderioArea, (SyderioAreaPlace Place, bool Moving, DateTime At)> _cache = new();
    private readonly Func<DateTime> _clock;
    private readonly Func<bool> _reportsLinked;

    /// <summary>
    /// Process-wide default for whether reports are sent to the server from this machine; it is
    /// consulted only when the constructor gets no reportsLinked delegate.
    /// </summary>
    private static volatile bool _reportsSentToServerHere;
    public static bool ReportsSentToServerHere
    {
        get => _reportsSentToServerHere;
        set => _reportsSentToServerHere = value;
    }

    public SyderioDataLocations(string siteRoot, Func<DateTime>? clock = null, Func<bool>? reportsLinked = null)
    {
        SiteRoot = (siteRoot ?? "").Trim().TrimEnd('\\');
        GeneralRoot = SyderioSystemLayout.GeneralRoot(SiteRoot);
        SystemRoot = SyderioSystemLayout.SystemRoot(SiteRoot);
        _clock = clock ?? (() => DateTime.UtcNow);
        _reportsLinked = reportsLinked ?? (() => ReportsSentToServerHere);
    }

    /// <summary>
    /// Only the Reports area can count as moved without its manifest files being present locally,
    /// and only while reports are linked.
    /// </summary>
    internal static bool SentOnly(SyderioArea a) => a == SyderioArea.Reports;

    public string SiteRoot { get; }
    public string GeneralRoot { get; }
    public string SystemRoot { get; }

    public static SyderioDataLocations? ForDataFolder(string? dataFolder)
    {
        var root = SiteRootOf(dataFolder);
        return root == null ? null : new SyderioDataLocations(root);
    }

    public static string? SiteRootOf(string? dataFolder)
    {
        if (string.IsNullOrWhiteSpace(dataFolder)) return null;
        // Forward slashes become backslashes and trailing separators are cut, so both spellings of
        // the same folder match a root's general folder; the matching root is returned, not the
        // data folder.
        var d = dataFolder.Trim().Replace('/', '\\').TrimEnd('\\');
        foreach (var root in new[] { CompanyDrive.Current.DesktopRoot, CompanyDrive.Current.ServerRoot })
            if (string.Equals(d, SyderioSystemLayout.GeneralRoot(root), StringComparison.OrdinalIgnoreCase)) return root;
        return null;
    }

    public bool IsNative
    {
        get
        {
            try
            {
                // A site is native when the general root is missing but the system root exists, or
                // when the system root carries the native marker; any error means not native.
                return (!Directory.Exists(GeneralRoot) && Directory.Exists(SystemRoot))
                    || SyderioAreaFiles.HasNativeMarker(SystemRoot);
            }
            catch { return false; }
        }
    }

    public void Refresh() => _cache.Clear();

    public SyderioAreaPlace PlaceOf(SyderioArea a) => Look(a).Place;

    public bool IsMoving(SyderioArea a) => Look(a).Moving;

    private (SyderioAreaPlace Place, bool Moving, DateTime At) Look(SyderioArea a)
    {
        var now = _clock();
        // A cached entry is reused only while it is under 30 seconds old and not in the future:
        // one made at 10:00:00 serves until just before 10:00:30, and a clock that goes backwards
        // forces a fresh decision.
        if (_cache.TryGetValue(a, out var hit) && now >= hit.At && now - hit.At < CacheFor) return hit;
        var fresh = Decide(a, now);
        _cache[a] = fresh;
        return fresh;
    }

    private (SyderioAreaPlace Place, bool Moving, DateTime At) Decide(SyderioArea a, DateTime now)
    {
        try
        {
            if (IsNative) return (SyderioAreaPlace.System, false, now);
            if (!Directory.Exists(SystemRoot)) return (SyderioAreaPlace.General, false, now);

            var state = SyderioAreaFiles.ReadState(SystemRoot, a);
            if (state.Stage == SyderioAreaStage.Moving) return (SyderioAreaPlace.General, true, now);

            // && binds tighter than ||, so Reports counts as moved whenever it is linked even with
            // an incomplete manifest; every other area needs all of its manifest files present.
            if (state.Stage == SyderioAreaStage.Moved && (SentOnly(a) && ReportsLinked() || ManifestHere(state)))
                return (SyderioAreaPlace.System, false, now);

            return (SyderioAreaPlace.General, false, now);
        }
        catch { return (SyderioAreaPlace.General, false, now); }
    }

    private bool ReportsLinked() { try { return _reportsLinked(); } catch { return false; } }

    private bool ManifestHere(SyderioAreaStatus state)
    {
        foreach (var f in state.Manifest)
        {
            var name = Path.GetFileName(f.Path);
            // Ignored names and per-computer control files are skipped, so their absence never
            // keeps an area general.
            if (SyderioSystemFolder.IsIgnoredName(name)) continue;
            if (SyderioPerComputerFiles.IsPerComputerControlPath(f.Path)) continue;
            if (!File.Exists(Path.Combine(SystemRoot, f.Path))) return false;
        }
        return true;
    }

    public string GeneralPath(string generalRelative)
    {
        var clean = SyderioSystemLayout.CleanRelative(generalRelative)
            ?? throw new ArgumentException("not a safe relative path", nameof(generalRelative));
        return clean.Length == 0 ? GeneralRoot : Path.Combine(GeneralRoot, clean);
    }

    public string? SystemPath(string generalRelative)
    {
        if (!SyderioSystemLayout.TryMap(generalRelative, out _, out var systemRelative)) return null;
        return Path.Combine(SystemRoot, systemRelative);
    }

    public string ReadPath(string generalRelative)
    {
        var general = GeneralPath(generalRelative);
        if (!SyderioSystemLayout.TryMap(generalRelative, out var area, out var rel)) return general;
        var sys = Path.Combine(SystemRoot, rel);
        var look = Look(area);
        var place = look.Place;
        // During a move the general copy wins, and the system copy is used only when the general
        // one does not exist.
        if (look.Moving)
            return (!Exists(general) && SystemExists(sys)) ? sys : general;
        if (SystemExists(sys)) return sys;
        if (Exists(general)) return general;
        // When neither copy exists, the area's place picks where the file will be looked for.
        return place != SyderioAreaPlace.System ? general : sys;
    }

    public string WritePath(string generalRelative)
    {
        var general = GeneralPath(generalRelative);
        if (!SyderioSystemLayout.TryMap(generalRelative, out var area, out var rel)) return general;
        var sys = Path.Combine(SystemRoot, rel);
        var look = Look(area);
        var place = look.Place;
        // Writes made during a move always go to the general tree, even when a system copy exists.
        if (look.Moving) return general;
        if (SystemExists(sys)) return sys;
        return place != SyderioAreaPlace.System ? general : sys;
    }

    public IReadOnlyList<string> ExistingDirectories(string generalRelative)
    {
        var found = new List<string>();
        var general = GeneralPath(generalRelative);
        if (SyderioSystemLayout.TryMap(generalRelative, out var area, out var rel) && !IsMoving(area))
        {
            var sys = Path.Combine(SystemRoot, rel);
            try
            {
                // A system directory is listed first, and only when it holds content or the area
                // is placed on the system root; the general directory follows, skipped if it is
                // already in the list (compared case-insensitively).
                if (SystemExists(sys) || (PlaceOf(area) == SyderioAreaPlace.System && Exists(sys)))
                    if (Directory.Exists(sys)) found.Add(sys);
            }
            catch { }
        }
        try { if (Directory.Exists(general) && !found.Contains(general, StringComparer.OrdinalIgnoreCase)) found.Add(general); } catch { }
        return found;
    }

    private bool SystemExists(string p)
    {
        // The system root's own top-level folders never count as existing, so a bare folder
        // skeleton does not make a path look moved.
        var t = p.TrimEnd('\\');
        foreach (var name in SyderioSystemLayout.RootNames)
            if (string.Equals(t, Path.Combine(SystemRoot, name), StringComparison.OrdinalIgnoreCase)) return false;
        return Exists(p);
    }

    private static bool Exists(string p) { try { return File.Exists(p) || Directory.Exists(p); } catch { return false; } }
}
