using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The page itself: its colours, how it is put together, how it reads the service and redraws,
/// and the small helpers every part of the page shares.
/// </summary>
public sealed partial class FloSyncView
{
    // ---- colours: the dark card window ---------------------------------------------------------

    private static readonly Brush Card = Frozen("#1E1E2E");
    private static readonly Brush CardBorder = Frozen("#3A3A5E");
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush White = Frozen("#FFFFFF");
    private static readonly Brush WhiteDim = Frozen("#DDD6FE");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush LightGrey = Frozen("#9CA3AF");
    private static readonly Brush Label = Frozen("#9CA3AF");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush PurpleDark = Frozen("#5B21B6");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Amber = Frozen("#FBBF24");
    private static readonly Brush RedDark = Frozen("#F87171");
    private static readonly Brush RedSoft = Frozen("#FCA5A5");
    private static readonly Brush HeaderBrush = Frozen("#6D28D9");
    private static readonly Brush ButtonBg = Frozen("#3A3A5E");
    private static readonly Brush ButtonHover = Frozen("#4A4A72");
    private static readonly Brush DBody = Frozen("#1E1E2E");
    private static readonly Brush DPanel = Frozen("#191927");
    private static readonly Brush DHead = Frozen("#2A2A3E");
    private static readonly Brush DInput = Frozen("#2A2A3E");
    private static readonly Brush DHover = Frozen("#2A2A40");
    private static readonly Brush DFrame = Frozen("#4B4B7A");
    private static readonly Brush DLine = Frozen("#3A3A5E");
    private static readonly Brush DRule = Frozen("#2E2E48");
    private static readonly Brush DText = Frozen("#F3F4F6");
    private static readonly Brush DGrey = Frozen("#9CA3AF");
    private static readonly Brush DimTextBrush = Frozen("#6B7280");
    private static readonly Brush DRed = Frozen("#F87171");
    private static readonly Brush DGreen = Frozen("#34D399");
    private static readonly Brush DAmber = Frozen("#FBBF24");
    private static readonly Brush DPurpleText = Frozen("#C4B5FD");
    private static readonly Brush DPurpleLight = Frozen("#A78BFA");
    private static readonly Brush DPurpleSoft = Frozen("#4C3A7A");
    private static readonly Brush RowOpen = Frozen("#26263A");
    private static readonly Brush CloudMark = Frozen("#93C5FD");
    private static readonly Brush FolderFill = Frozen("#F6C85F");
    private static readonly Brush FolderLine = Frozen("#DDA52C");
    private static readonly Brush PauseBarBack = Frozen("#3B2A0E");
    private static readonly Brush PauseBarLine = Frozen("#FBBF24");
    private static readonly Brush PauseBarText = Frozen("#FDE68A");
    private static readonly Brush PauseNoteBack = Frozen("#2A2A3E");

    /// <summary>Frozen, so one brush serves every page and any thread.</summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // ---- how often things are read again -------------------------------------------------------

    private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan BoxEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ClearedKeysEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DriveRowsEvery = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FilesEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PauseNoteFor = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SharedLinksEvery = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan TickReadEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HistoryEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MyCopyEvery = TimeSpan.FromSeconds(30);

    // ---- putting the page together -------------------------------------------------------------

    /// <summary>The page on a computer, reading the FloSync service. A null service shows "not running".</summary>
    public FloSyncView(FloSyncService? service)
        : this(service, service, false)
    {
    }

    /// <summary>The page in the server's own window: read from the given source, with no adding.</summary>
    public static FloSyncView ForServerWindow(IFloSyncPageSource source)
        => new(source as FloSyncService, source, true);

