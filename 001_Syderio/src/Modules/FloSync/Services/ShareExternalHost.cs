using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// This PC's half of Share external with FloDrive: what the share check and the card need
    /// (cloud, tokens, who is acting, the drive, the company and personal folders here, the disk),
    /// and, once started, a background check that opens the card for Explorer's share requests,
    /// turns new uploads into notices and keeps the Explorer entry in step with the company's rules.
    /// </summary>
    public sealed class ShareExternalHost : IShareContext, IDisposable
    {
        private static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(2);
        // The notices and the company's rules are read every 30th request check, once a minute.
        private const int RulesEveryTicks = 30;

        private readonly Func<ShareActor> _actor;
        private readonly Func<IReadOnlyList<string>> _companyFolders;
        private readonly Func<IReadOnlyList<string>> _personalStorage;
        private readonly Action<string> _openCard;
        private readonly Action<ShareNotice> _notice;
        private readonly Func<bool, bool> _explorerEntry;
        private readonly Action<string> _log;
        private readonly Func<string?>? _thisPcName;
        private readonly ShareNotices _notices;
        private readonly object _tickGate = new();
        private Timer? _timer;
        private int _ticks;
        private bool? _explorerWanted;
        private volatile ShareSettings? _settings;

        public ShareExternalHost(
            IShareCloud cloud,
            IShareTokenStore tokens,
            IShareNoticeMark noticeMark,
            Func<ShareActor> actor,
            Func<IReadOnlyList<string>> companyFolders,
            Func<IReadOnlyList<string>> personalStorage,
            Action<string> openCard,
            Action<ShareNotice> notice,
            Func<bool, bool> explorerEntry,
            Action<string> log,
            Func<string?>? thisPcName = null)
        {
            Cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
            Tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
            _notices = new ShareNotices(cloud, noticeMark);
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
        public ShareActor Actor() => _actor();
        public char DriveLetter => CompanyDrive.Current.Letter;
        public IReadOnlyList<string> CompanyFoldersHere() => _companyFolders();
        public IReadOnlyList<string> PersonalStorageHere() => _personalStorage();
        public DateTime UtcNow => DateTime.UtcNow;
        public string ThisPcName() => _thisPcName?.Invoke() is { Length: > 0 } name ? name : Environment.MachineName;
        public void Log(string line) => _log(line);

        /// <summary>
        /// True = sharing should act (switched on, and this person may share), false = it should
        /// fall silent, null = nobody signed in or the rules were not read yet.
        /// </summary>
        public bool? MayShareNow
        {
            get
            {
                var actor = _actor();
                var settings = _settings;
                if (!actor.SignedIn || settings == null) return null;
                return settings.SharingEnabled && (settings.EveryoneMayShare || actor.IsManager);
            }
        }

        /// <summary>Exists, folder, hidden or system, and whether a link stands on the way to it.</summary>
        public SharePathFacts Probe(string fullPath)
        {
            try
            {
                string full = Path.GetFullPath(fullPath).TrimEnd('\\');
                bool isFolder = Directory.Exists(full);
                if (!isFolder && !File.Exists(full)) return SharePathFacts.NotThere;
                var attributes = File.GetAttributes(full);
                bool hidden = (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                bool link = false;
                for (var item = new DirectoryInfo(full); item != null && item.Parent != null; item = item.Parent)
                    if ((File.GetAttributes(item.FullName) & FileAttributes.ReparsePoint) != 0) { link = true; break; }
                return new SharePathFacts(true, isFolder, hidden, link);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return SharePathFacts.NotThere;
            }
        }

        /// <summary>The company folders kept on this PC under the server root, outside the drive.</summary>
        public static IReadOnlyList<string> CompanyFoldersOf(FloSyncService? floSync)
        {
            if (floSync == null) return Array.Empty<string>();
            try
            {
                string root = CompanyDrive.Current.ServerRoot;
                return floSync.AllCompanyFolders()
                    .Select(f => Path.Combine(root, f.RelativePath.TrimStart('\\')))
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>This person's own cloud storage folders on this PC (OneDrive, Dropbox, Google Drive).</summary>
        public static IReadOnlyList<string> PersonalStorageOfThisPc()
        {
            var folders = new List<string>();
            foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
                if (Environment.GetEnvironmentVariable(name) is { Length: > 0 } value) folders.Add(value);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var name in new[] { "Dropbox", "Google Drive", "My Drive" })
                folders.Add(Path.Combine(profile, name));
            return folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Starts the background check; the first pass runs at once.</summary>
        public void Start()
        {
            _timer ??= new Timer(_ => Tick(), null, TimeSpan.Zero, RequestInterval);
        }

        private void Tick()
        {
            if (!Monitor.TryEnter(_tickGate)) return;
            try
            {
                foreach (string path in ShareRequestChannel.TakeRequests())
                    _openCard(path);
                if (_ticks++ % RulesEveryTicks != 0) return;
                if (!_actor().SignedIn) return;
                var read = Cloud.ReadSettings();
                if (read.Ok && read.Value != null) _settings = read.Value;
                bool wanted = MayShareNow == true;
                if (_explorerWanted != wanted && _explorerEntry(wanted)) _explorerWanted = wanted;
                if (wanted)
                    foreach (var notice in _notices.Tick())
                        _notice(notice);
            }
            catch (Exception ex)
            {
                _log("[Share] background check failed: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_tickGate);
            }
        }

        public void Dispose()
        {
            var timer = Interlocked.Exchange(ref _timer, null);
            timer?.Dispose();
        }
    }
}
