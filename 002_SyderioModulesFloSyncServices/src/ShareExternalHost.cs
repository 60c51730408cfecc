namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// This PC's half of sharing outside the company: what the share card works with (the cloud,
/// the stored tokens, who asks, the drive and the disk), the notices when a visitor files an
/// upload, and the Explorer entry, which stands only while this PC may share.
/// </summary>
public sealed class ShareExternalHost : IShareContext, IDisposable
{
    /// <summary>How often the host looks for new uploads and whether sharing is possible.</summary>
    public static readonly TimeSpan NoticeEvery = TimeSpan.FromMinutes(1);

    private readonly Func<ShareActor> _actor;
    private readonly Func<IReadOnlyList<string>> _companyFolders;
    private readonly Func<IReadOnlyList<string>> _personalStorage;
    private readonly Action<string> _openCard;
    private readonly Action<ShareNotice> _notice;
    private readonly Action<bool> _explorerEntry;
    private readonly Action<string> _log;
    private readonly Func<string?>? _thisPcName;
    private readonly ShareNotices _notices;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool? _entryShown;
    private int _ticking;

    public ShareExternalHost(IShareCloud cloud, IShareTokenStore tokens, IShareNoticeMark mark,
        Func<ShareActor> actor, Func<IReadOnlyList<string>> companyFolders, Func<IReadOnlyList<string>> personalStorage,
        Action<string> openCard, Action<ShareNotice> notice, Action<bool> explorerEntry, Action<string> log,
        Func<string?>? thisPcName = null)
    {
        Cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        Tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _notices = new ShareNotices(cloud, mark);
        _actor = actor;
        _companyFolders = companyFolders;
        _personalStorage = personalStorage;
        _openCard = openCard;
        _notice = notice;
        _explorerEntry = explorerEntry;
        _log = log;
        _thisPcName = thisPcName;
    }

    public IShareCloud Cloud { get; }
    public IShareTokenStore Tokens { get; }

    /// <summary>Who asks right now; signed out when that cannot be told.</summary>
    public ShareActor Actor()
    {
        try { return _actor() ?? ShareActor.SignedOut; }
        catch { return ShareActor.SignedOut; }
    }

    /// <summary>This PC may share: someone is signed in and the company is known.</summary>
    public bool MayShareNow
    {
        get
        {
            var a = Actor();
            return a.SignedIn && a.CompanyKnown;
        }
    }

    public char DriveLetter => CompanyDrive.Current.Letter;

    public IReadOnlyList<string> CompanyFoldersHere()
    {
        try { return _companyFolders() ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> PersonalStorageHere()
    {
        try { return _personalStorage() ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>What the disk says about a path: whether it is there, a folder, hidden or system, and whether a link lies on the way to it.</summary>
    public SharePathFacts Probe(string fullPath)
    {
        try
        {
            var full = Path.GetFullPath(fullPath).TrimEnd('\\');
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (!info.Exists) return SharePathFacts.NotThere;
            var hidden = (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            var link = false;
            for (FileSystemInfo? step = info; step is not null; step = step is FileInfo f ? f.Directory : ((DirectoryInfo)step).Parent)
            {
                // The drive's root is no link on the way.
                if (step is DirectoryInfo d && d.Parent is null) break;
                if ((step.Attributes & FileAttributes.ReparsePoint) != 0) { link = true; break; }
            }
            return new SharePathFacts(true, info is DirectoryInfo, hidden, link);
        }
        catch
        {
            return SharePathFacts.NotThere;
        }
    }

    public DateTime UtcNow => DateTime.UtcNow;

    public string ThisPcName()
    {
        string? name = null;
        try { name = _thisPcName?.Invoke(); } catch { }
        return string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name!;
    }

    public void Log(string line)
    {
        try { _log(line); } catch { }
    }

    /// <summary>Opens the share card for a path.</summary>
    public void Open(string fullPath)
    {
        try { _openCard(fullPath); } catch (Exception ex) { Log("[Share] the share card could not open: " + ex.Message); }
    }

    /// <summary>Starts looking for uploads and keeping the Explorer entry in step, at once and then every minute.</summary>
    public void Start()
    {
        lock (_gate) _timer ??= new Timer(_ => Tick(), null, TimeSpan.Zero, NoticeEvery);
    }

    /// <summary>One look: the Explorer entry follows whether this PC may share, and new uploads are told once each.</summary>
    public void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var may = MayShareNow;
            if (_entryShown != may)
            {
                try { _explorerEntry(may); _entryShown = may; }
                catch (Exception ex) { Log("[Share] the Explorer entry could not be " + (may ? "added" : "removed") + ": " + ex.Message); }
            }
            if (!may) return;
            foreach (var n in _notices.Tick())
            {
                try { _notice(n); } catch { }
            }
        }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>The company folders this PC keeps in their own place outside the drive.</summary>
    public static IReadOnlyList<string> CompanyFoldersOf(FloSyncService? service)
    {
        if (service is null) return Array.Empty<string>();
        var me = service.MyDeviceId;
        return FloSyncLinkedFolders.LinkedOn(service.AllCompanyFolders(), me)
            .Select(f => f.LocalPathFor(me!))
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => p!)
            .ToList();
    }

    /// <summary>This person's own cloud storage folders on this PC, which are never shared from here.</summary>
    public static IReadOnlyList<string> PersonalStorageOfThisPc()
    {
        var (links, _) = PersonalLinkStore.Read(Path.Combine(PersonalStorageService.DefaultFolder, "links.json"));
        return links.Select(l => l.LocalPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
