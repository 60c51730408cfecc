/*
 * Part of the FloSync page that opens a per-target access popup for a PC, cloud copy or phone, and
 * removes a PC from the network. The last snapshot in _last drives everything. It feeds the health
 * map and the checks on who may open a target, and it gives each target its name and kind.
 * ShowAccess builds a FloSyncAccessView with notes, actions and callbacks, then places it on the
 * overlay through ShowInPopup. Save and removal paths clear _historyReadUtc and call RefreshAsync
 * when a service is attached. The Override properties stand in for the page source and for
 * dialogs, so the popup can run without either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The FloSync page rendered with WPF.
/// </summary>
public sealed partial class FloSyncView : UserControl
{
    /// <summary>
    /// Popup size on the overlay; ShowAccess passes PopupHeight to ShowInPopup.
    /// </summary>
    internal const double PopupWidth = 380d;
    internal const double PopupHeight = 440d;

    /// <summary>
    /// Border on the overlay canvas holding the open popup. OpenAccessView, OpenDetailsView and
    /// PopupBounds read its Child and canvas position, and null means no popup is open.
    /// </summary>
    private Border? _popup;

    /// <summary>The target whose access popup is open, or null.</summary>
    private string? _popupTarget;

    /// <summary>The account's clients by status; empty until the first reading (never null).</summary>
    private IReadOnlyDictionary<string, ComputerHealth> _health = new Dictionary<string, ComputerHealth>(StringComparer.OrdinalIgnoreCase);

    private readonly StackPanel _pendingHost;
    private DateTime _pendingCheckedUtc;
    private string? _pendingSignature;
    private bool _resuming;
    private const string ResourceBase = "pack://application:,,,/Modules/FloSync/Resources/";
    /// <summary>
    /// Always set at construction, unlike _source, which may be null.
    /// </summary>
    private readonly FloSyncService _service;
    /// <summary>
    /// Page source for the site, access store, drive tree and PC actions. When it is null and no
    /// override is set, ShowAccess returns false and RemovePcFromPopup reports that FloSync is not
    /// running.
    /// </summary>
    private readonly IFloSyncPageSource? _source;
    /// <summary>
    /// A server window counts as a manager when deciding whether a target can be opened, but not
    /// when deciding whether it can be edited.
    /// </summary>
    private readonly bool _serverWindow;
    private readonly StackPanel _root;
    private readonly Grid _pageGrid;
    private readonly Canvas _overlay;
    private readonly StackPanel _top;
    private readonly StackPanel _ringHost;
    private readonly FloSyncRingView _ring;
    private readonly StackPanel _transferBar;
    private readonly RingChordHold _ringHold;
    private readonly RingLabelHold _ringLabels;
    private readonly StackPanel _body;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Latest snapshot, or null before the first reading; RefreshHealth, CanOpenAccessId,
    /// TargetInfo and ShowAccess all read it.
    /// </summary>
    private FloSyncSnapshot? _last;
    private int _polling;
    private string? _openFolderId;
    private string? _search;
    private readonly Grid _searchHost;
    private readonly TextBox _searchBox;
    private readonly StackPanel _folderHost;
    private readonly StackPanel _rowsHost;
    private readonly TextBlock _dropSub;
    private readonly TextBlock _addMessage;
    private Border? _dropBox;
    private readonly StackPanel _restHost;
    private Window? _hostWindow;
    private readonly HashSet<string> _openSections;
    internal const int PageHistoryLines = 30;
    internal const int PopupHistoryLines = 40;
    private IReadOnlyList<FloSyncHistoryEntry>? _historyEntries;
    /// <summary>
    /// Time of the last history read. Save and PC removal set it to DateTime.MinValue, so the
    /// cached history looks older than any reading.
    /// </summary>
    private DateTime _historyReadUtc;
    private DeletedBoxListing? _boxListing;
    private IReadOnlySet<string>? _boxWaiting;
    private DateTime _boxReadUtc;
    private string? _boxMessage;
    private bool _boxMessageProblem;
    private readonly StackPanel _emptyFilesHost;
    private string? _filesOpenPath;
    private readonly HashSet<string> _treeOpen;
    private readonly Dictionary<string, (FloSyncFileListingResult Result, DateTime At, bool)> _files;
    private PeopleFilter? _peopleFilter;
    private readonly TextBox _peopleSearch;
    private readonly Grid _peopleSearchHost;
    private readonly StackPanel _peopleChips;
    private readonly StackPanel _peoplePanel;
    private readonly StackPanel _peopleHead;
    private readonly StackPanel _peopleTop;
    private readonly StackPanel _peopleTools;
    private readonly StackPanel _peopleList;
    private string? _peopleTopSig;
    private string? _peopleListSig;
    private string? _peopleChipsSig;
    private (FloSyncSnapshot Snap, FolderRow Folder)? _peopleNow;
    private IReadOnlyList<DriveFolderRow>? _driveRows;
    private DateTime _driveRowsReadUtc;
    internal const string ListTitle = "FloDrive";
    private TextBlock? _listLabel;
    private readonly StackPanel _cardStack;
    private Border? _card;
    private readonly Dictionary<string, (string, UIElement)> _rowCache;
    private readonly StackPanel _dropHost;
    internal const string KeepOnEveryPcMenuText = "Keep on every PC...";
    private readonly Dictionary<string, (DateTime At, MyCopySummary Summary)> _myCopyCache;
    private bool _myCopyBusy;
    private readonly StackPanel _myCopyUnfinishedHost;
    private DateTime _myCopyUnfinishedAt;
    private string? _myCopyUnfinishedSig;
    private string? _pauseNote;
    private bool _pauseNoteIsError;
    private DateTime _pauseNoteUntilUtc;
    private readonly List<ContextMenu> _pauseMenus;
    private IReadOnlyList<ResilioRemoveRow>? _resilioRows;
    private DateTime _resilioRowsReadUtc;
    internal const int ResilioFilesShown = 30;
    internal const string SharedLinksKey = "shared-links";
    private SharedLinksRead? _sharedLinks;
    private readonly Dictionary<Guid, (IReadOnlyList<ShareEvent> Events, bool Reading, string Error)> _shareEvents;
    private readonly HashSet<Guid> _shareEventsOpen;
    private readonly Dictionary<Guid, string> _shareRowMessage;
    private readonly StackPanel _storageHost;
    private readonly TextBlock _storageMessage;
    private readonly StackPanel _personalHost;
    private string? _personalSig;
    private Button? _addStorageButton;
    private string? _tickOpenPath;
    private string? _tickMessage;
    private bool _tickMessageProblem;
    private (AccessRead?, DateTime, bool) _tickRead;
    private DateTime _systemReadUtc;
    private SyderioMoveSwitch? _systemSwitch;
    private IReadOnlyList<SyderioAreaStatus>? _systemAreas;
    private string? _systemMessage;
    private readonly TextBlock _takeoverMessage;
    private HashSet<string>? _clearedKeys;
    private DateTime _clearedKeysReadUtc;

    /// <summary>
    /// Takes precedence over _source.PageAccessStore in ShowAccess.
    /// </summary>
    internal IAccessStore? AccessStoreOverride { get; set; }

    /// <summary>
    /// Takes precedence over _source.DriveTree in ShowAccess.
    /// </summary>
    internal IFolderTree? AccessTreeOverride { get; set; }

    internal Func<IReadOnlyList<string>>? CompanyFolderPathsOverride { get; set; }

    internal Func<IReadOnlyList<FloSyncFolder>>? CompanyFoldersOverride { get; set; }

    internal Func<IReadOnlyList<FloSyncFolder>>? AccessFoldersOverride { get; set; }

    internal Func<string, IReadOnlyDictionary<string, IReadOnlyList<string>>, IReadOnlyList<string>>? CopiesOfOverride { get; set; }

    internal Func<string, IReadOnlyList<string>, bool>? ConfirmRemovalsOverride { get; set; }

    internal Func<string, IReadOnlyList<string>, IReadOnlyList<string>, bool>? ConfirmFewCopiesOverride { get; set; }

    internal Func<bool>? ConfirmDiscardOverride { get; set; }

    /// <summary>
    /// Its presence alone lets a PC popup get a removal chooser, even when dialogs can't be shown.
    /// </summary>
    internal Func<string, IReadOnlyList<string>, string, FloSyncDeleteChoice>? ChooseRemovalOverride { get; set; }

    /// <summary>
    /// When set, ShowAccess wires the popup's StopThere to it instead of the page source. The
    /// refusal then comes only from StopRefusalOverride, and it is null when that is unset.
    /// </summary>
    internal Func<string, IReadOnlyList<string>, IReadOnlyList<string>, AccessSaveResult>? StopOnComputerOverride { get; set; }

    internal Func<string, string?>? StopRefusalOverride { get; set; }

    /// <summary>The access view in the open popup, or null.</summary>
    internal FloSyncAccessView? OpenAccessView => _popup?.Child as FloSyncAccessView;

    /// <summary>The computer details view in the open popup, or null.</summary>
    internal FloSyncComputerDetailsView? OpenDetailsView => _popup?.Child as FloSyncComputerDetailsView;

    /// <summary>The health reading for one PC — or null for a cloud copy.</summary>
    internal ComputerHealth? HealthOf(string id)
        => AccessTargets.IsCloud(id) ? null : ComputerHealthRules.Of(_health, id);

    /// <summary>
    /// Rebuilds _health from _last at the current UTC time. A missing snapshot or any exception
    /// from the rules leaves an empty, case-insensitive map, so HealthOf never sees null.
    /// </summary>
    private void RefreshHealth()
    {
        try
        {
            _health = _last is null
                ? new Dictionary<string, ComputerHealth>(StringComparer.OrdinalIgnoreCase)
                : ComputerHealthRules.Evaluate(_last, DateTime.UtcNow);
        }
        catch
        {
            _health = new Dictionary<string, ComputerHealth>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>The target whose access popup is open, or null.</summary>
    internal string? OpenAccessTarget => _popupTarget;

    /// <summary>Where the open popup sits on the overlay, or null when none is open.</summary>
    internal Rect? PopupBounds
        => _popup is null
            ? null
            : new Rect(Canvas.GetLeft(_popup), Canvas.GetTop(_popup), _popup.Width, _popup.Height);

    /// <summary>Where the open popup landed, or null.</summary>
    internal string? PopupSide { get; private set; }

    /// <summary>The open popup border itself.</summary>
    internal FrameworkElement? PopupElement => _popup;

    /// <summary>
    /// Gate for every access popup. With no snapshot nothing opens, and phone ids go to
    /// CanOpenPhone. A cloud id needs a manager (or the server window) plus a cloud entry of that
    /// provider whose State is not default. A device id must be in the snapshot, and then
    /// FloSyncAccess.CanOpen decides from the manager flag and this PC's id.
    /// </summary>
    private bool CanOpenAccessId(string id)
    {
        if (_last is null) return false;
        if (AccessTargets.IsPhone(id)) return CanOpenPhone(id);

        var manager = IsManagerToView() || _serverWindow;
        var provider = AccessTargets.ProviderOf(id);
        if (provider.HasValue)
            return manager && _last.Cloud.Any(c => c.Provider == provider && c.State != default);

        var device = _last.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase));
        if (device is null) return false;

        // Null when the snapshot has no entry marked as this PC.
        var thisPc = _last.Devices.FirstOrDefault(x => x.IsThisPc)?.DeviceId;
        return FloSyncAccess.CanOpen(manager, device.DeviceId, thisPc);
    }

    /// <summary>
    /// Name, kind and provider for a target id. It gives null for a phone with no view or a device
    /// missing from the snapshot; a cloud id is named from its provider without looking at the
    /// snapshot.
    /// </summary>
    private (string Name, AccessTargetKind Kind, CloudProvider? Provider)? TargetInfo(string id)
    {
        if (AccessTargets.IsPhone(id))
        {
            var phone = PhoneViewOf(id);
            if (phone is null) return null;
            return (PhoneAccess.Title(phone.PersonName), AccessTargetKind.Phone, null);
        }

        var provider = AccessTargets.ProviderOf(id);
        if (provider.HasValue)
            return (CloudProviderInfo.DisplayName(provider.Value), AccessTargetKind.Cloud, provider);

        var device = _last?.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase));
        if (device is null) return null;

        // A device labelled "Server" (in any case) becomes the Server kind, unless it is this PC,
        // which always stays Pc.
        var server = !device.IsThisPc && string.Equals(device.UserLabel, "Server", StringComparison.OrdinalIgnoreCase);
        return (device.Name, server ? AccessTargetKind.Server : AccessTargetKind.Pc, null);
    }

    /// <summary>
    /// Falls back to the raw id when the target can't be resolved.
    /// </summary>
    private string TargetName(string id) => TargetInfo(id)?.Name ?? id;

    /// <summary>Opens the access popup for a PC, cloud copy or phone; false when it can't be opened.</summary>
    internal bool ShowAccess(string targetId, FrameworkElement? anchor = null)
    {
        if (!CanOpenAccessId(targetId)) return false;
        if (AccessTargets.IsPhone(targetId)) return ShowPhoneAccess(targetId, anchor);

        var info = TargetInfo(targetId);
        if (!info.HasValue) return false;

        // Cloud ids are trimmed and upper-cased. Device ids take the snapshot's own spelling, so
        // later case-sensitive comparisons match. The _last! is sound because CanOpenAccessId
        // already returned false when it was null.
        var id = AccessTargets.IsCloud(targetId)
            ? targetId.Trim().ToUpperInvariant()
            : _last!.Devices.First(x => string.Equals(x.DeviceId, targetId, StringComparison.OrdinalIgnoreCase)).DeviceId;
        var site = _source?.Site;
        var store = AccessStoreOverride ?? _source?.PageAccessStore;
        var tree = AccessTreeOverride ?? _source?.DriveTree;
        // Without both a store and a tree no popup is built.
        if (store is null || tree is null) return false;

        var open = OpenAccessView;
        if (open is not null)
        {
            // The same target already open just comes into view, with no rebuild and no loss of
            // edits.
            if (string.Equals(open.DeviceId, FloSyncAccess.NormalizeDevice(id), StringComparison.Ordinal))
            {
                _popup!.BringIntoView();
                return true;
            }
            // Switching away from a view with unsaved edits needs the user to agree, or nothing
            // changes.
            if (open.IsDirty && !ConfirmDiscard()) return false;
        }

        var manager = IsManager();
        // With no site, the drive label is used; otherwise the site root has any trailing
        // backslashes trimmed.
        var root = site is null ? DriveLabel() : FloSyncAccess.RootOf(site).TrimEnd('\\');
        var who = site is null ? Environment.UserName : $"{site.UserLabel} ({Environment.MachineName})";
        var title = info.Value.Name;
        var kind = info.Value.Kind;
        // The removed-PC record is looked up only for the Pc kind.
        var removed = kind == AccessTargetKind.Pc ? RemovedPcs.Find(_last?.RemovedPcs, id) : null;
        // Stays null while the actions are built and is assigned after the view exists. The action
        // lambdas capture the variable, so they see the finished view when clicked.
        FloSyncAccessView? shown = null;
        var actions = new List<AccessViewAction>();
        var isThisPc = _last?.Devices.Any(x => x.IsThisPc && string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase)) ?? false;

        // PC actions appear only for managers, never for this PC, and only when a service or
        // remove override can carry them out. A removed PC is offered "Add PC back" instead of
        // removal.
        if (manager && kind == AccessTargetKind.Pc && !isThisPc && (_source is not null || RemovePcOverride is not null))
        {
            if (removed is not null)
                actions.Add(new AccessViewAction("Add PC back", "access-add-pc-back",
                    $"{title} gets the folders you tick for it again.", false,
                    () => AddPcBackFromPopup(shown, id, title)));
            else
                actions.Add(new AccessViewAction("Remove PC from network...", "access-remove-pc",
                    "It loses all access to the Flo drive folders and every work folder on it is removed.", true,
                    () => RemovePcFromPopup(shown, id, title)));
        }

        // For example, "Removed from the network on <When> by <By>. It gets no folders." The " by"
        // part is dropped when By is empty, and any speed-limit lines follow on a new line.
        string? note = removed is null
            ? null
            : $"Removed from the network on {FloSyncText.When(removed.RemovedUtc)}{(removed.By.Length > 0 ? " by " + removed.By : "")}. It gets no folders.";
        var speed = SpeedLimitLinesFor(kind, info.Value.Provider);
        if (speed is not null)
            note = note is null ? speed : note + Environment.NewLine + speed;

        // The view is editable only when the PC is not removed and CanEdit allows the manager
        // flag. The company folder list is computed on each call against the current _last, and it
        // is empty for ids in NoFoldersYet (compared upper-cased). Renaming is offered only for
        // non-cloud targets.
        var view = new FloSyncAccessView(new FloSyncAccessOptions(
            id,
            title,
            removed is null && FloSyncAccess.CanEdit(manager),
            store,
            tree,
            root,
            who,
            null,
            null,
            () => _last?.NoFoldersYet.Contains(id.ToUpperInvariant()) == true
                ? Array.Empty<string>()
                : CompanyFolderPaths(),
            true,
            kind,
            info.Value.Provider,
            kind != AccessTargetKind.Cloud && CanRenameId(id),
            (saved, work) => FewCopiesLines(id, saved, work),
            AccessFolderList,
            HealthOf(id),
            () => HistoryOf(id, kind),
            null,
            note,
            actions.Count > 0 ? actions : null));
        shown = view;
        SetMachineInfoOf(view, id, kind);

        view.ConfirmRemovals = (folderName, lines) => ConfirmRemovals(kind, folderName, lines);
        view.ConfirmFewCopies = (folderName, copies, removals) => ConfirmFewCopies(folderName, copies, removals);

        // Removal choice and stop-on-computer exist only for PCs, and only when a chooser override
        // exists or dialogs can be shown.
        if (kind == AccessTargetKind.Pc && (ChooseRemovalOverride is not null || CanShowDialogs))
        {
            view.ChooseRemoval = (folderName, lines, why) => ChooseRemoval(folderName, lines, why);
            // Copied into a local so the lambdas keep the source present when the popup opened.
            var source = _source;
            if (StopOnComputerOverride is not null)
            {
                view.StopRefusal = () => StopRefusalOverride?.Invoke(id);
                view.StopThere = (roots, paths) => StopOnComputerOverride!.Invoke(id, roots, paths);
            }
            else if (source is not null)
            {
                view.StopRefusal = () => source.StopOnComputerRefusal(id);
                // Edit permission is rechecked through IsManager() at click time, not at open
                // time.
                view.StopThere = (roots, paths) => source.StopOnComputer(id, roots, paths, FloSyncAccess.CanEdit(IsManager()));
            }
        }

        view.CloseRequested += HidePopup;
        view.RenameRequested += () =>
        {
            var renamed = RenameDevice(id);
            if (renamed is not null) view.SetTitle(renamed);
        };
        // The popup closes only if this view is still the one shown, then history is marked stale
        // and a refresh runs when a service is attached.
        view.Saved += _ =>
        {
            if (ReferenceEquals(OpenAccessView, view)) HidePopup();
            _historyReadUtc = DateTime.MinValue;
            if (_source is not null) RefreshAsync();
        };

        ShowInPopup(view, PopupHeight, "access-popup", id, anchor);
        return true;
    }

    /// <summary>
    /// When set, it replaces the danger dialog in RemovePcFromPopup with a yes/no answer for the PC
    /// name.
    /// </summary>
    internal Func<string, bool>? ConfirmRemovePcOverride { get; set; }

    /// <summary>
    /// When set, it skips the service's refusal check, performs the removal itself, and also makes
    /// the remove action available without a page source.
    /// </summary>
    internal Func<string, FolderAddResult>? RemovePcOverride { get; set; }

    internal Func<string, FolderAddResult>? AddPcBackOverride { get; set; }

    /// <summary>The last question asked before removing a PC from the network.</summary>
    internal string? LastRemovePcQuestion { get; private set; }

    /// <summary>
    /// The steps run in order: manager check, service refusal, record the question, confirm,
    /// perform, report. A failure at any step leaves the popup open with a message. Success closes
    /// the popup if this view is still shown, puts the result on the page, marks history stale and
    /// refreshes.
    /// </summary>
    internal void RemovePcFromPopup(FloSyncAccessView? view, string id, string name)
    {
        if (!IsManager())
        {
            view?.ShowMessage("Only an admin or the owner can make changes.", true);
            return;
        }

        var refusal = RemovePcOverride is null ? _source?.RemovePcRefusal(id) : null;
        if (refusal is not null)
        {
            view?.ShowMessage(refusal, true);
            return;
        }

        var question = RemovedPcs.Question(name);
        // Stored before asking, so it can be read even when the answer is no or no dialog could be
        // shown.
        LastRemovePcQuestion = question;

        bool confirmed;
        if (ConfirmRemovePcOverride is not null)
        {
            confirmed = ConfirmRemovePcOverride(name);
        }
        else if (!CanShowDialogs)
        {
            // Without a running app no dialog can appear, so the question is logged and counted as
            // a no.
            WarnLog("[FloSync] remove PC question not shown (no running Syderio app): " + name);
            confirmed = false;
        }
        else
        {
            confirmed = FloSyncDeleteDialogs.ConfirmDanger(Window.GetWindow(this), "Remove " + name + " from the network",
                question, RemovedPcs.YesText(name), null);
        }
        if (!confirmed) return;

        // The override result comes first, then the service, then a fixed failure result when
        // neither exists.
        var result = RemovePcOverride?.Invoke(id)
            ?? _source?.RemovePcFromNetwork(id, FloSyncAccess.CanEdit(IsManager()))
            ?? new FolderAddResult(false, "FloSync is not running on this PC.", null);
        if (!result.Ok)
        {
            view?.ShowMessage(result.Message, true);
            return;
        }

        // An access popup opened since then is left alone.
        if (view is not null && ReferenceEquals(OpenAccessView, view)) HidePopup();
        ShowAddMessage(result.Message, false);
        _historyReadUtc = DateTime.MinValue;
        if (_source is not null) RefreshAsync();
    }
}
