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
using Syderio.Modules.FloSync.Services;
using Forms = System.Windows.Forms;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// What the page last read of the links shared outside the company: the links, the public host
/// they are opened on, when they were read, whether a read is running, and what went wrong. The
/// tokens of links made on this computer are kept beside them.
/// </summary>
internal sealed record SharedLinksRead(
    IReadOnlyList<ShareLink> Links,
    string? Host,
    DateTime ReadUtc,
    bool Reading,
    string Error,
    bool Missing = false)
{
    public IReadOnlyDictionary<Guid, string> Tokens { get; init; } = new Dictionary<Guid, string>();
}


public sealed partial class FloSyncView
{
    /// <summary>The tree card under a drive row, and what it is built from.</summary>
    private sealed partial class FileRowBuilder
    {
        public FloSyncView Owner;
        public string relativePath;
        public int depth;
        public List<(FloSyncFileEntry, string, int, string)> lines;
        public Dictionary<string, SubTickView> ticks;
    }

    // ---- the computer lines under a folder and the cloud -------------------------------------

    /// <summary>
    /// One line for a computer or a cloud copy: the icon (its tooltip says whether the place gets
    /// the folder), the name with an optional second line, the status, the speed while it moves,
    /// and its menu. A place that does not get the folder is dimmed.
    /// </summary>
    private UIElement ComputerRow(bool on, string detail, FrameworkElement icon, string name, bool lit, string status,
        string? speed = null, bool dim = false, UIElement? menu = null, string? tip = null, bool problem = false,
        string? second = null, bool ticked = false)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4), MinHeight = 34 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.ToolTip = detail;
        icon.Opacity = on ? 1 : 0.6;
        row.Children.Add(icon);

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        names.Children.Add(new TextBlock
        {
            Text = name,
            Foreground = lit ? DText : DGrey,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Tag = "row-name",
        });
        if (!string.IsNullOrEmpty(second))
            names.Children.Add(new TextBlock { Text = second, Foreground = DimTextBrush, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(speed))
            names.Children.Add(new TextBlock { Text = speed, Foreground = DGrey, FontSize = 11, Tag = "row-speed" });
        Grid.SetColumn(names, 1);
        row.Children.Add(names);

        var state = new TextBlock
        {
            Text = (ticked ? "✓ " : "") + status,
            Foreground = problem ? DRed : lit ? DText : DGrey,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Tag = "row-status",
        };
        Grid.SetColumn(state, 2);
        row.Children.Add(state);
        if (menu is not null)
        {
            Grid.SetColumn(menu, 3);
            row.Children.Add(menu);
        }
        if (!string.IsNullOrEmpty(tip)) row.ToolTip = tip;
        if (dim) row.Opacity = 0.55;
        return row;
    }

    // ---- storage --------------------------------------------------------------------------------

    /// <summary>The company copy at a provider on this PC, or null when this PC has none.</summary>
    private CloudCopyService? CloudOf(CloudProvider p) => _service?.CloudCopies.FirstOrDefault(c => c.Provider == p);

    /// <summary>Asks the manager to confirm that the provider becomes the company's copy.</summary>
    private bool AskCompanyShare(CloudProvider p)
        => Say("Connect " + CloudProviderInfo.DisplayName(p) + " as the company's copy of the Flo drive? "
               + "One computer keeps it up to date, and every company folder is copied there.",
               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Stops the company copy at a provider, after the manager agrees.</summary>
    private void UnlinkCompanyCloud(CloudProvider p, string runnerName)
    {
        if (CloudOf(p) is not { } c || !IsManager()) return;
        if (Say("Unlink " + CloudProviderInfo.DisplayName(p) + " from the company? " + runnerName
                + " stops copying the folders there. What is already there stays.",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var result = c.UnlinkCompany(IsManager());
        if (result.Ok) _service?.RecordCloudChange(p, "unlinked:");
        ShowStorageMessage(result.Message, !result.Ok);
        _ = RefreshAsync();
    }

    /// <summary>Takes this PC off a provider, after asking.</summary>
    private void DisconnectCloud(CloudProvider p)
    {
        if (CloudOf(p) is not { } c) return;
        if (Say("Unlink this PC from " + CloudProviderInfo.DisplayName(p) + "? Its files there stay.",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = c.Disconnect();
        ShowStorageMessage(result.Message, !result.Ok);
        _ = RefreshAsync();
    }

    /// <summary>
    /// The service asks, possibly from the background, which computer keeps the copy going; the
    /// question is put on the page's own thread.
    /// </summary>
    private Task<HandoverTarget?> PickHandoverAsync(IReadOnlyList<HandoverTarget> targets)
        => Dispatcher.InvokeAsync(() => ChooseComputerOverride != null
            ? ChooseComputerOverride(targets)
            : PickSyncingComputer(targets, null)).Task;

    /// <summary>A small list of the computers that can keep the copy; null when cancelled.</summary>
    private HandoverTarget? PickSyncingComputer(IReadOnlyList<HandoverTarget> targets, CloudProvider? provider)
    {
        if (targets.Count == 0) return null;
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] computer choice not shown (no running Syderio app)");
            return null;
        }
        var win = NewDialog("Which computer keeps it going?", 380);
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock
        {
            Text = "Which computer keeps " + (provider is { } p ? CloudProviderInfo.DisplayName(p) : "the copy") + " up to date?",
            Foreground = Ink,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        var list = new ListBox { MinHeight = 90, MaxHeight = 220 };
        foreach (var t in targets)
            list.Items.Add(t.IsThisPc ? t.Name + " (this PC)" : t.IsServer ? t.Name + " (server)" : t.Name);
        list.SelectedIndex = 0;
        stack.Children.Add(list);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var ok = SmallButton("Choose", true);
        var cancel = SmallButton("Cancel", true);
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += (_, _) => win.DialogResult = list.SelectedIndex >= 0;
        row.Children.Add(cancel);
        row.Children.Add(ok);
        stack.Children.Add(row);
        win.Content = stack;
        return win.ShowDialog() == true && list.SelectedIndex >= 0 ? targets[list.SelectedIndex] : null;
    }

    /// <summary>Asks before a folder that already carries a link is linked again.</summary>
    private bool ConfirmUnlink(CloudProvider p, PersonalLink existing, string why)
    {
        var ask = why + " Unlink it there and link it to " + CloudProviderInfo.DisplayName(p) + " instead?";
        return ConfirmUnlinkOverride is not null
            ? ConfirmUnlinkOverride(ask)
            : Say(ask, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    // ---- adding folders ---------------------------------------------------------------------------

    /// <summary>Test hook: the folder the add button picks, instead of the folder window.</summary>
    internal Func<string?>? PickFolderToAddOverride { get; set; }

    /// <summary>The drop box under the folder list: drop a folder of the drive on it to add it.</summary>
    private void BuildAddArea()
    {
        var title = new TextBlock
        {
            Text = "Drop a folder here to add it to " + ListTitle,
            Foreground = DText,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var inside = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        inside.Children.Add(title);
        inside.Children.Add(_dropSub);
        _dropBox = new Border
        {
            Background = DBody,
            BorderBrush = DLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = inside,
            AllowDrop = true,
            Tag = "drop-box",
        };
        _dropBox.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        _dropBox.Drop += (_, e) =>
        {
            e.Handled = true;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            foreach (var path in paths.Where(Directory.Exists)) AddFolderPath(path);
        };
        _dropHost.Children.Add(_dropBox);
    }

    /// <summary>The drop box shows only to the people who may add, while FloSync runs.</summary>
    private void UpdateAddArea(FloSyncSnapshot? s)
    {
        if (_serverWindow) return;
        var canAdd = _service is not null && s?.Problem is null && IsManager();
        _dropHost.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        _dropSub.Text = "Only folders on " + DriveLabel() + " can be added. Everyone who gets the folder sees it within a minute.";
    }

    /// <summary>The add button: a folder window on the drive, then the same add as a drop.</summary>
    private void PickFolderToAdd()
    {
        string? picked;
        if (PickFolderToAddOverride is not null)
        {
            picked = PickFolderToAddOverride();
        }
        else if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] folder picker not shown (no running Syderio app)");
            return;
        }
        else
        {
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Choose a folder on " + DriveLabel() + " to add",
                UseDescriptionForTitle = true,
                SelectedPath = CompanyDrive.Current.RootWithSlash,
                ShowNewFolderButton = true,
            };
            picked = dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }
        if (!string.IsNullOrWhiteSpace(picked)) AddFolderPath(picked);
    }

    private void AddFolderPath(string path)
    {
        if (!IsManager()) { ShowAddMessage("Only an admin or the owner can make changes.", true); return; }
        if (_service is null) { ShowAddMessage("FloSync is not running on this PC.", true); return; }
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        FolderAddResult result;
        try { result = _service.AddFolder(path, name, IsOwner()); }
        catch (Exception ex) { result = new FolderAddResult(false, "The folder could not be added: " + ex.Message); }
        ShowAddMessage(result.Message, !result.Ok);
        _driveRowsReadUtc = DateTime.MinValue;
        _ = RefreshAsync();
    }

    /// <summary>Test hook: the folder picked inside a shared folder.</summary>
    internal static Func<FloSyncFolderView, string?>? PickFolderInsideOverride { get; set; }

    /// <summary>A folder window that starts in the shared folder; null when cancelled.</summary>
    private static string? PickFolderInside(FloSyncFolderView folder)
    {
        if (PickFolderInsideOverride is not null) return PickFolderInsideOverride(folder);
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose a folder inside " + folder.Name,
            UseDescriptionForTitle = true,
            SelectedPath = folder.LocalPath,
            ShowNewFolderButton = false,
        };
        return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// The owner lists the folders inside a shared folder that every PC keeps in full. The list is
    /// checked before it is saved.
    /// </summary>
    private void ChangeKeepOnEveryPc(FloSyncFolderView folder)
    {
        if (_source is null || !IsOwner()) return;
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] keep-on-every-PC window not shown (no running Syderio app)");
            return;
        }
        var win = NewDialog(KeepOnEveryPcMenuText.TrimEnd('.') + ": " + folder.Name, 440);
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock
        {
            Text = "Every PC that gets \"" + folder.Name + "\" keeps these folders in full, so they open without waiting.",
            Foreground = Grey,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        var picker = new FolderPickerDialog
        {
            folder = folder,
            list = new ListBox { MinHeight = 120, MaxHeight = 260 },
            paths = new List<string>(),
            error = new TextBlock { Foreground = RedDark, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) },
            win = win,
        };
        picker.paths.AddRange(_source.AllCompanyFolders().FirstOrDefault(picker.MatchesFolder)?.KeepOnEveryPc ?? Enumerable.Empty<string>());
        picker.RefreshList();
        stack.Children.Add(picker.list);
        var edit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var add = SmallButton("Add...", true);
        add.Margin = new Thickness(0);
        add.Click += picker.OnAddClick;
        var remove = SmallButton("Remove", true);
        remove.Click += picker.OnRemoveClick;
        edit.Children.Add(add);
        edit.Children.Add(remove);
        stack.Children.Add(edit);
        stack.Children.Add(picker.error);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var ok = SmallButton("Save", true);
        var cancel = SmallButton("Cancel", true);
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += picker.OnOkClick;
        row.Children.Add(cancel);
        row.Children.Add(ok);
        stack.Children.Add(row);
        win.Content = stack;
        if (win.ShowDialog() != true) return;
        var error = _source.SetKeepOnEveryPc(folder.Id, picker.paths, IsOwner());
        ShowAddMessage(error ?? "Saved: every PC keeps " + picker.paths.Count + " folder(s) of \"" + folder.Name + "\" in full.", error != null);
        _ = RefreshAsync();
    }

    // ---- a folder on the list ---------------------------------------------------------------------

    /// <summary>Takes a folder that no computer has any more off every computer's list.</summary>
    private void ClearRow(string path, string name)
    {
        if (!IsManager()) { ShowAddMessage("Only an admin or the owner can make changes.", true); return; }
        if (_source is null && ClearOverride is null) { ShowAddMessage("FloSync is not running on this PC.", true); return; }
        if (!Confirm("clear:" + name, "Take \"" + name + "\" off every computer's list of folders? Nothing is deleted.")) return;
        var result = ClearOverride?.Invoke(path) ?? _source!.ClearForEveryone(path, IsOwner());
        ShowAddMessage(result.Message, !result.Ok);
        _driveRowsReadUtc = DateTime.MinValue;
        _ = RefreshAsync();
    }

    /// <summary>"Delete for everyone..." on a folder line: the folder goes the way of every delete
    /// everywhere - from the cloud first, then from every computer - after the same question.</summary>
    private void DeleteRow(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path)) { ShowAddMessage("\"" + name + "\" has no place on the drive to delete.", true); return; }
        DeleteEverywhere(new[] { path });
    }

    /// <summary>Whether a device can be renamed here: by a manager, or this PC by its own user.</summary>
    private bool CanRenameId(string id)
        => _source is not null
           && !AccessTargets.IsCloud(id) && !AccessTargets.IsPhone(id)
           && (IsManager() || (_last?.Devices.Any(d => d.IsThisPc && string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase)) ?? false));

    /// <summary>Test hook: the new name instead of the name window.</summary>
    internal Func<string, string?>? RenameOverride { get; set; }

    /// <summary>Asks for a computer's new name and saves it; the saved name, or null.</summary>
    private string? RenameDevice(string id)
    {
        if (_source is null || !CanRenameId(id)) return null;
        var current = TargetName(id);
        string? name = RenameOverride is not null
            ? RenameOverride(current)
            : CanShowDialogs ? PromptText("Rename computer", "The name everyone sees for this computer:", current) : null;
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == current) return null;
        var error = _source.Rename(id, name.Trim(), IsManager());
        if (error != null)
        {
            Say(error);
            return null;
        }
        _ = RefreshAsync();
        return name.Trim();
    }

    /// <summary>A one-line text window; null when cancelled.</summary>
    private string? PromptText(string title, string question, string value)
    {
        var win = NewDialog(title, 380);
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = question, Foreground = Ink, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        var box = new TextBox { Text = value, FontSize = 13, Padding = new Thickness(4), MaxLength = 80 };
        stack.Children.Add(box);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var ok = SmallButton("Save", true);
        var cancel = SmallButton("Cancel", true);
        ok.IsDefault = true;
        cancel.IsCancel = true;
        ok.Click += (_, _) => win.DialogResult = true;
        row.Children.Add(cancel);
        row.Children.Add(ok);
        stack.Children.Add(row);
        win.Content = stack;
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return win.ShowDialog() == true ? box.Text : null;
    }

    // ---- ticks --------------------------------------------------------------------------------------

    /// <summary>
    /// A company with no access list yet has nothing to lose: the first tick starts one, so a
    /// missing list reads as an empty list that may be added to.
    /// </summary>
    private static AccessRead? EnsureCanAdd(AccessRead? read)
        => read is not null && read.Status == AccessStatus.Missing ? read with { Status = AccessStatus.Ok } : read;

    /// <summary>Only the top folders of the drive carry their own ticks.</summary>
    private static bool IsNotSubFolderPath(string path) => !FloSyncAccess.CanonPath(path).Contains('\\');

    // ---- history --------------------------------------------------------------------------------------

    /// <summary>The history as last read; a read older than HistoryEvery is read again first.</summary>
    private IReadOnlyList<FloSyncHistoryEntry> HistoryNow()
    {
        var now = DateTime.UtcNow;
        if (_source is not null && (_historyEntries is null || now - _historyReadUtc > HistoryEvery || now < _historyReadUtc))
        {
            try { _historyEntries = _source.ReadHistory(); }
            catch (Exception ex) { WarnLog?.Invoke("[FloSync] the history could not be read: " + ex.Message); }
            _historyReadUtc = now;
        }
        return _historyEntries ?? Array.Empty<FloSyncHistoryEntry>();
    }

    /// <summary>
    /// The history for a popup: the page's own read, read again when a change has just been saved
    /// (the read time was reset).
    /// </summary>
    private IReadOnlyList<FloSyncHistoryEntry> HistoryFresh() => HistoryNow();

    // ---- sections at the foot of the page -------------------------------------------------------

    /// <summary>The tray icon and its popups, on or off.</summary>
    private UIElement BuildTraySettings()
    {
        IFloSyncTraySwitches? tray;
        try { tray = FloSyncViewHost.Tray(); }
        catch { tray = null; }
        var panel = new StackPanel { Margin = new Thickness(2, 10, 0, 0), Tag = "tray-settings" };
        if (tray is null) return panel;
        var icon = new CheckBox { Content = "Show the FloSync icon in the taskbar", IsChecked = tray.ShowIcon, Foreground = DGrey, FontSize = 12, Tag = "tray-icon" };
        var popups = new CheckBox { Content = "Show FloSync messages at the taskbar", IsChecked = tray.Popups, Foreground = DGrey, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Tag = "tray-popups" };
        icon.Click += (_, _) => tray.SetShowIcon(icon.IsChecked == true);
        popups.Click += (_, _) => tray.SetPopups(popups.IsChecked == true);
        panel.Children.Add(icon);
        panel.Children.Add(popups);
        return panel;
    }

    /// <summary>The latest file changes, newest first.</summary>
    private UIElement BuildActivity(FloSyncSnapshot? s)
    {
        var box = new StackPanel { Margin = new Thickness(14, 10, 14, 10), Tag = "activity" };
        var events = s?.Events.OrderByDescending(e => e.TimeLocal).Take(PageHistoryLines).ToList() ?? new List<FloSyncEventView>();
        if (events.Count == 0)
            box.Children.Add(new TextBlock { Text = "Nothing has changed recently.", Foreground = DGrey, FontSize = 12 });
        foreach (var e in events)
        {
            box.Children.Add(new TextBlock
            {
                Text = e.TimeLocal.ToString("HH:mm") + "  " + e.Action + "  " + e.File
                       + (string.IsNullOrEmpty(e.FolderName) ? "" : "  (" + e.FolderName + ")"),
                Foreground = DText,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 2),
                ToolTip = e.File,
                Tag = "activity-line",
            });
        }
        return CardBox(box, new Thickness(0, 0, 0, 14));
    }

    /// <summary>The conflict copies FloSync kept beside the files, each with an open link.</summary>
    private UIElement BuildConflicts(FloSyncSnapshot s)
    {
        var box = new StackPanel { Margin = new Thickness(14, 10, 14, 10), Tag = "conflicts" };
        box.Children.Add(new TextBlock
        {
            Text = "Two computers changed these files at the same time. Both versions are kept; open them, keep the right one and delete the other.",
            Foreground = DGrey,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        foreach (var copy in s.ConflictCopies.Take(PageHistoryLines))
        {
            var line = new TextBlock { Foreground = DText, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 2), Tag = "conflict-line" };
            var path = Path.Combine(CompanyDrive.Current.RootWithSlash, copy.RelPath);
            line.Inlines.Add(new Run(path));
            line.Inlines.Add(new Run("  "));
            var open = new Hyperlink(new Run("Show")) { Foreground = DPurpleText };
            open.Click += (_, _) => OpenMyCopyPath(Path.GetDirectoryName(path) ?? path);
            line.Inlines.Add(open);
            box.Children.Add(line);
        }
        return CardBox(box, new Thickness(0, 0, 0, 14));
    }

    // ---- take-over from Resilio --------------------------------------------------------------------

    /// <summary>Moves a Resilio share into FloSync: who gets it is asked first.</summary>
    private void MoveShare(string share)
    {
        if (_service is null) { ShowTakeoverMessage("FloSync is not running on this PC.", problem: true); return; }
        var question = _service.NewTakeoverWhoQuestion(share, IsOwner(), out var why);
        if (question is null)
        {
            ShowTakeoverMessage(why ?? "This share cannot be moved to FloSync now.", problem: true);
            return;
        }
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] move question not shown (no running Syderio app): " + share);
            return;
        }
        var view = new FloSyncTakeoverWhoView(question,
            targets => _service.MoveToFloSyncAsync(share, IsOwner(), targets, question.SourceDeviceId));
        var win = NewDialog("Move " + share + " to FloSync", 520);
        win.Content = view;
        view.CloseRequested += () => win.Close();
        win.ShowDialog();
        if (view.Result is { } result) ShowTakeoverMessage(result.Message, problem: !result.Ok);
        _driveRowsReadUtc = DateTime.MinValue;
        _ = RefreshAsync();
    }

    /// <summary>Ends a finished move: the folder becomes a plain FloSync folder.</summary>
    private void FinishMove(string folderId, string name)
    {
        if (_service is null) return;
        if (!Confirm("finish:" + name, "Finish moving \"" + name + "\"? It becomes a normal FloSync folder and cannot go back to Resilio.")) return;
        var result = _service.FinishTakeover(folderId, IsOwner());
        ShowTakeoverMessage(result.Message, problem: !result.Ok);
        _ = RefreshAsync();
    }

    /// <summary>Gives a moved folder back to Resilio.</summary>
    private void GiveBackShare(string folderId, string name)
    {
        if (_service is null) return;
        if (!Confirm("give-back:" + name, "Give \"" + name + "\" back to Resilio? FloSync stops syncing it.")) return;
        var result = _service.GiveBackToResilio(folderId, IsOwner());
        ShowTakeoverMessage(result.Message, problem: !result.Ok);
        _driveRowsReadUtc = DateTime.MinValue;
        _ = RefreshAsync();
    }

    // ---- my copy ------------------------------------------------------------------------------------

    /// <summary>Test hook: where an opened my-copy wizard goes, instead of a window.</summary>
    internal Action<FloSyncMyCopyView>? MyCopyHost { get; set; }

    /// <summary>Opens the "Bring in my copy" wizard, for one folder or for any.</summary>
    private void OpenMyCopyWizard(string? folderId)
    {
        if (_service is null || !_service.MyCopyAvailable) return;
        MyCopyWizardModel model;
        FloSyncMyCopyHooks hooks;
        try
        {
            model = new MyCopyWizardModel(_service.MyCopyFolders(), folderId);
            hooks = new FloSyncMyCopyHooks
            {
                Preview = (id, old, progress, ct) => _service.PreviewMyCopyAsync(id, old, progress, ct),
                Run = (request, progress, ct) => _service.BringInMyCopyAsync(request.FolderId, request.OldFolder, request.Confirmed, progress, ct),
                StopResilio = _service.StopResilioForMyCopy,
                PickFolder = PickOldFolder,
                Open = OpenMyCopyPath,
            };
        }
        catch (Exception ex)
        {
            ShowAddMessage("The wizard could not start: " + ex.Message, true);
            return;
        }
        var view = new FloSyncMyCopyView(model, hooks);
        if (MyCopyHost is not null) { MyCopyHost(view); return; }
        if (!CanShowDialogs)
        {
            WarnLog?.Invoke("[FloSync] my-copy wizard not shown (no running Syderio app)");
            return;
        }
        var win = NewDialog("Bring in my copy", 560);
        win.Content = view;
        view.CloseRequested += () => win.Close();
        win.ShowDialog();
        _myCopyCache.Clear();
        _myCopyUnfinishedAt = DateTime.MinValue;
        _ = RefreshAsync();
    }

    /// <summary>
    /// The lines under a folder about a copy brought in from this PC: what came in, with links to
    /// open the folder it was kept in, the list of what happened, and to clean up.
    /// </summary>
    private IEnumerable<UIElement> MyCopyLinesOf(string? folderId, string name)
    {
        if (folderId is null || _service is null || !_service.MyCopyAvailable) yield break;
        var now = DateTime.UtcNow;
        if (!_myCopyCache.TryGetValue(folderId, out var cached) || now - cached.At > MyCopyEvery || now < cached.At)
        {
            MyCopySummary? summary = null;
            try { summary = _service.MyCopySummaryOf(folderId); }
            catch { summary = null; }
            cached = (now, summary!);
            _myCopyCache[folderId] = cached;
        }
        if (cached.Summary is not { } sum) yield break;

        var tb = new TextBlock
        {
            Foreground = DGrey,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(32, 2, 14, 6),
            Tag = "my-copy:" + folderId,
        };
        var state = new MyCopyLineState { tb = tb, Owner = this, open = sum.OldRoot, folderId = folderId };
        tb.Inlines.Add(new Run(sum.Line));
        if (!string.IsNullOrEmpty(sum.OldRoot))
        {
            state.AppendSeparator();
            var open = new Hyperlink(new Run("Open my old folder")) { Foreground = DPurpleText };
            open.Click += (_, _) => state.OpenFolder();
            tb.Inlines.Add(open);
        }
        if (!string.IsNullOrEmpty(sum.ListFile))
        {
            state.AppendSeparator();
            var listFile = new ListFileOpenContext { list = sum.ListFile, MyCopyLink = state };
            var list = new Hyperlink(new Run("What happened")) { Foreground = DPurpleText };
            list.Click += (_, _) => listFile.OpenOrWarn();
            tb.Inlines.Add(list);
        }
        if (!_myCopyBusy && sum.CanCleanUp)
        {
            state.AppendSeparator();
            var clean = new Hyperlink(new Run("Clean up")) { Foreground = DPurpleText };
            clean.Click += (_, _) => state.CleanUp();
            tb.Inlines.Add(clean);
        }
        yield return tb;
    }

    /// <summary>A wizard run that stopped half way is named above the folders, until it is finished.</summary>
    private void UpdateMyCopyUnfinished()
    {
        if (_service is null || !_service.MyCopyAvailable || _serverWindow)
        {
            _myCopyUnfinishedHost.Children.Clear();
            return;
        }
        var now = DateTime.UtcNow;
        if (now - _myCopyUnfinishedAt < MyCopyEvery && now >= _myCopyUnfinishedAt) return;
        _myCopyUnfinishedAt = now;
        IReadOnlyList<string> unfinished;
        try { unfinished = _service.MyCopyUnfinished(); }
        catch { unfinished = Array.Empty<string>(); }
        var sig = string.Join("\n", unfinished);
        if (sig == _myCopyUnfinishedSig) return;
        _myCopyUnfinishedSig = sig;
        _myCopyUnfinishedHost.Children.Clear();
        foreach (var line in unfinished)
        {
            var tb = new TextBlock { Foreground = DAmber, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 8), Tag = "my-copy-unfinished" };
            tb.Inlines.Add(new Run(line + " "));
            var go = new Hyperlink(new Run("Carry on")) { Foreground = DPurpleText };
            go.Click += (_, _) => OpenMyCopyWizard(null);
            tb.Inlines.Add(go);
            _myCopyUnfinishedHost.Children.Add(tb);
        }
    }

    /// <summary>The old folder a copy is brought in from: a folder window; null when cancelled.</summary>
    private static string? PickOldFolder()
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose your own copy of the folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>Test hook: what opening a my-copy folder or file does.</summary>
    internal Action<string>? OpenMyCopyOverride { get; set; }

    private void OpenMyCopyFolder(string path) => OpenMyCopyPath(path);

    /// <summary>Opens a folder or a file in Windows; a failure is said on the page.</summary>
    private void OpenMyCopyPath(string path)
    {
        try
        {
            if (OpenMyCopyOverride is not null) OpenMyCopyOverride(path);
            else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowAddMessage("Could not open " + path + ": " + ex.Message, true);
        }
    }

    /// <summary>Removes what a brought-in copy left behind, once the owner of the PC agrees.</summary>
    private async void CleanUpMyCopyAsync(string folderId)
    {
        if (_service is null || _myCopyBusy) return;
        if (!Confirm("my-copy-clean:" + folderId, "Clean up the copy you brought in? The kept old folder and its list are removed from this PC. The company folder is not touched.")) return;
        _myCopyBusy = true;
        SetBusy(true);
        try
        {
            var result = await _service.CleanUpMyCopyAsync(folderId, null, CancellationToken.None);
            ShowAddMessage(result.Message, !result.Ok);
        }
        catch (Exception ex)
        {
            ShowAddMessage("The clean up did not finish: " + ex.Message, true);
        }
        finally
        {
            _myCopyBusy = false;
            SetBusy(false);
            _myCopyCache.Remove(folderId);
            _ = RefreshAsync();
        }
    }
}
