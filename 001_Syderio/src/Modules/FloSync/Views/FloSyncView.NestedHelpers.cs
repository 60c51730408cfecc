/*
 * Nested helper classes give FloSyncView one small object per UI piece (a file panel, a drive row,
 * a dialog, a popup, a list filter). Each object holds the values that piece needs, so event
 * handlers, LINQ filters and dispatcher callbacks can point at its methods. Most helpers keep an
 * Owner reference and forward to the view's own members. Matcher classes hold a single id, path or
 * text and compare items against it. Dialog helpers share their controls with a Window: on bad
 * input they write error text, and they set DialogResult to true only once every check has passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using TextBox = System.Windows.Controls.TextBox;

namespace Syderio.Modules.FloSync.Views;

public sealed partial class FloSyncView : UserControl
{
    private sealed partial class FileRowBuilder
    {
        /// <summary>
        /// Builds the key by joining path, depth offset, label, size, modified ticks, the
        /// NotOnThisPc flag and whether the item is an open folder, so any change in these gives a
        /// different key. With a null entry the middle fields come out empty and the last is False,
        /// for example "a/b|0|x||||False".
        /// </summary>
        internal string BuildLineKey((FloSyncFileEntry, string, int, string) l) =>
            $"{l.Item2}|{l.Item3}|{l.Item4}|{l.Item1?.Size}|{l.Item1?.ModifiedUtc.Ticks}|{l.Item1?.NotOnThisPc}|" +
            $"{(l.Item1?.IsFolder ?? false) && Owner._treeOpen.Contains(l.Item2)}";

        /// <summary>
        /// Tags the panel with "files-panel:" plus the relative path, then adds a one-pixel top
        /// divider, the repair bar when the owner returns one, and a padded stack of rows. Each row
        /// is indented by this builder's depth plus one plus the line's own offset, so a line with
        /// offset 2 under depth 1 sits at level 4.
        /// </summary>
        internal UIElement BuildPanel()
        {
            var panel = new StackPanel { Tag = "files-panel:" + relativePath, Background = DPanel };
            panel.Children.Add(new Border { Height = 1, Background = DLine });
            var repair = Owner.RepairBar(relativePath);
            if (repair is not null) panel.Children.Add(repair);

            var rows = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
            foreach (var line in lines)
            {
                // A path with no entry leaves tick null, so the line is drawn without a tick and
                // no editor follows it.
                ticks.TryGetValue(line.Item2, out var tick);
                rows.Children.Add(Owner.TreeLine(line.Item1, line.Item2, depth + 1 + line.Item3, line.Item4, tick));
                // The tick editor goes directly under its own line, and only for the line whose
                // path equals the view's open tick path when case is ignored.
                if (tick != null && string.Equals(Owner._tickOpenPath, line.Item2, StringComparison.OrdinalIgnoreCase))
                    rows.Children.Add(Owner.TreeTickEditor(tick, depth + 1 + line.Item3));
            }
            panel.Children.Add(rows);
            return panel;
        }
    }

    /// <summary>
    /// Holds the folder path and row grid that the expand arrow and hover handlers of one folder
    /// row need.
    /// </summary>
    private sealed class FolderRowHandlers
    {
        public FloSyncView Owner;
        public string path;
        public Grid RowGrid;

        internal void OnToggleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the routed click from bubbling up to parent
            // elements, so the toggle does not also count as a click on the row.
            e.Handled = true;
            Owner.ToggleTreeFolder(path);
        }

        internal void OnHoverStart(object sender, MouseEventArgs e) => RowGrid.Background = DHover;

        internal void OnHoverEnd(object sender, MouseEventArgs e) => RowGrid.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Captures everything one drive row needs (the list row, its folder data, the open and role
    /// flags and the takeover view) so its divider, row and line filters can be built later from
    /// one object.
    /// </summary>
    private sealed class DriveRowContext
    {
        public DriveListRow row;
        public FloSyncView Owner;
        public FolderRow FolderRowData;
        public bool hasArrow;
        public bool filesOpen;
        public bool peopleOpen;
        public bool owner;
        public bool manager;
        public bool folded;
        public TakeoverFolderView take;
        public Func<SetAsideView, bool> SetAsideFilter;
        public Func<OldCopyView, bool> OldCopyFilter;

        /// <summary>
        /// Indents the divider to match the row depth. Depth 0 starts at the left edge, and depth 2
        /// starts at 14 + 2 × 18 = 50.
        /// </summary>
        internal UIElement BuildDivider() =>
            new Border
            {
                Height = 1,
                Background = DLine,
                Margin = new Thickness(row.Depth == 0 ? 0 : 14 + row.Depth * 18, 0, 0, 0)
            };

        /// <summary>
        /// take is read only when the row is folded. Otherwise no folded line is passed.
        /// </summary>
        internal UIElement BuildDriveRow() =>
            Owner.DriveRowView(row, FolderRowData, hasArrow, filesOpen, peopleOpen, owner, manager, folded ? take.FoldedLine : null);

        /// <summary>
        /// Non-owners always see set-aside lines. Owners stop seeing a line once its clear key has
        /// been cleared.
        /// </summary>
        internal bool IsSetAsideVisible(SetAsideView a) => !owner || !Owner.IsLineCleared(a.ClearKey);

        /// <summary>
        /// Unlike set-aside lines, a cleared old copy is hidden whatever the role.
        /// </summary>
        internal bool IsOldCopyVisible(OldCopyView o) => !Owner.IsLineCleared(o.ClearKey);
    }

    private sealed class SetAsideLineContext
    {
        public SetAsideView SetAside;
        public DriveRowContext DriveRow;

        internal UIElement BuildLine() => DriveRow.Owner.SetAsideLine(SetAside, DriveRow.owner);
    }

    private sealed class OldCopyLineContext
    {
        public OldCopyView OldCopy;
        public DriveRowContext DriveRow;

        internal UIElement BuildLine() => DriveRow.Owner.OldCopyLine(OldCopy);
    }

    /// <summary>
    /// Backs the keep-list folder dialog. paths holds the working list, and list only mirrors it
    /// for display.
    /// </summary>
    private sealed class FolderPickerDialog
    {
        public FloSyncFolderView folder;
        public ListBox list;
        public List<string> paths;
        public TextBlock error;
        public Window win;

        internal bool MatchesFolder(FloSyncFolder f) => f.Id == folder.Id;

        /// <summary>
        /// Rebuilds the list box from paths. Each add or remove calls it, so the box never drifts
        /// from the list.
        /// </summary>
        internal void RefreshList()
        {
            list.Items.Clear();
            foreach (var path in paths)
                list.Items.Add(path);
        }

        /// <summary>
        /// A null pick means the user backed out. A null relative path means the pick lies outside
        /// the synced folder, and then the reason text is shown instead.
        /// </summary>
        internal void OnAddClick(object sender, RoutedEventArgs e)
        {
            error.Text = "";
            var picked = PickFolderInside(folder);
            if (picked == null) return;
            var relative = KeepOnEveryPcInput.RelativeInside(folder.LocalPath, picked, out var problem);
            if (relative == null)
            {
                error.Text = problem;
                return;
            }
            // Duplicates are compared ignoring case, so "Docs" and "docs" are stored once.
            if (!paths.Contains(relative, StringComparer.OrdinalIgnoreCase))
                paths.Add(relative);
            RefreshList();
        }

        internal void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            error.Text = "";
            if (list.SelectedItem is string sel)
            {
                // Removes every entry equal to the selection when case is ignored, not just the
                // first.
                paths.RemoveAll(p => string.Equals(p, sel, StringComparison.OrdinalIgnoreCase));
                RefreshList();
            }
        }

        internal void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Check signals failure with null plus a problem text, and the dialog then stays open.
            // Setting DialogResult closes a window shown through ShowDialog.
            if (FolderKeepList.Check(paths, out var problem) == null)
            {
                error.Text = problem;
                return;
            }
            win.DialogResult = true;
        }
    }

    private sealed class MyCopyLineState
    {
        public TextBlock tb;
        public FloSyncView Owner;
        public string open;
        public string folderId;

        internal void AppendSeparator() => tb.Inlines.Add(new Run(" - "));

        internal void OpenFolder() => Owner.OpenMyCopyFolder(open);

        internal void CleanUp() => Owner.CleanUpMyCopyAsync(folderId);
    }

    private sealed class ListFileOpenContext
    {
        public string list;
        public MyCopyLineState MyCopyLink;

        /// <summary>
        /// Opens the list only if the file already exists. Otherwise it tells the user it is not
        /// there yet.
        /// </summary>
        internal void OpenOrWarn()
        {
            if (File.Exists(list))
            {
                MyCopyLink.Owner.OpenMyCopyPath(list);
                return;
            }
            MyCopyLink.Owner.ShowAddMessage("The list is not there (yet): " + list, true);
        }
    }

    private sealed class MenuItemHeaderMatcher
    {
        public string text;

        /// <summary>
        /// Uses static object.Equals, so a null header is handled and a header that is not an equal
        /// string never matches.
        /// </summary>
        internal bool HasHeader(MenuItem m) => Equals(m.Header, text);
    }

    private sealed class PhoneTargetMatcher
    {
        public string TargetId;

        /// <summary>
        /// Target ids are compared ordinally and with case, unlike device ids elsewhere here.
        /// </summary>
        internal bool MatchesTarget(FloSyncPhoneView p) => string.Equals(p.TargetId, TargetId, StringComparison.Ordinal);
    }

    private sealed class SharedLinksLoader
    {
        public FloSyncView Owner;
        public IShareContext ctx;

        internal SharedLinksRead ReadLinks() => Owner.ReadSharedLinks(ctx);

        /// <summary>
        /// A faulted or cancelled read keeps the current links but marks them not reading, stamps
        /// the time and sets an error. Result is read only after a successful completion, so it
        /// does not throw here. The apply step is posted through BeginInvoke, which runs it on the
        /// view's dispatcher thread.
        /// </summary>
        internal void OnLinksRead(Task<SharedLinksRead> t)
        {
            var applier = new SharedLinksApplier
            {
                Loader = this,
                read = t.IsCompletedSuccessfully
                    ? t.Result
                    : Owner._sharedLinks with { Reading = false, ReadUtc = DateTime.UtcNow, Error = "could not be read" }
            };
            Owner.Dispatcher.BeginInvoke(new Action(applier.ApplyLinks));
        }
    }

    private sealed class SharedLinksApplier
    {
        public SharedLinksRead read;
        public SharedLinksLoader Loader;

        internal void ApplyLinks()
        {
            // The stored links always change. The page is re-applied only while the shared links
            // section is open.
            Loader.Owner._sharedLinks = read;
            if (Loader.Owner.SectionOpen(SharedLinksKey))
                Loader.Owner.Apply();
        }
    }

    private sealed class BandwidthLimitDialog
    {
        public StackPanel stack;
        public TextBox up;
        public TextBox down;
        public TextBlock error;
        public TextBox from;
        public TextBox to;
        public CloudBandwidthLimit chosen;
        public CheckBox weekdays;
        public Window win;

        /// <summary>
        /// Adds a label and a right-docked 80-pixel box to the stack. A positive kbps shows as
        /// Mbit/s with up to two decimals in invariant culture, and zero or less leaves the box
        /// empty.
        /// </summary>
        internal TextBox AddLimitRow(string label, int kbps)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var box = new TextBox
            {
                Width = 80,
                Text = kbps > 0 ? CloudBandwidthLimit.ToMbit(kbps).ToString("0.##", CultureInfo.InvariantCulture) : "",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The box is docked and added before the label, so the label, as last child, fills the
            // remaining width.
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = label, Foreground = Ink, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(row);
            return box;
        }

        internal void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Both speeds must parse before the times are checked. chosen is set only once all
            // four boxes parse.
            if (!SpeedLimitInput.TryParse(up.Text, out var upMbit) || !SpeedLimitInput.TryParse(down.Text, out var downMbit))
            {
                error.Text = "Type a number of Mbit/s (for example 1 or 2.5), or leave the box empty.";
                return;
            }
            if (!SpeedLimitInput.TryParseTime(from.Text, out var fromTime) || !SpeedLimitInput.TryParseTime(to.Text, out var toTime))
            {
                error.Text = "Type the times like 07:00 and 17:00, or leave both empty for all day.";
                return;
            }
            // An indeterminate weekdays check box counts as not checked.
            chosen = new CloudBandwidthLimit(CloudBandwidthLimit.FromMbit(upMbit), CloudBandwidthLimit.FromMbit(downMbit),
                                             fromTime, toTime, weekdays.IsChecked.GetValueOrDefault());
            win.DialogResult = true;
        }
    }

    private sealed class DeviceIdMatcher2
    {
        public string id;

        internal bool MatchesDevice(FloSyncDeviceView x) => string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class AccessPopupContext
    {
        public string targetId;
        public string id;
        public FloSyncView Owner;
        public FloSyncAccessView shown;
        /// <summary>
        /// The first item of info is the value passed on by adding back and removing, so those two
        /// need info to hold a value.
        /// </summary>
        public (string, AccessTargetKind, CloudProvider?)? info;
        public AccessTargetKind kind;
        public FloSyncAccessView view;

        internal bool MatchesTargetDevice(FloSyncDeviceView x) =>
            string.Equals(x.DeviceId, targetId, StringComparison.OrdinalIgnoreCase);

        internal bool IsThisPcDevice(FloSyncDeviceView x) =>
            x.IsThisPc && string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase);

        internal void AddBackFromPopup() => Owner.AddPcBackFromPopup(shown, id, info.Value.Item1);

        internal void RemoveFromPopup() => Owner.RemovePcFromPopup(shown, id, info.Value.Item1);

        /// <summary>
        /// The device id is upper-cased before the lookup, so NoFoldersYet must hold upper-case
        /// ids. With no last snapshot, the comparison with true fails and the company folder paths
        /// are returned.
        /// </summary>
        internal IReadOnlyList<string> GetCopyFolders() =>
            Owner._last?.NoFoldersYet.Contains(id.ToUpperInvariant()) == true
                ? Array.Empty<string>()
                : Owner.CompanyFolderPaths();

        internal IReadOnlyList<string> GetFewCopiesLines(IReadOnlyList<string> saved, IReadOnlyList<string> work) =>
            Owner.FewCopiesLines(id, saved, work);

        internal IReadOnlyList<FloSyncHistoryEntry> GetHistory() => Owner.HistoryOf(id, kind);

        internal bool ConfirmRemoval(string name, IReadOnlyList<string> lines) => Owner.ConfirmRemovals(kind, name, lines);

        internal bool ConfirmFewCopiesFlow(string name, IReadOnlyList<string> copies, IReadOnlyList<string> removals) =>
            Owner.ConfirmFewCopies(name, copies, removals);

        internal FloSyncDeleteChoice ChooseRemovalMode(string name, IReadOnlyList<string> lines, string why) =>
            Owner.ChooseRemoval(name, lines, why);

        /// <summary>
        /// Gives null when no override function is set.
        /// </summary>
        internal string GetStopRefusal() => Owner.StopRefusalOverride?.Invoke(id);

        internal AccessSaveResult StopOnComputerResult(IReadOnlyList<string> roots, IReadOnlyList<string> paths) =>
            Owner.StopOnComputerOverride(id, roots, paths);

        /// <summary>
        /// The title changes only when the rename returns a name.
        /// </summary>
        internal void RenameDevicePrompt()
        {
            var name = Owner.RenameDevice(id);
            if (name != null)
                view.SetTitle(name);
        }

        /// <summary>
        /// Hides the popup only if this view is still the one shown. Resetting the history read
        /// time to MinValue makes the history count as never read, and a refresh starts only when a
        /// page source is attached.
        /// </summary>
        internal void OnSaved(AccessSaveResult saved)
        {
            if (ReferenceEquals(Owner.OpenAccessView, view))
                Owner.HidePopup();
            Owner._historyReadUtc = DateTime.MinValue;
            if (Owner._source is not null)
                Owner.RefreshAsync();
        }
    }

    private sealed class StopOnComputerContext
    {
        public IFloSyncPageSource source;
        public AccessPopupContext AccessContext;

        internal string GetStopRefusal() => source.StopOnComputerRefusal(AccessContext.id);

        /// <summary>
        /// Edit rights are worked out from whether the current user is a manager and passed with
        /// the request.
        /// </summary>
        internal AccessSaveResult StopOnComputerSave(IReadOnlyList<string> roots, IReadOnlyList<string> paths) =>
            source.StopOnComputer(AccessContext.id, roots, paths, FloSyncAccess.CanEdit(AccessContext.Owner.IsManager()));
    }

    private sealed class NasChooserContext
    {
        public FloSyncView Owner;
        public HandoverTarget chosen;

        /// <summary>
        /// Runs the chooser on the view's dispatcher thread through InvokeAsync and hands back its
        /// task, which completes with the picked target.
        /// </summary>
        internal Task<HandoverTarget> ChooseNasAsync(IReadOnlyList<HandoverTarget> targets, CancellationToken cancel)
        {
            var invoker = new NasChooserInvoker { ChooserContext = this, targets = targets };
            return Owner.Dispatcher.InvokeAsync(new Func<HandoverTarget>(invoker.ChooseNas)).Task;
        }
    }

    private sealed class NasChooserInvoker
    {
        public IReadOnlyList<HandoverTarget> targets;
        public NasChooserContext ChooserContext;

        /// <summary>
        /// The pick is stored on the context as well as returned.
        /// </summary>
        internal HandoverTarget ChooseNas() =>
            ChooserContext.chosen = ChooserContext.Owner.ChooseNasComputer(targets);
    }

    private sealed class NasCredentialDialog
    {
        /// <summary>
        /// Set by the window's Closed event and checked after the await, so a window closed during
        /// the check is not touched again.
        /// </summary>
        public bool closed;
        public StackPanel stack;
        public TextBlock status;
        public TextBox address;
        public TextBox user;
        public PasswordBox pass;
        public Button ok;
        public CloudCopyService svc;
        public NasCredential result;
        public Window win;

        internal void OnClosed(object sender, EventArgs e) => closed = true;

        internal void AddLabel(string label) =>
            stack.Children.Add(new TextBlock { Text = label, Foreground = Grey, FontSize = 11, Margin = new Thickness(0, 6, 0, 2) });

        /// <summary>
        /// Problems show in dark red and progress in grey. Empty text collapses the status line.
        /// </summary>
        internal void ShowStatus(string text, bool problem)
        {
            status.Text = text;
            status.Foreground = problem ? RedDark : Grey;
            status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void SetFormEnabled(bool on) =>
            address.IsEnabled = user.IsEnabled = pass.IsEnabled = ok.IsEnabled = on;

        /// <summary>
        /// Create returns null and a problem text for bad input. The form is disabled while the
        /// storage is checked, and any exception becomes a failed result carrying its message.
        /// </summary>
        internal async void OnCheckClick(object sender, RoutedEventArgs e)
        {
            string problem = null;
            var credential = NasCredential.Create(address.Text, user.Text, pass.Password, out problem, null);
            if (credential is null)
            {
                ShowStatus(problem, true);
                return;
            }
            SetFormEnabled(false);
            ShowStatus("Checking the box...", false);

            NasCheckResult check;
            try
            {
                check = await svc.CheckNasAsync(credential, CancellationToken.None);
            }
            catch (Exception ex)
            {
                check = new NasCheckResult(false, "Could not check the network storage: " + ex.Message);
            }

            if (closed) return;
            // On failure the form is enabled again so the user can correct the entries.
            if (!check.Ok)
            {
                SetFormEnabled(true);
                ShowStatus(check.Message, true);
                return;
            }
            // The checked credential is kept, and the password box is cleared before the dialog
            // closes with success.
            result = credential;
            pass.Clear();
            win.DialogResult = true;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e) => address.Focus();
    }

    private sealed class FolderPathMatcher
    {
        public string Path;

        /// <summary>
        /// Both paths are canonicalised and then compared ignoring case, so spelling differences
        /// that CanonPath removes do not block a match.
        /// </summary>
        internal bool MatchesRelativePath(FloSyncFolderView f) =>
            string.Equals(FloSyncAccess.CanonPath(f.RelativePath), FloSyncAccess.CanonPath(Path), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class SubTickRowHandlers
    {
        public Grid RowGrid;
        public FloSyncView Owner;
        public SubTickPerson person;
        public SubTickView v;

        internal void OnHoverStart(object sender, MouseEventArgs e) => RowGrid.Background = DHover;

        internal void OnHoverEnd(object sender, MouseEventArgs e) => RowGrid.Background = Brushes.Transparent;

        /// <summary>
        /// Handles the click so it does not bubble further, then applies the sub-tick for this
        /// person's device and name on the row's path.
        /// </summary>
        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Owner.ApplySubTick(person.DeviceId, person.Name, v.Path);
        }
    }

    /// <summary>
    /// Holds the text block and targets for a set-aside line's links. The separator method adds " -
    /// " between links.
    /// </summary>
    private sealed class SetAsideLinkContext
    {
        public TextBlock tb;
        public FloSyncView Owner;
        public string holding;
        public string list;

        internal void AppendSeparator() => tb.Inlines.Add(new Run(" - "));

        internal void OpenHolding() => Owner.OpenSetAsideFolder(holding);

        internal void OpenList() => Owner.OpenListFile(list);
    }

    private sealed class ClearLineContext
    {
        public string key;
        public SetAsideLinkContext Parent;

        /// <summary>
        /// Clears the line by its key through the parent's owning view.
        /// </summary>
        internal void ClearLine2() => Parent.Owner.ClearLine(key);
    }

    private sealed class DeviceIdFilter
    {
        public string id;

        /// <summary>
        /// Compares device ids ignoring case.
        /// </summary>
        internal bool MatchesDevice(FloSyncDeviceView x) => string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase);
    }
}
