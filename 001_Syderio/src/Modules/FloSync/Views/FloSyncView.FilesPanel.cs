/*
 * Builds pieces of the FloSync view: a repair bar with placeholder health and repair problems for
 * one folder, an alert box for empty folders that still held files, and a file tree with its rows.
 * Listings come from FilesOf, which keeps them per relative path in _files. For a running source
 * it reads them on a background task and redraws the open panel when a listing lands. AddLevel
 * walks the listings depth-first into the folders named in _treeOpen, and FilesPanel turns the
 * rows, repair state, ticks and share flag into the key it hands to Cached. The people panel's
 * skeleton and reset also live here.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;
using Syderio.Modules.FloSync.Services;
using MessageBox = System.Windows.MessageBox;
using FormsMessageBox = System.Windows.Forms.MessageBox;
using Path = System.Windows.Shapes.Path;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView : UserControl
    {
        #region Repairs

        /// <summary>
        /// Returns null when there is no source or no company folder matches rel. Otherwise the
        /// stack holds the health lines first, then at most five problems, then a count of the
        /// rest: eight problems show five lines and "and 3 more".
        /// </summary>
        private UIElement RepairBar(string rel)
        {
            if (_source is null) return null;
            // Both sides go through CanonPath and are compared ignoring case, so the match does
            // not depend on how rel is spelled or cased.
            var folder = _source.AllCompanyFolders().FirstOrDefault(f =>
                string.Equals(FloSyncAccess.CanonPath(f.RelativePath), FloSyncAccess.CanonPath(rel), StringComparison.OrdinalIgnoreCase));
            if (folder is null) return null;
            var problems = _source.PlaceholderRepairProblems(folder.Id);
            var stack = new StackPanel { Margin = new Thickness(14, 4, 14, 2), Tag = "repair-bar:" + folder.Id };
            foreach (var line in _source.PlaceholderHealthOf(folder.Id).Lines(folder.Name, DateTime.Now))
            {
                stack.Children.Add(new TextBlock { Text = line, Foreground = DRed, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Tag = "placeholder-health" });
            }
            foreach (var problem in problems.Take(5))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "“" + problem.Path + "” could not be repaired (" + problem.Retries + " tries): " + problem.Reason,
                    Foreground = DRed, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Tag = "repair-problem"
                });
            }
            if (problems.Count > 5)
                stack.Children.Add(new TextBlock { Text = "and " + (problems.Count - 5) + " more", Foreground = DimTextBrush, FontSize = 11.5 });
            var button = new TextBlock
            {
                Text = "Repair placeholders",
                Foreground = DGrey,
                FontSize = 11.5,
                Cursor = Cursors.Hand,
                TextDecorations = TextDecorations.Underline,
                ToolTip = "Placeholders Windows cannot open or delete are removed and made again, and files kept under a folder deleted elsewhere show again",
                Tag = "repair-placeholders"
            };
            // Marking the click handled keeps it from bubbling on to handlers of enclosing
            // elements before the repair request is made.
            button.MouseLeftButtonUp += (_, e) => { e.Handled = true; RepairPlaceholders(folder.Id); };
            stack.Children.Add(button);
            return stack;
        }

        /// <summary>
        /// Yields the same values RepairBar draws: the folder id, each problem's path with its
        /// retry count, and each health line. FilesPanel joins them into its key, so a change in
        /// any of them gives a new key.
        /// </summary>
        private IEnumerable<string> RepairSig(string rel)
        {
            if (_source is null) yield break;
            FloSyncFolder folder = null;
            // The lookup sits apart in a try/catch, because C# does not allow yield return inside
            // a try block that has a catch clause. A failed lookup leaves folder null, and the
            // sequence is empty.
            try { folder = _source.AllCompanyFolders().FirstOrDefault(f =>
                string.Equals(FloSyncAccess.CanonPath(f.RelativePath), FloSyncAccess.CanonPath(rel), StringComparison.OrdinalIgnoreCase)); }
            catch { }
            if (folder is null) yield break;
            yield return folder.Id;
            foreach (var problem in _source.PlaceholderRepairProblems(folder.Id)) yield return problem.Path + "#" + problem.Retries;
            foreach (var line in _source.PlaceholderHealthOf(folder.Id).Lines(folder.Name, DateTime.Now)) yield return line;
        }

        /// <summary>
        /// A null reply from RequestPlaceholderRepair is taken as accepted and replaced with the
        /// default wording. Any text that comes back is shown instead, and the flag passed to
        /// ShowAddMessage records whether such text came back. The message is also stored and
        /// returned, so a caller can read it.
        /// </summary>
        internal string RepairPlaceholders(string folderId)
        {
            var fix = _source is null ? "FloSync is not running on this PC." : _source.RequestPlaceholderRepair(folderId);
            var message = fix ?? "Placeholders are checked and repaired at the next pass.";
            LastDeleteEverywhereMessage = message;
            ShowAddMessage(message, fix != null);
            return message;
        }

        #endregion

        #region Empty-folder file alerts

        // An empty folder that still held files is shown here as an alert.
        // Nothing in this section removes or changes it.

        internal Func<IReadOnlyList<EmptyFolderFileAlert>> EmptyFileAlertsOverride { get; set; }

        // The written wording, so a test can hold the screen to it without
        // depending on how text is laid out.
        internal IReadOnlyList<string> EmptyFileAlertTexts =>
            LogicalDescendants(_emptyFilesHost).OfType<TextBlock>()
                .Where(t => Equals(t.Tag, "empty-file-alert")).Select(t => t.Text).ToList();

        /// <summary>
        /// The override, when set, replaces the service. A missing service or one that throws
        /// yields an empty list, so the alert box is just left out.
        /// </summary>
        private IReadOnlyList<EmptyFolderFileAlert> EmptyFileAlertsNow()
        {
            if (EmptyFileAlertsOverride != null) return EmptyFileAlertsOverride();
            try { return _service?.EmptyFolderFileAlerts() ?? Array.Empty<EmptyFolderFileAlert>(); }
            catch { return Array.Empty<EmptyFolderFileAlert>(); }
        }

        private void UpdateEmptyFileAlerts()
        {
            // Clearing comes before the early returns, so alerts from an earlier build vanish in a
            // server window, for a non-owner or when none remain.
            _emptyFilesHost.Children.Clear();
            if (_serverWindow || !IsOwner()) return;
            var alerts = EmptyFileAlertsNow();
            if (alerts.Count == 0) return;
            var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            foreach (var alert in alerts)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = alert.Text, Foreground = DRed, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 6), Tag = "empty-file-alert",
                    ToolTip = "Seen by " + alert.Machine + " " + FloSyncText.When(alert.CheckedUtc) + ". Nothing is changed automatically."
                });
            }
            // All alerts share one red-bordered box instead of one box each.
            _emptyFilesHost.Children.Add(new Border
            {
                Background = DBody, BorderBrush = DRed, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 12), SnapsToDevicePixels = true,
                Child = stack
            });
        }

        #endregion

        #region File tree

        internal Func<string, FloSyncFileListingResult> FilesOverride { get; set; }

        /// <summary>
        /// True when an override listing or tree exists, even with no running source.
        /// </summary>
        private bool FilesSourceAvailable() => FilesOverride != null || AccessTreeOverride != null || _source != null;

        /// <summary>
        /// Works in two modes. With an override, or with only a tree override, it lists
        /// synchronously and keeps the result for FilesEvery. Otherwise it returns whatever _files
        /// holds, which is null before the first read finishes, and starts a background listing
        /// when one is due. In each entry of _files, the third item marks a read in progress.
        /// </summary>
        private FloSyncFileListingResult FilesOf(string rel)
        {
            if (FilesOverride != null || (AccessTreeOverride != null && _source == null))
            {
                // A result younger than FilesEvery is reused. Failures are stored too, so a
                // throwing override is retried only after the interval.
                if (_files.TryGetValue(rel, out var cached) && cached.Result != null && DateTime.UtcNow - cached.At < FilesEvery) return cached.Result;
                FloSyncFileListingResult value;
                try { value = FilesOverride != null ? FilesOverride(rel) : FromTree(AccessTreeOverride, rel); }
                catch (Exception err) { value = FloSyncFileListingResult.Failed(err.Message); }
                _files[rel] = (value, DateTime.UtcNow, false);
                return value;
            }

            if (_source is null) return FloSyncFileListingResult.Failed("FloSync is not running on this PC.");
            _files.TryGetValue(rel, out var read);
            // A read is due when nothing is held, the result is older than FilesEvery, or its time
            // lies in the future, as after the clock is set back.
            var due = read.Result is null || DateTime.UtcNow - read.At >= FilesEvery || DateTime.UtcNow < read.At;
            if (due && !read.Item3)
            {
                var root = FloSyncAccess.RootOf(_source.Site);
                // The entry is flagged as reading before the task starts, keeping the old result.
                // Rebuilds that run while the read is going return that result and do not start a
                // second read.
                _files[rel] = (read.Result, read.At, true);
                _ = System.Threading.Tasks.Task.Run(() => FloSyncFileListing.List(root, rel, 500)).ContinueWith(t =>
                {
                    // A faulted task is turned into a failed result carrying the base exception's
                    // message. A cancelled task has no exception, so it falls back to "could not
                    // be read".
                    var result = t.IsCompletedSuccessfully ? t.Result : FloSyncFileListingResult.Failed(t.Exception?.GetBaseException().Message ?? "could not be read");
                    // The write to _files and the rebuild run on the dispatcher, the same thread
                    // that reads them. The rebuild happens only when the open files path covers
                    // rel, so listings for closed folders are stored but draw nothing.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _files[rel] = (result, DateTime.UtcNow, false);
                        if (_filesOpenPath != null && FloSyncAccess.Covers(_filesOpenPath, rel)) RebuildFolders(_last);
                    }));
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            return read.Result;
        }

        /// <summary>
        /// Every child of the tree is shown as a folder with size zero and the minimum date, sorted
        /// by the current culture ignoring case. No overflow count or problem is set.
        /// </summary>
        private static FloSyncFileListingResult FromTree(IFolderTree tree, string rel) =>
            new(tree.Children(rel).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new FloSyncFileEntry(n, true, 0L, DateTime.MinValue, false)).ToList(), 0, null);

        private UIElement FilesPanel(string rel, int depth)
        {
            // Holds rows in display order. Note rows have no entry and take a path of rel plus a
            // suffix such as "|reading", so each still gets a distinct tag.
            var lines = new List<(FloSyncFileEntry Entry, string Path, int Level, string Note)>();
            AddLevel(lines, rel, 0);
            // Whether the file is on this PC is part of each row's signature, so a file going
            // cloud-only redraws even when its name is unchanged.
            var rows = string.Join("\n", lines.Select(l => (l.Entry?.Name ?? l.Note) + "|" + l.Level + "|" + l.Entry?.NotOnThisPc));
            var repairSig = string.Join(";", RepairSig(rel));
            // Tick views are fetched only for folder rows.
            var ticks = TickViewsFor(lines.Where(l => l.Entry?.IsFolder == true).Select(l => l.Path));
            var tickSig = TickSig(ticks);
            var share = ShareButtonsShown() ? "share" : "";
            // The key holds everything the panel draws, so a change in rows, repair state, ticks
            // or share buttons gives a new key. Nested panels are indented eight pixels per depth.
            return Cached("files:" + rel, rows + "|repair:" + repairSig + "|ticks:" + tickSig + "|" + share,
                () => new StackPanel { Margin = new Thickness(14 + depth * 8, 4, 14, 14), Children = { new FileRowBuilder { Owner = this, relativePath = rel, depth = depth, lines = lines, ticks = ticks }.BuildPanel() } });
        }

        /// <summary>
        /// Recurses depth-first, so an open folder's rows come right after its own row, one level
        /// deeper. For example, with "B" open under "A", the order is A/B at level 0, B's children
        /// at level 1, then A's later entries at level 0.
        /// </summary>
        private void AddLevel(List<(FloSyncFileEntry Entry, string Path, int Level, string Note)> lines, string rel, int level)
        {
            var result = FilesOf(rel);
            // A null result means the first read is still running, so a "Reading" note stands in
            // for the rows.
            if (result is null) { lines.Add((null, rel + "|reading", level, "Reading the folder...")); return; }
            if (result.Problem != null) { lines.Add((null, rel + "|problem", level, result.Problem)); return; }
            if (result.Entries.Count == 0) { lines.Add((null, rel + "|empty", level, "This folder is empty.")); return; }
            foreach (var entry in result.Entries)
            {
                var path = FloSyncAccess.Join(rel, entry.Name);
                lines.Add((entry, path, level, null));
                if (entry.IsFolder && _treeOpen.Contains(path)) AddLevel(lines, path, level + 1);
            }
            // "N0" with the invariant culture groups digits with commas, so 1234 shows as "1,234".
            if (result.More > 0) lines.Add((null, rel + "|more", level,
                "and " + result.More.ToString("N0", CultureInfo.InvariantCulture) + " more. Open the folder in Explorer to see them all."));
        }

        /// <summary>
        /// Uses seven columns: the indent, arrow, icon, name (which takes the free width), size and
        /// date, tick and share. The indent is 10 + 18 per level, so level 2 starts at 46 pixels.
        /// </summary>
        private UIElement TreeLine(FloSyncFileEntry e, string path, int level, string note, SubTickView ticks = null)
        {
            var row = new Grid
            {
                Background = Brushes.Transparent,
                MinHeight = 26,
                Tag = (e is null ? "tree-note:" : e.IsFolder ? "tree-folder:" : "tree-file:") + path
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10 + level * 18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (e is null)
            {
                var text = new TextBlock { Text = note, Foreground = DimTextBrush, FontSize = 11.5, FontStyle = FontStyles.Italic, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                // A note row spans from the icon column to the tick column and has no menu, arrow
                // or click handling.
                Grid.SetColumn(text, 2); Grid.SetColumnSpan(text, 4);
                row.Children.Add(text);
                return row;
            }
            row.ContextMenu = TreeLineMenu(path);
            var open = e.IsFolder && _treeOpen.Contains(path);
            if (e.IsFolder)
            {
                var arrow = new TextBlock { Text = open ? "▾" : "▸", Foreground = DGrey, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
                Grid.SetColumn(arrow, 1); row.Children.Add(arrow);
                row.Cursor = Cursors.Hand;
                // Only folder rows react to clicks and hover. File rows only show their data.
                row.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; ToggleTreeFolder(path); };
                row.MouseEnter += (_, _2) => row.Background = DHover;
                row.MouseLeave += (_, _2) => row.Background = Brushes.Transparent;
            }
            FrameworkElement icon = e.IsFolder
                ? new Path { Data = Syderio.Modules.FloSync.Views.FloSyncAccessView.FolderGeometry, Width = 16, Height = 13, Stretch = Stretch.Uniform, StrokeThickness = .8, Fill = FolderFill, Stroke = FolderLine }
                : FileIcon();
            icon.VerticalAlignment = VerticalAlignment.Center; icon.HorizontalAlignment = HorizontalAlignment.Left; icon.Margin = new Thickness(2, 0, 0, 0);
            Grid.SetColumn(icon, 2); row.Children.Add(icon);
            var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(new TextBlock { Text = e.Name, Foreground = DText, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300, Tag = "tree-name" });
            if (e.NotOnThisPc)
                name.Children.Add(new TextBlock { Text = "☁", Foreground = CloudMark, FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "tree-cloud", ToolTip = "Not on this PC: it is downloaded when you open it" });
            Grid.SetColumn(name, 3); row.Children.Add(name);
            // Folders get no size or date column, so their name can run into the free space.
            if (!e.IsFolder)
            {
                // Size and date sit against the right edge so they line up from
                // file to file.
                var meta = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 14, 0) };
                meta.Children.Add(new TextBlock { Text = FloSyncFileListing.SizeText(e.Size), Foreground = DGrey, FontSize = 11.5, Width = 70, TextAlignment = TextAlignment.Right, Tag = "tree-size" });
                meta.Children.Add(new TextBlock { Text = FloSyncFileListing.DateText(e.ModifiedUtc), Foreground = DimTextBrush, FontSize = 11.5, Margin = new Thickness(14, 0, 0, 0), Width = 110, Tag = "tree-date" });
                Grid.SetColumn(meta, 4); row.Children.Add(meta);
            }
            // The tick and share slots may return null, and then their columns stay empty with
            // auto width.
            if (TreeTickSlot(e, path, ticks) is { } tick)
            {
                Grid.SetColumn(tick, 5);
                row.Children.Add(tick);
            }
            if (TreeShareSlot(e, path) is { } share)
            {
                Grid.SetColumn(share, 6);
                row.Children.Add(share);
            }
            return row;
        }

        /// <summary>
        /// Draws a small page outline in a 12 by 15 canvas instead of using an image.
        /// </summary>
        private static FrameworkElement FileIcon()
        {
            var canvas = new Canvas { Width = 12, Height = 15 };
            canvas.Children.Add(new Path { Data = Geometry.Parse("M0.5,0.5 L8,0.5 L11.5,4 L11.5,14.5 L0.5,14.5 Z M8,0.5 L8,4 L11.5,4"), Stroke = DGrey, StrokeThickness = 1, Fill = DHead });
            return canvas;
        }

        private void BuildPeopleSkeleton()
        {
            // The hint lies over the search box. It is not hit-testable, so clicks reach the box
            // below it, and it hides once any text is typed.
            var hint = new TextBlock { Text = "Search people", Foreground = DimTextBrush, FontSize = 12, Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            _peopleSearch.TextChanged += (_, _) =>
            {
                hint.Visibility = _peopleSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Each keystroke re-filters with the last snapshot and folder. Before the first
                // fill, _peopleNow is null and nothing is drawn.
                if (_peopleNow is { } now) FillPeople(now.Snap, now.Folder);
            };
            _peopleSearchHost.Children.Add(new Border { Background = DInput, BorderBrush = DLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _peopleSearch });
            _peopleSearchHost.Children.Add(hint);
            _peopleTools.Children.Add(_peopleSearchHost);
            _peopleTools.Children.Add(_peopleChips);
            // The order of these additions is the top-to-bottom order of the panel: a rule, the
            // header, the top block, the tools, then the list.
            _peoplePanel.Children.Add(new Border { Height = 1, Background = DLine });
            _peoplePanel.Children.Add(_peopleHead);
            _peoplePanel.Children.Add(_peopleTop);
            _peoplePanel.Children.Add(_peopleTools);
            _peoplePanel.Children.Add(_peopleList);
        }

        private void ResetPeople()
        {
            // _peopleNow is cleared before the search text, so the TextChanged handler does not
            // refill from the old snapshot. Blanking the signatures means the next fill cannot
            // match any of them and draws afresh.
            _peopleFilter = null; _peopleNow = null;
            _peopleTopSig = _peopleListSig = _peopleChipsSig = "";
            if (_peopleSearch.Text.Length > 0) _peopleSearch.Text = "";
        }

        #endregion

    }
}
