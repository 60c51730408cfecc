using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    /// A folder's panel: the folder's head, then the people under it. The
    /// people redraw from the snapshot given here.
    private UIElement PeoplePanel(FloSyncSnapshot s, FolderRow row)
    {
        _peoplePanel.Tag = "folder-panel:" + row.Id;
        // The head is rebuilt on every call, while the parts FillPeople draws are kept when their
        // signatures match, so the same panel object can be handed back each time.
        _peopleHead.Children.Clear();
        _peopleHead.Children.Add(BuildFolderHead(s, row));
        FillPeople(s, row);
        return _peoplePanel;
    }

    /// <summary>Set the names box; the list under it redraws on the next snapshot.</summary>
    internal void SetPeopleSearch(string text) => _peopleSearch.Text = text;

    /// <summary>Answer a chip: redraw the list from the last snapshot right away.</summary>
    internal void SetPeopleFilter(PeopleFilter? f)
    {
        _peopleFilter = f;
        // With no snapshot seen yet only the chip is remembered, and the next FillPeople uses it.
        if (_peopleNow is { } n) FillPeople(n.Snap, n.Folder);
    }

    /// <summary>The chip in force (for the tests that check the view's choices).</summary>
    internal PeopleFilter? PeopleFilterNow => _peopleFilter;

    /// <summary>Fill the people under the head: the summary, the problem lines, the
    /// cloud rows and the servers, then the chips and the list. Each part is redrawn
    /// only when its signature changes.</summary>
    private void FillPeople(FloSyncSnapshot s, FolderRow row)
    {
        // Keep the snapshot and row so a chip click can redraw at once without waiting for the
        // next snapshot.
        _peopleNow = (s, row);
        var folder = row.Folder;
        var slice = FloSyncFolderPeople.Build(s, folder, DateTime.UtcNow,
            id => RemovingOf(s, id, folder.Id), id => WaitReasonOf(s, id, folder.Id), PartsLookup(folder));
        // OneDrive sorts first, Google Drive second, any other provider after, and by name within
        // each provider.
        var cloud = s.Cloud.Where(StorageRowVisible)
            .OrderBy(c => c.Provider == CloudProvider.OneDrive ? 0 : c.Provider == CloudProvider.GoogleDrive ? 1 : 2)
            .ThenBy(c => c.Name).ToList();
        // Only cloud copies whose line for this folder reads as an error become red problem lines.
        var me = cloud.Select(c => (c, st: CloudCopyText.FolderStatusLine(c, folder.Id))).Where(x => x.st.Error && x.st.Line.Length > 0).ToList();

        // The signature holds everything the top block draws, including the manager check, because
        // the cloud rows and server menus depend on it; if any of these changes, the whole block
        // is rebuilt.
        var top = folder.Id + "|" + slice.Summary + "\n" + string.Join("\n", slice.Problems.Select(p => p.Name + ":" + p.Problem))
                + "\n" + string.Join("\n", me.Select(x => x.c.Name + x.st.Line))
                + "\n" + string.Join("\n", cloud.Select(c => c.Provider + "|" + c.Name + "|" + CloudCopyText.FolderStatusLine(c, folder.Id) + "|" + c.State + "|" + c.Linked + c.Allocated + "|" + c.Text + "|" + IsManager()))
                + "\n" + string.Join("\n", slice.Servers.Select(PersonSig));
        if (top != _peopleTopSig)
        {
            _peopleTopSig = top;
            _peopleTop.Children.Clear();
            _peopleTop.Children.Add(new TextBlock { Text = slice.Summary, Foreground = DText, FontSize = 12.5,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4), Tag = "people-summary" });
            foreach (var p in slice.Problems)
                _peopleTop.Children.Add(ProblemLine(p.Name, p.Problem, p.Status.Holding || p.Problem.StartsWith("Removing", StringComparison.Ordinal) ? DAmber : DRed));
            foreach (var x in me)
                _peopleTop.Children.Add(ProblemLine(x.c.Name, x.st.Line, DRed));
            // With no cloud copies, desktop PCs see a greyed row saying the cloud is not available
            // here; the server's window shows nothing.
            if (cloud.Count > 0)
                foreach (var c in cloud) _peopleTop.Children.Add(CloudRow(c, folder.Id));
            else if (!_serverWindow)
                _peopleTop.Children.Add(ComputerRow(false, "Available on desktop PCs", Icon("device-cloud-48.png", 28, DLine, 14), "Cloud (OneDrive / Google Drive)", false, "not available"));
            foreach (var p in slice.Servers) _peopleTop.Children.Add(PersonRow(s, folder, p));
        }

        // A small folder has no chips or search, because every person is listed.
        _peopleTools.Visibility = slice.Small ? Visibility.Collapsed : Visibility.Visible;
        // The chips only need redrawing when the chip in force or the small flag changes, since
        // the faces are fixed.
        var chipKey = slice.Small + "|" + _peopleFilter;
        if (!slice.Small && chipKey != _peopleChipsSig)
        {
            _peopleChipsSig = chipKey;
            _peopleChips.Children.Clear();
            foreach (var f in new[] { PeopleFilter.All, PeopleFilter.HasIt, PeopleFilter.DoesNotHaveIt, PeopleFilter.Offline })
            {
                var face = FloSyncFolderPeople.FilterText(f);
                // Copy the loop value so each click handler holds its own filter.
                var open = f;
                var chip = DarkButton(face, _peopleFilter == f, 24);
                chip.Tag = "people-filter:" + f;
                chip.Margin = new Thickness(0, 0, 6, 0);
                chip.Click += (_, _) => SetPeopleFilter(open);
                _peopleChips.Children.Add(chip);
            }
        }

        // Without a search or a filter a large list shows only a hint.
        var shown = FloSyncFolderPeople.Visible(slice, _peopleFilter, _peopleSearch.Text);
        // Placeholder mode applies only to a large list with no chip chosen and a blank or
        // whitespace-only search.
        var placeholder = !slice.Small && !_peopleFilter.HasValue && _peopleSearch.Text.Trim().Length == 0;
        // The placeholder flag and the total are in the key so that going between the hint and the
        // list, or a change in the count shown in the hint, also redraws.
        var listKey = folder.Id + "|" + placeholder + "|" + slice.Total + "|" + string.Join("\n", shown.Select(PersonSig));
        if (listKey == _peopleListSig) return;
        _peopleListSig = listKey;
        _peopleList.Children.Clear();
        if (placeholder)
        {
            _peopleList.Children.Add(new TextBlock {
                Text = "Search for a name, or pick a filter, to see the " + slice.Total.ToString("N0", CultureInfo.InvariantCulture) + " people.",
                Foreground = DimTextBrush, FontSize = 12, Margin = new Thickness(0, 2, 0, 2), Tag = "people-hint", TextWrapping = TextWrapping.Wrap });
            // No rows are drawn under the hint, even when the filtered list is not empty.
            return;
        }
        // An empty match shows a hint line, and the loop below then adds nothing.
        if (shown.Count == 0)
            _peopleList.Children.Add(new TextBlock { Text = "Nobody matches.", Foreground = DimTextBrush, FontSize = 12, Margin = new Thickness(0, 2, 0, 2), Tag = "people-hint" });
        foreach (var p in shown) _peopleList.Children.Add(PersonRow(s, folder, p));
    }

    /// <summary>What has to show for one computer line, so the list redraws
    /// when the computer's own circumstances do (and its menu is rebuilt then).</summary>
    private static string PersonSig(FolderPerson p)
        => p.Device.DeviceId + "|" + p.Name + "|" + p.Online + "|" + p.Status + "|" + p.Problem + "|" + p.Device.KeepAll + "|" + p.Device.CustomName
            + "|" + (p.Device.InBytesPerSec > 1024 || p.Device.OutBytesPerSec > 1024
                ? Math.Round(p.Device.InBytesPerSec / 1024) + "/" + Math.Round(p.Device.OutBytesPerSec / 1024) : "");

    /// <summary>One problem line: a coloured dot, who, and what is wrong.</summary>
    private static UIElement ProblemLine(string who, string what, Brush color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 1, 0, 1), Tag = "people-problem" };
        row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = color, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = who + ": " + what, Foreground = DText, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 560, ToolTip = who + ": " + what });
        return row;
    }

    /// <summary>One computer's line under a folder. Its menu offers renaming,
    /// always keeping all files on the computer, and taking parts of the folder
    /// away from it.</summary>
    private UIElement PersonRow(FloSyncSnapshot s, FloSyncFolderView folder, FolderPerson p)
    {
        var d = p.Device;
        var list = new List<(string Face, Action Run)>();
        if (CanRenameId(d.DeviceId)) list.Add(("Rename...", () => RenameDevice(d.DeviceId)));
        // The keep-all choice is never offered for this PC or for a server, and only to a manager
        // when there is a source.
        if (IsManager() && _source != null && !d.IsThisPc && !p.IsServer)
            list.Add((d.KeepAll ? "Stop keeping all files on this computer" : "Always keep all files on this computer", () => ToggleComputerKeepAll(d)));
        // Taking a bit of a folder away names the bits the computer has.
        if (p.HasPart && IsManager() && TickStore != null)
            list.Add(($"Take {SubFolderTicks.PartText(folder.RelativePath, p.Parts).Replace(" only", "")} away from {d.Name}...", () => TakePartsAway(d.DeviceId, d.Name, folder.RelativePath, p.Parts)));
        UIElement? menu = list.Count > 0 ? RowMenu(list.ToArray()) : null;
        // A second line appears only when the computer has both a machine name and a custom name;
        // it shows the user label with the machine in brackets when there is a label.
        var second = string.IsNullOrWhiteSpace(d.Machine) ? null
            : d.CustomName == null ? null
            : d.CustomName + ": " + (d.UserLabel.Length > 0 ? d.UserLabel + " (" + d.Machine + ")" : d.Machine);
        var st = p.Status;
        var keeping = st.Ticked;
        // Tooltip order: a folder with no device lists goes to every PC; otherwise the text is
        // ticked, then holding, then has-a-part (the status tip), then not kept. The icon is
        // purple only when the computer is online and ticked.
        var row = ComputerRow(keeping, folder.DeviceIds == null && folder.TickedDeviceIds == null ? "All company PCs get this folder" : keeping ? "This computer gets this folder" : st.Holding ? "This computer does not get this folder any more; it still has it and is letting go of it" : p.HasPart ? st.Tip : "This computer does not get this folder", Icon(p.IsServer ? "device-server-48.png" : "device-pc-48.png", 28, p.Online && keeping ? DPurpleSoft : DLine, 6),
            p.Name, p.Online && (keeping || st.Holding), st.Text,
            (keeping || st.Holding) && !d.IsThisPc && d.Connected && (d.InBytesPerSec > 1024 || d.OutBytesPerSec > 1024)
                ? "↓ " + Speed(d.InBytesPerSec) + "  ↑ " + Speed(d.OutBytesPerSec) : null,
            !keeping && !st.Holding && !p.HasPart, menu, st.Tip, false, second, keeping);
        // The tag names the row by device id so that it can be found again.
        if (row is FrameworkElement fe) fe.Tag = "person:" + d.DeviceId;
        return row;
    }

    // The folder's title band: its status line, the This PC line (not on the
    // server's window), the source line and warnings, and the Open and menu buttons.
    private UIElement BuildFolderHead(FloSyncSnapshot? s, FolderRow row)
    {
        var folder = row.Folder;
        var head = new Grid { Margin = new Thickness(14, 10, 14, 4) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = StatusLine(s, folder),
            Foreground = row.Health == FolderHealth.Problem ? DRed : DGrey,
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = folder.Status,
        });
        if (!_serverWindow)
            left.Children.Add(new TextBlock { Text = row.ThisPcText, Foreground = DGrey, FontSize = 12, Margin = new Thickness(0, 2, 0, 0), Tag = "folder-this-pc" });
        if (!string.IsNullOrEmpty(row.SourceText))
            left.Children.Add(new TextBlock
            {
                Text = row.SourceText, Foreground = folder.Source?.Problem == true ? DRed : DGrey,
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0),
                ToolTip = row.SourceText, Tag = "folder-source",
            });
        // A trial folder shows the on-demand line.
        if (folder.IsTrial && s?.OnDemand is { Mode: not OnDemandMode.Off })
            left.Children.Add(new TextBlock
            {
                Text = OnDemandLine(s.OnDemand),
                Foreground = DGrey, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0), ToolTip = s.OnDemand.Text,
            });
        if (!string.IsNullOrEmpty(folder.Warning))
            left.Children.Add(new TextBlock { Text = folder.Warning, Foreground = DRed, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        // A folder kept in place gets its Keep-all switch and any problem with it.
        if (folder.InPlace != null) left.Children.Add(KeepAllSwitch(folder));
        if (!string.IsNullOrEmpty(folder.InPlace?.Problem))
            left.Children.Add(new TextBlock { Text = folder.InPlace.Problem, Foreground = DRed, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        if (folder.ServerPlaceholdersOnly)
            left.Children.Add(new TextBlock { Text = "The server keeps only placeholders of this folder.", Foreground = DGrey, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        head.Children.Add(left);

        var open = DarkButton("Open", false, 26);
        open.ToolTip = folder.LocalPath;               // it opens the folder here on this computer
        open.Click += (_, _) =>
        {
            // Shell execute lets the system open the folder path in its file browser; if that
            // fails, the user is told instead of the error going up.
            try { Process.Start(new ProcessStartInfo(folder.LocalPath) { UseShellExecute = true }); }
            catch (Exception ex) { Say("Could not open the folder: " + ex.Message, MessageBoxButton.OK, MessageBoxImage.None); }
        };
        var menu = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        menu.Children.Add(open);
        var items = new List<(string Face, Action Run)>();
        // Trial folders get no server-copy choice.
        if (IsManager() && _source != null && !folder.IsTrial)
            items.Add((folder.ServerPlaceholdersOnly ? "Server keeps every file of this folder" : "Server keeps only placeholders of this folder...",
                () => ChangeServerCopy(folder)));
        // Only the owner decides keeping on every PC, and not on the server's
        // own window.
        if (IsOwner() && _source != null && !_serverWindow)
            items.Add((KeepOnEveryPcMenuText, () => ChangeKeepOnEveryPc(folder)));
        // The menu button appears only when there is at least one item; Open is always there.
        if (items.Count > 0) menu.Children.Add(RowMenu(items.ToArray()));
        Grid.SetColumn(menu, 1);
        head.Children.Add(menu);
        return head;
    }

    /// <summary>The folders as the trees read them; null takes them from the
    /// trees, as the app does. A test builds its own here without any trees.</summary>
    internal Func<IReadOnlyList<DriveFolderRow>>? DriveFoldersOverride { get; set; }

    /// <summary>What "stop keeping this folder" asks for, by folder id. A test
    /// sets its own here.</summary>
    internal Func<string, FolderAddResult>? RemoveFolderOverride { get; set; }

    /// <summary>
    /// The label comes from the source's site root with the trailing backslash removed; without a
    /// source it uses the company drive's server root or desktop root, depending on the window.
    /// </summary>
    private string DriveLabel() => _source != null ? FloSyncAccess.RootOf(_source.Site).TrimEnd('\\')
        : _serverWindow ? CompanyDrive.Current.ServerRoot : CompanyDrive.Current.Root;
    private IFolderTree? ListTree() => AccessTreeOverride ?? _source?.DriveTree;

    /// <summary>The rows the folder list shows: the override's, else the first-level folders of
    /// the tree a test handed in, else the source's own drive rows; with none of these, no rows.</summary>
    private IReadOnlyList<DriveFolderRow> DriveFolders()
        => DriveFoldersOverride?.Invoke()
            ?? (AccessTreeOverride is { } t
                ? DriveFolderRows.Build(t.Children(""), _ => false, AccessFolderList())
                : _source?.DriveFolders() ?? Array.Empty<DriveFolderRow>());
}
