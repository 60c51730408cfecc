using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Drawing;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Views;
using System.IO;
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The FloSync tray icon: what is happening, and how to open FloSync.
    ///
    /// The icon carries the state; the tooltip gives it in words. When the host
    /// already has a notify icon, FloSync's entries go on that icon's menu
    /// instead of a second icon appearing.
    /// </summary>
    public sealed class FloSyncTrayController : IDisposable, IFloSyncTraySwitches
    {
        /// <summary>
        /// Whose name the tooltip and the balloons carry.
        /// </summary>
        readonly FloSyncTrayBranding _branding;

        /// <summary>
        /// When given, this controller adds to IT and never disposes it.
        /// </summary>
        readonly NotifyIcon? _shared;
        /// <summary>
        /// Set only when a shared icon is joined; Dispose puts it back on the host's icon, and
        /// stays null when FloSync drew its own.
        /// </summary>
        System.Drawing.Icon? _sharedOriginalIcon;

        /// <summary>
        /// Cancelled once, in Dispose; every poll loop's token is linked to it.
        /// </summary>
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// One entry per state, null included, so a state whose icon failed to load is not retried
        /// on every poll. Dispose disposes them all.
        /// </summary>
        readonly Dictionary<FloSyncTrayState, System.Drawing.Icon?> _icons = new Dictionary<FloSyncTrayState, System.Drawing.Icon?>();
        /// <summary>
        /// Exactly the items put on the host's menu, so Dispose removes these and nothing of the
        /// host's.
        /// </summary>
        readonly List<ToolStripItem> _addedToShared = new List<ToolStripItem>();

        readonly FloSyncService _service;
        readonly Action _openFloSync;
        readonly string? _settingsPath;
        readonly Dispatcher _ui;
        readonly FloSyncPopupPlanner _planner;

        NotifyIcon? _icon;
        ToolStripMenuItem? _popupsItem;
        ToolStripMenuItem? _pauseItem;
        ToolStripMenuItem? _resumeItem;
        FloSyncTraySettings _settings;
        /// <summary>
        /// Null while no loop runs; StartLoop and StopLoop use it to keep at most one loop going.
        /// </summary>
        CancellationTokenSource? _loopCts;
        /// <summary>
        /// Written by the session-switch handler and read on the poll thread, hence volatile.
        /// </summary>
        volatile bool _locked;
        bool _disposed;

        /// <summary>How often the state is looked at.</summary>
        public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How often it is looked at when there is nothing to watch — on battery
        /// and while the session is locked.
        /// </summary>
        public static readonly TimeSpan PollEveryQuiet = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The interval the poll loop waits between looks: the quiet one on
        /// battery or while the session is locked.
        /// </summary>
        public static TimeSpan PollInterval(bool onBattery, bool locked)
        {
            // Either condition alone is enough for the quiet interval: (true, false), (false,
            // true) and (true, true) all give 60 seconds.
            if (!onBattery && !locked) return PollEvery;
            return PollEveryQuiet;
        }

        /// <summary>Raised after the settings were applied.</summary>
        public event Action? SettingsChanged;

        public FloSyncTrayController(FloSyncService service, Action openFloSync, string? settingsPath = null)
            : this(service, openFloSync, FloSyncTrayBranding.Prilebex, null, settingsPath)
        {
        }

        /// <summary>
        /// <paramref name="branding"/> says whose tray this is, for the tooltip
        /// and the balloons. <paramref name="sharedIcon"/> makes this controller
        /// an extension of a notify icon somebody else owns instead of a tray of
        /// its own; no second icon appears, the FloSync entries go on that icon's
        /// menu, and dispose only takes them off again.
        /// </summary>
        public FloSyncTrayController(FloSyncService service, Action openFloSync, FloSyncTrayBranding branding,
            NotifyIcon? sharedIcon, string? settingsPath = null)
        {
            // A null branding falls back to the default rather than failing later on Apply.
            _branding = branding ?? FloSyncTrayBranding.Prilebex;
            _shared = sharedIcon;
            _service = service;
            _openFloSync = openFloSync;
            _settingsPath = settingsPath;
            // Needs a running WPF application; without one this throws at construction.
            _ui = System.Windows.Application.Current.Dispatcher;
            _settings = FloSyncTraySettingsStore.Load(settingsPath);
            // The remembered disk balloon survives a restart, so one that was
            // already shown does not appear again the moment this is built.
            _planner = new FloSyncPopupPlanner(null, _settings.DiskWarningShownUtc);
            // Unhooked again in Dispose; a failure to hook only means the locked state is never
            // seen and polling keeps the normal interval.
            try { SystemEvents.SessionSwitch += OnSessionSwitch; } catch { }
        }

        void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Other switch reasons, such as a remote connect, leave the locked flag as it was.
            if (e.Reason == SessionSwitchReason.SessionLock) _locked = true;
            else if (e.Reason == SessionSwitchReason.SessionUnlock) _locked = false;
        }

        static bool OnBattery()
        {
            // If the power status cannot be read it counts as mains power, so polling stays at the
            // normal interval.
            try { return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
            catch { return false; }
        }

        // IFloSyncTraySwitches.
        public bool ShowIcon => _settings.ShowIcon;
        public bool Popups => _settings.Popups;

        /// <summary>Applies the remembered settings. Does nothing once disposed.</summary>
        public void Start()
        {
            // Dispose is final; a late Start must not raise a new icon or loop.
            if (_disposed) return;
            Apply();
        }

        /// <summary>Hides and shows the icon in the notification area and remembers it.</summary>
        public void SetShowIcon(bool on)
        {
            _settings.ShowIcon = on;
            Save();
            Apply();
        }

        /// <summary>Turns the balloon pop-ups on or off and remembers it.</summary>
        public void SetPopups(bool on)
        {
            _settings.Popups = on;
            Save();
            Apply();
        }

        void Save()
        {
            // Only the two switches are written back, so the stored disk-balloon time is not
            // overwritten with a stale copy.
            FloSyncTraySettingsStore.Update(s => { s.ShowIcon = _settings.ShowIcon; s.Popups = _settings.Popups; }, _settingsPath);
        }

        void Apply()
        {
            // Called from menu clicks and from other threads; everything below touches WinForms
            // objects and must run on the dispatcher.
            if (!_ui.CheckAccess())
            {
                _ui.BeginInvoke(new Action(Apply));
                return;
            }
            // Checked after the hop, since Dispose may have run while the call was queued.
            if (_disposed) return;

            if (_settings.ShowIcon || _shared != null)
            {
                EnsureIcon();
                if (_icon != null) _icon.Visible = true;
                // A shared icon is kept up to date even with "Show this icon"
                // off; the pop-up setting still gates its balloons.
                StartLoop();
            }
            else
            {
                StopLoop();
                if (_icon != null) _icon.Visible = false;
            }

            // Menu Checked is set here, not by CheckOnClick, so the menu and the stored setting
            // cannot drift apart.
            if (_popupsItem != null) _popupsItem.Checked = _settings.Popups;
            // A failing subscriber must not undo the settings already saved and applied.
            try { SettingsChanged?.Invoke(); } catch { }
        }

        void EnsureIcon()
        {
            // Built once; later calls only change visibility, so handlers are never attached
            // twice.
            if (_icon != null) return;

            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem(_branding.Apply("Open FloSync"));
            open.Click += (_, _) => SafeOpen();

            _popupsItem = new ToolStripMenuItem("Pop-ups")
            {
                CheckOnClick = false,
                Checked = _settings.Popups,
            };
            _popupsItem.Click += (_, _) => SetPopups(!_settings.Popups);

            var hide = new ToolStripMenuItem("Hide this icon");
            hide.Click += (_, _) => SetShowIcon(false);

            _pauseItem = new ToolStripMenuItem("Pause syncing");
            foreach (var choice in FloSyncTrayPauseMenu.Choices(FloSyncPauseAbility.Yes))
            {
                // Choices for Yes are taken to always carry a length; a choice without one throws
                // here.
                var length = choice.Length!.Value;
                var item = new ToolStripMenuItem(choice.Text) { Tag = length };
                item.Click += (_, _) => PauseFor(length);
                _pauseItem.DropDownItems.Add(item);
            }

            _resumeItem = new ToolStripMenuItem("Resume now");
            _resumeItem.Click += (_, _) => ResumePause();

            // A pause or resume made elsewhere brings the menu and the icon up
            // to date on the dispatcher.
            try
            {
                // Subscribed once, since EnsureIcon only gets this far the first time; the handler
                // is never removed, and BeginInvoke moves the work onto the dispatcher from
                // whatever thread raised it.
                _service.PauseSyncing.Changed += (_, _) =>
                {
                    try
                    {
                        _ui.BeginInvoke(new Action(() =>
                        {
                            UpdatePauseItems();
                            ShowPauseNow();
                        }));
                    }
                    catch { }
                };
            }
            catch { }

            // In shared mode the Open and Hide entries and the new menu are not used; the host's
            // icon keeps its own open action and visibility.
            if (_shared != null)
            {
                AddToSharedIcon(_shared);
                return;
            }
            // Brought up to date right before it is shown.
            menu.Opening += (_, _) => UpdatePauseItems();

            menu.Items.Add(open);
            menu.Items.Add(_pauseItem);
            menu.Items.Add(_resumeItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_popupsItem);
            menu.Items.Add(hide);
            UpdatePauseItems();

            _icon = new NotifyIcon
            {
                // Starts out showing the healthy state.
                Icon = IconFor(FloSyncTrayState.Synced) ?? System.Drawing.SystemIcons.Application,
                Text = _branding.Apply("FloSync: starting"),
                ContextMenuStrip = menu,
            };
            _icon.DoubleClick += (_, _) => SafeOpen();
        }

        /// <summary>
        /// Puts FloSync's entries on a notify icon somebody else owns instead of
        /// creating a second one. The host's icon is remembered so Dispose can
        /// give it back.
        /// </summary>
        void AddToSharedIcon(NotifyIcon shared)
        {
            // Taken before anything is changed, so Dispose restores what the host showed.
            _sharedOriginalIcon = shared.Icon;
            // A host icon without a menu is given one, so FloSync's entries have somewhere to go.
            var current = shared.ContextMenuStrip ?? (shared.ContextMenuStrip = new ContextMenuStrip());

            // Just below the host's own first item when there is one, at the
            // top when it has none, so whatever is already there keeps its place.
            var at = Math.Min(1, current.Items.Count);
            foreach (var item in MenuItemsForSharedIcon(_pauseItem!, _resumeItem!, _popupsItem!))
            {
                current.Items.Insert(at++, item);
                _addedToShared.Add(item);
            }
            current.Opening += (_, _) => UpdatePauseItems();
            UpdatePauseItems();
            // From here on _icon is the host's icon; Show and the balloons act on it, and Dispose
            // does not dispose it.
            _icon = shared;
        }

        /// <summary>
        /// What goes on the host's icon: a separator, then pause, resume and
        /// pop-ups.
        /// </summary>
        internal static IReadOnlyList<ToolStripItem> MenuItemsForSharedIcon(
            ToolStripItem pause, ToolStripItem resume, ToolStripItem popups)
        {
            return new ToolStripItem[]
            {
                new ToolStripSeparator(),
                pause,
                resume,
                popups
            };
        }

        void UpdatePauseItems()
        {
            try
            {
                // Null until EnsureIcon has run; the Changed handler can fire before that.
                if (_pauseItem == null || _resumeItem == null) return;

                var pause = _service.PauseSyncing;
                var paused = pause.Current;
                var ability = pause.CanPause;

                _pauseItem.Text = FloSyncTrayPauseMenu.Title(paused, null);
                var choices = FloSyncTrayPauseMenu.Choices(ability);
                // Items are matched to choices by position; extra on either side are left
                // untouched, so both lists must keep the same order.
                for (int i = 0; i < _pauseItem.DropDownItems.Count && i < choices.Count; i++)
                {
                    _pauseItem.DropDownItems[i].Enabled = choices[i].Enabled;
                    _pauseItem.DropDownItems[i].ToolTipText = choices[i].Tip;
                }
                _resumeItem.Enabled = FloSyncTrayPauseMenu.Resume(paused).Enabled;
            }
            catch (Exception ex) { Logger.Warn($"[FloSync] tray pause menu: {ex.Message}"); }
        }

        void PauseFor(FloSyncPauseLength length)
        {
            try
            {
                var r = _service.PauseSyncing.Pause(length);
                if (!r.Ok) Logger.Warn($"[FloSync] pause from the tray refused: {r.Error}");

                // Re-read after the call so the balloon shows the end time actually in effect, not
                // the requested length.
                var paused = _service.PauseSyncing.Current;
                if (r.Ok && paused != null && _icon != null && _settings.Popups)
                {
                    _icon.ShowBalloonTip(5000, _branding.Apply("FloSync"),
                        _branding.Apply(FloSyncPauseText.Note(paused.UntilUtc)), ToolTipIcon.Info);
                }
            }
            catch (Exception ex) { Logger.Warn($"[FloSync] pause from the tray failed: {ex.Message}"); }
            // Runs even after a refusal or exception, so the menu reflects the real pause state.
            UpdatePauseItems();
            ShowPauseNow();
        }

        void ResumePause()
        {
            try
            {
                var r = _service.PauseSyncing.ResumeNow();
                if (!r.Ok) Logger.Warn($"[FloSync] resume from the tray refused: {r.Error}");
            }
            catch (Exception ex) { Logger.Warn($"[FloSync] resume from the tray failed: {ex.Message}"); }
            UpdatePauseItems();
            ShowPauseNow();
        }

        /// <summary>
        /// The icon settles on its new state now instead of on the next poll.
        /// Only once a visible icon exists to settle on.
        /// </summary>
        void ShowPauseNow()
        {
            try
            {
                if (_icon == null || !_icon.Visible) return;
                // Reuses a snapshot up to five minutes old instead of polling from the UI thread;
                // Map is given null when there is none.
                var snap = _service.FreshSnapshot(TimeSpan.FromMinutes(5));
                Show(FloSyncTrayMapper.Map(snap, _service.Started, _service.Installed,
                    _service.PauseSyncing.Current), null);
            }
            catch { }
        }

        void SafeOpen()
        {
            try { _openFloSync(); }
            catch (Exception ex) { Logger.Warn($"[FloSync] tray open failed: {ex.Message}"); }
        }

        void StartLoop()
        {
            // A second Start or Apply while a loop runs must not start another.
            if (_loopCts != null) return;
            // Linked to the controller's own token, so Dispose stops the loop too.
            var loopCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            _loopCts = loopCts;
            // Runs off the dispatcher; results come back through BeginInvoke.
            _ = Task.Run(async () => await LoopAsync(loopCts.Token).ConfigureAwait(false));
        }

        void StopLoop()
        {
            // Cancel can throw once the source is disposed; the field is cleared anyway so a later
            // StartLoop can begin afresh.
            try { _loopCts?.Cancel(); }
            catch { }
            _loopCts = null;
        }

        public static readonly TimeSpan ReuseSnapshotFor = TimeSpan.FromSeconds(10);

        async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A snapshot taken a few seconds ago is still good enough.
                    var snap = _service.FreshSnapshot(ReuseSnapshotFor)
                               ?? await _service.PollAsync(ct).ConfigureAwait(false);

                    // Read on the poll thread so Map runs off the dispatcher.
                    FloSyncPause? paused = null;
                    // A failing pause read counts as not paused rather than skipping the whole
                    // poll.
                    try { paused = _service.PauseSyncing.Current; } catch { }

                    var info = FloSyncTrayMapper.Map(snap, _service.Started, _service.Installed, paused);

                    bool popups = _settings.Popups;
                    // Observe is given the pop-up setting so the planner can decide with it; Show
                    // checks the setting again.
                    var popup = _planner.Observe(snap, popups);
                    // Saved on every poll, right after Observe, so a balloon the planner just
                    // recorded is remembered even if the app closes before the next one.
                    SaveDiskBalloonTime();

                    // Queued, not awaited: the loop never blocks on the UI thread.
                    _ui.BeginInvoke(new Action(() => Show(info, popup)));
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Logger.Warn($"[FloSync] tray poll failed: {ex.Message}"); }

                // The interval is worked out again on every pass, so a lock, unlock or unplug
                // takes effect from the next wait.
                try { await Task.Delay(PollInterval(OnBattery(), _locked), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Remembers when the disk balloon was shown across a restart. Runs on
        /// the poll thread.
        /// </summary>
        void SaveDiskBalloonTime()
        {
            try
            {
                var shown = _planner.DiskBalloonShownUtc;
                // Unchanged time means no write, so an idle poll does not touch the settings store
                // every 30 seconds.
                if (shown == _settings.DiskWarningShownUtc) return;
                _settings.DiskWarningShownUtc = shown;
                FloSyncTraySettingsStore.Update(s => s.DiskWarningShownUtc = shown, _settingsPath);
            }
            catch { }
        }

        void Show(FloSyncTrayInfo info, FloSyncPopup? popup)
        {
            // A hidden icon must stay hidden.
            if (_disposed || _icon == null || !_icon.Visible) return;
            try
            {
                _icon.Icon = IconFor(info.State) ?? System.Drawing.SystemIcons.Application;
                // Each label is brand-swapped. Clip goes last so the cap is on
                // the text that is actually handed to Windows.
                _icon.Text = FloSyncTrayMapper.Clip(_branding.Apply(info.Tooltip));
                // The setting is checked again here, since it may have been turned off after the
                // poll planned the balloon.
                if (popup != null && _settings.Popups)
                {
                    _icon.ShowBalloonTip(5000, _branding.Apply(popup.Title), _branding.Apply(popup.Text),
                        popup.IsError ? ToolTipIcon.Warning : ToolTipIcon.Info);
                }
            }
            catch { }
        }

        System.Drawing.Icon? IconFor(FloSyncTrayState s)
        {
            if (_icons.TryGetValue(s, out var held)) return held;
            System.Drawing.Icon? icon = null;
            // Paused is drawn in code, not loaded from a resource, and cached like the others.
            if (s == FloSyncTrayState.Paused)
            {
                icon = DrawPausedIcon();
                _icons[s] = icon;
                return icon;
            }
            try
            {
                // The handle from GetHicon is destroyed even when FromHandle
                // throws, or it would leak.
                var file = FloSyncTrayMapper.IconFile(s);
                var resource = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/Modules/FloSync/Resources/{file}"));
                if (resource != null)
                {
                    using (var stream = resource.Stream)
                    using (var bmp = new Bitmap(stream))
                    {
                        // GetHicon hands out a native handle that Clone does not take over, so it
                        // must be destroyed here.
                        var hicon = bmp.GetHicon();
                        try
                        {
                            using var ico = System.Drawing.Icon.FromHandle(hicon);
                            icon = (System.Drawing.Icon)ico.Clone();
                        }
                        finally { DestroyIcon(hicon); }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn($"[FloSync] tray icon load failed: {ex.Message}"); }
            _icons[s] = icon;
            return icon;
        }

        /// <summary>
        /// Draws the paused icon: a red bolt on a transparent 32-pixel bitmap.
        /// If the bitmap cannot be built, null comes back and the caller falls
        /// back to the application icon; the tooltip still says it is paused.
        /// </summary>
        static System.Drawing.Icon? DrawPausedIcon()
        {
            try
            {
                // 32x32 with the bolt's points all inside 1–31, so the outline is never clipped.
                using var bmp = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    var points = new[]
                    {
                        new PointF(20f, 1f),
                        new PointF(5f, 18f),
                        new PointF(14f, 18f),
                        new PointF(11f, 31f),
                        new PointF(27f, 12f),
                        new PointF(18f, 12f),
                    };
                    using var fill = new SolidBrush(Color.FromArgb(248, 113, 113));
                    using var trace = new Pen(Color.FromArgb(127, 29, 29), 1.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                    g.FillPolygon(fill, points);
                    g.DrawPolygon(trace, points);
                }
                var hicon = bmp.GetHicon();
                try
                {
                    using var ico = System.Drawing.Icon.FromHandle(hicon);
                    // The clone owns its own copy; the handle from GetHicon is freed in finally.
                    return (System.Drawing.Icon)ico.Clone();
                }
                finally { DestroyIcon(hicon); }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloSync] paused tray icon could not be drawn: {ex.Message}");
                return null;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so callbacks already queued to the dispatcher see it and do nothing.
            _disposed = true;

            // Stops every poll loop, whichever one is current.
            try { _cts.Cancel(); } catch { }
            try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
            void Kill()
            {
                if (_shared != null)
                {
                    // Only FloSync's own entries come off the host's menu, and
                    // the host's icon gets back what it showed before.
                    try
                    {
                        foreach (var item in _addedToShared)
                            _shared.ContextMenuStrip?.Items.Remove(item);
                    }
                    catch { }
                    try { if (_sharedOriginalIcon != null) _shared.Icon = _sharedOriginalIcon; }
                    catch { }
                    _icon = null;
                }
                try
                {
                    if (_icon != null)
                    {
                        _icon.Visible = false;
                        _icon.Dispose();
                        _icon = null;
                    }
                }
                catch { }
                foreach (var ico in _icons.Values)
                {
                    try { ico?.Dispose(); } catch { }
                }
                _icons.Clear();
            }

            try
            {
                // NotifyIcon and menus must be torn down on the UI thread; Invoke waits so Dispose
                // returns only when it is done.
                if (_ui.CheckAccess()) Kill();
                else _ui.Invoke(new Action(Kill));
            }
            catch { }
        }
    }
}