    private FloSyncView(FloSyncService? service, IFloSyncPageSource? source, bool serverWindow)
    {
        _service = service!;
        _source = source;
        _serverWindow = serverWindow;
        RestartAction = FloSyncViewHost.RestartApp;

        _openSections = new HashSet<string>(StringComparer.Ordinal);
        _treeOpen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _files = new Dictionary<string, (FloSyncFileListingResult Result, DateTime At, bool)>(StringComparer.OrdinalIgnoreCase);
        _rowCache = new Dictionary<string, (string, UIElement)>(StringComparer.Ordinal);
        _myCopyCache = new Dictionary<string, (DateTime At, MyCopySummary Summary)>(StringComparer.Ordinal);
        _pauseMenus = new List<ContextMenu>();
        _shareEvents = new Dictionary<Guid, (IReadOnlyList<ShareEvent> Events, bool Reading, string Error)>();
        _shareEventsOpen = new HashSet<Guid>();
        _shareRowMessage = new Dictionary<Guid, string>();
        _sharedLinks = new SharedLinksRead(Array.Empty<ShareLink>(), null, DateTime.MinValue, false, "");
        _ringHold = new RingChordHold();
        _ringLabels = new RingLabelHold();

        _top = new StackPanel();
        _ring = new FloSyncRingView { CanOpenAccess = CanOpenAccessId };
        _ring.ComputerClicked += (id, element) => ShowDetails(id, element);
        _ring.TargetRightClicked += (id, element) => ShowAccess(id, element);
        _ring.CloudClicked += provider => ShowAccess(AccessTargets.ForProvider(provider));
        _ringHost = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        _ringHost.Children.Add(_ring);
        _transferBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12), Tag = "transfer-bar" };
        _storageHost = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        _storageMessage = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8), Visibility = Visibility.Collapsed, Tag = "storage-message" };
        _personalHost = new StackPanel();
        _body = new StackPanel();
        _searchHost = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        _searchBox = new TextBox { Background = Brushes.Transparent, Foreground = DText, CaretBrush = DText, BorderThickness = new Thickness(0), FontSize = 12, Padding = new Thickness(8, 5, 8, 5), Tag = "folder-search" };
        _folderHost = new StackPanel();
        _rowsHost = new StackPanel();
        _cardStack = new StackPanel();
        _dropHost = new StackPanel();
        _dropSub = new TextBlock { Foreground = DGrey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
        _addMessage = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 8), Visibility = Visibility.Collapsed, Tag = "add-message" };
        _takeoverMessage = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 8), Visibility = Visibility.Collapsed, Tag = "takeover-message" };
        _pendingHost = new StackPanel();
        _myCopyUnfinishedHost = new StackPanel();
        _emptyFilesHost = new StackPanel();
        _restHost = new StackPanel();
        _peopleSearch = new TextBox { Background = Brushes.Transparent, Foreground = DText, CaretBrush = DText, BorderThickness = new Thickness(0), FontSize = 12, Padding = new Thickness(8, 5, 8, 5), Tag = "people-search" };
        _peopleSearchHost = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        _peopleChips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        _peoplePanel = new StackPanel { Background = DPanel, Tag = "people-panel" };
        _peopleHead = new StackPanel();
        _peopleTop = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
        _peopleTools = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
        _peopleList = new StackPanel { Margin = new Thickness(14, 0, 14, 10) };

        BuildSkeleton();
        if (!_serverWindow) BuildStorageArea();

        _root = new StackPanel { Margin = new Thickness(18, 16, 18, 24), MaxWidth = 980 };
        _root.Children.Add(_top);
        _root.Children.Add(_ringHost);
        _root.Children.Add(_transferBar);
        if (!_serverWindow) _root.Children.Add(_storageHost);
        _root.Children.Add(_body);

        _overlay = new Canvas { Tag = "popup-overlay" };
        _pageGrid = new Grid();
        _pageGrid.Children.Add(_root);
        _pageGrid.Children.Add(_overlay);
        Background = Card;
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _pageGrid,
        };
        HookPopupClosing();

        _timer = new DispatcherTimer { Interval = RefreshEvery };
        _timer.Tick += (_, _) => _ = RefreshAsync();
        Loaded += (_, _) =>
        {
            _hostWindow = Window.GetWindow(this);
            _timer.Start();
            _ = RefreshAsync();
        };
        Unloaded += (_, _) => _timer.Stop();
        Build(null);
    }

    // ---- who is looking ------------------------------------------------------------------------

    /// <summary>Test hook: the page's answer to "is this the owner", instead of the host's.</summary>
    internal bool? OwnerOverride { get; set; }

    /// <summary>In the server's window: whoever signed in there may change things. Null asks the host.</summary>
    internal Func<bool>? CanManageCheck { get; set; }

    /// <summary>What restarts Syderio; null where nothing can.</summary>
    internal Action? RestartAction { get; set; }

    /// <summary>The company owner.</summary>
    private bool IsOwner() => OwnerOverride ?? FloSyncViewHost.SafeIsOwner();

    /// <summary>The owner or an admin: the people who may change who gets what.</summary>
    private bool IsManager()
    {
        if (CanManageCheck is not null)
        {
            try { return CanManageCheck(); }
            catch { return false; }
        }
        return OwnerOverride ?? (FloSyncViewHost.SafeIsOwner() || FloSyncViewHost.SafeIsAdmin());
    }

    /// <summary>Who may open another computer's folders: the same people who may change them.</summary>
    private bool IsManagerToView() => IsManager();

    /// <summary>What the page sees about the signed-in user, for the log when a change is refused.</summary>
    private static string OwnerCheckText(bool? ownerOverride)
    {
        if (ownerOverride.HasValue) return "set on the page: " + (ownerOverride.Value ? "owner" : "not owner");
        try { return FloSyncViewHost.OwnerCheckText() ?? "unknown"; }
        catch { return "unknown"; }
    }

    /// <summary>Only with a running Syderio app can the page put up a window.</summary>
    private static bool CanShowDialogs => FloSyncViewHost.SafeCanShowDialogs();

    /// <summary>Where a warning the page cannot show goes; a test may set its own.</summary>
    internal Action<string>? WarnLog { get; set; } = FloSyncViewHost.SafeWarn;

    /// <summary>
    /// A message box over the page. Without a running app nothing can be shown: the text goes to
    /// the log and the answer is None, so a question is never taken as yes. An empty text shows
    /// nothing.
    /// </summary>
    private MessageBoxResult Say(string text, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
    {
        if (string.IsNullOrEmpty(text)) return MessageBoxResult.None;
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] message not shown (no running Syderio app): " + text);
            return MessageBoxResult.None;
        }
        var owner = Window.GetWindow(this);
        return owner is null
            ? MessageBox.Show(text, "FloSync", buttons, icon)
            : MessageBox.Show(owner, text, "FloSync", buttons, icon);
    }

    /// <summary>The line under the folder heading, green for done, red for a problem.</summary>
    private void ShowAddMessage(string text, bool problem)
    {
        _addMessage.Text = text ?? "";
        _addMessage.Foreground = problem ? RedDark : DGreen;
        _addMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>While the page waits for a long step, the pointer says so.</summary>
    private void SetBusy(bool busy) => Cursor = busy ? Cursors.Wait : null;

    /// <summary>
    /// A picture from the page's resources on a rounded tile. A missing picture leaves the tile
    /// empty rather than failing the page.
    /// </summary>
    internal static FrameworkElement Icon(string file, double size, Brush back, double radius)
    {
        var image = new Image { Width = size * 0.7, Height = size * 0.7, Stretch = Stretch.Uniform };
        try { image.Source = new BitmapImage(new Uri(ResourceBase + file)); }
        catch { image.Source = null; }
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            Background = back,
            Child = image,
            SnapsToDevicePixels = true,
        };
    }

    // ---- reading and redrawing -----------------------------------------------------------------

    /// <summary>
    /// Reads the service once and redraws. Only one read runs at a time; a failure keeps the last
    /// picture and is logged.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_source is null)
        {
            Apply();
            return;
        }
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var snapshot = await _source.PollAsync(CancellationToken.None);
            if (snapshot is not null) _last = snapshot;
        }
        catch (Exception ex)
        {
            WarnLog?.Invoke("[FloSync] the page could not be read: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
        Apply();
    }

    /// <summary>Draws what is known now and asks for a fresh reading.</summary>
    internal void RefreshNow()
    {
        Apply();
        _ = RefreshAsync();
    }

    /// <summary>Draws a given snapshot without reading anything, with the first folder's computers open or shut.</summary>
    internal void ApplyForPreview(FloSyncSnapshot s, bool? computersOpen = false)
    {
        _last = s;
        if (computersOpen == true) _openFolderId = FirstFloSyncFolderId(s);
        else if (computersOpen == false) _openFolderId = null;
        Apply();
    }

    /// <summary>Redraws the whole page from the last snapshot.</summary>
    private void Apply()
    {
        RefreshHealth();
        if (_last is not null)
        {
            try { _ring.Update(FloSyncRingModel.Build(_last, DateTime.UtcNow, _ringHold, IsOwner(), _health, _ringLabels)); }
            catch (Exception ex) { WarnLog?.Invoke("[FloSync] the ring could not be drawn: " + ex.Message); }
        }
        UpdateTransferBar(_last);
        Build(_last);
        if (!_serverWindow) UpdateStorageArea();
        UpdatePopup();
    }

    /// <summary>This PC's speed both ways while anything moves.</summary>
    private void UpdateTransferBar(FloSyncSnapshot? s)
    {
        _transferBar.Children.Clear();
        var me = s?.Devices.FirstOrDefault(d => d.IsThisPc);
        if (me is null || (me.InBytesPerSec < 1024 && me.OutBytesPerSec < 1024))
        {
            _transferBar.Visibility = Visibility.Collapsed;
            return;
        }
        _transferBar.Visibility = Visibility.Visible;
        _transferBar.Children.Add(new TextBlock
        {
            Text = "↓ " + Speed(me.InBytesPerSec) + "   ↑ " + Speed(me.OutBytesPerSec),
            Foreground = DGrey,
            FontSize = 12,
        });
    }
}
