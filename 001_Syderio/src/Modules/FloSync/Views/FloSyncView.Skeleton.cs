/*
 * Builds the folder-list part of the FloSync view and redraws it from each snapshot. BuildSkeleton
 * runs once to wire the search box and to place the fixed hosts in _body. Build then refills those
 * hosts for every snapshot. TopRows merges the drive's rows, the snapshot's folders, Resilio
 * shares and orphan ticks into one sorted list keyed by canonical path. RebuildFolders filters
 * that list by the search text and moves the resulting row elements into the card, reusing cached
 * elements whose signature has not changed. The toggle methods change the shared open state
 * (_filesOpenPath, _treeOpen, _openFolderId) and then rebuild from the stored _last snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FloSync.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Views
{
    public sealed partial class FloSyncView : UserControl
    {
        /// <summary>
        /// Wires the fixed parts once: the search box with its hint overlay, the folder hosts and
        /// the heading. It then stacks every host into _body, where Build and RebuildFolders later
        /// fill them.
        /// </summary>
        private void BuildSkeleton()
        {
            // Filter the folder cards by name or path. Rebuilt only from the cards below it,
            // so the box keeps its own text, caret and focus.
            _searchBox.TextChanged += (_, __) => { _search = _searchBox.Text ?? ""; RebuildFolders(_last); };
            // The hint shares the host panel with the box and ignores hit tests, so clicks on it
            // reach the box underneath. The handler just below shows it only while the box is
            // empty.
            var hint = new TextBlock
            {
                Text = "Search folders",
                Foreground = DimTextBrush,
                FontSize = 12,
                Margin = new Thickness(11, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            _searchBox.TextChanged += (_, __) =>
                hint.Visibility = string.IsNullOrEmpty(_searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // The box's border is added before the hint, so the hint is drawn above the box.
            _searchHost.Children.Add(new Border
            {
                Background = DInput,
                BorderBrush = DLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = _searchBox,
            });
            _searchHost.Children.Add(hint);
            _folderHost.Children.Add(_searchHost);
            _folderHost.Children.Add(_rowsHost);
            BuildAddArea();
            BuildPeopleSkeleton();

            // The heading over the drive's folder list, with the add buttons on its right.
            var heading = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // The star column gives the label all spare width, and the auto column keeps the
            // buttons at their natural size on the right.
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _listLabel = SectionLabel(ListTitle);
            _listLabel.VerticalAlignment = VerticalAlignment.Center;
            // Build replaces this tooltip with one built from DriveLabel() on each refresh.
            _listLabel.ToolTip = "The company folders on " + CompanyDrive.Current.Root;
            heading.Children.Add(_listLabel);

            var addFolder = DarkButton("+ Add folder", true, 28);
            addFolder.Tag = "add-folder";
            addFolder.Click += (_, __) => PickFolderToAdd();
            Grid.SetColumn(addFolder, 1);
            // Holds either the lone add button or a panel with both buttons. Whichever it is, it
            // is added to the heading only outside the server's window.
            UIElement heldAside = addFolder;
            // The second button appears only when a service exists and reports MyCopyAvailable.
            if (_service is not null && _service.MyCopyAvailable)
            {
                var myCopy = DarkButton("Bring in my copy", false, 28);
                myCopy.Tag = "my-copy-button";
                myCopy.ToolTip = "Bring your own copy of a company folder into it. Files that are the "
                    + "same as the server's cost nothing, the others are kept beside the server's with your "
                    + "name. Nothing is deleted.";
                myCopy.Click += (_, __) => OpenMyCopyWizard(null);
                var two = new StackPanel { Orientation = Orientation.Horizontal };
                two.Children.Add(myCopy);
                two.Children.Add(addFolder);
                Grid.SetColumn(two, 1);
                heldAside = two;
            }
            // The server's window offers no adding, and hides the drop area as well.
            if (!_serverWindow) heading.Children.Add(heldAside);
            else _dropHost.Visibility = Visibility.Collapsed;

            // The order of these additions is the top-to-bottom order of the page.
            _body.Children.Add(_emptyFilesHost);
            _body.Children.Add(heading);
            _body.Children.Add(_addMessage);
            _body.Children.Add(_takeoverMessage);
            _body.Children.Add(_pendingHost);
            _body.Children.Add(_myCopyUnfinishedHost);
            _body.Children.Add(_folderHost);
            _body.Children.Add(_dropHost);
            _body.Children.Add(_restHost);
        }

        /// <summary>
        /// Redraws the page for one snapshot, which can be null. With a null snapshot, s?.Problem
        /// is null, so the activity section is still added. The conflicts section is skipped,
        /// because s?.ConflictCopies.Count yields null and null &gt; 0 is false.
        /// </summary>
        private void Build(FloSyncSnapshot s)
        {
            // A pause menu may still be open when the refresh lands. Rebuilding the top of the
            // page under it would tear it away, so the top stays as it is while one is open.
            if (!PauseMenuOpen)
            {
                // The pause menus belong to the top area being rebuilt, so the list of them is
                // cleared along with it.
                _pauseMenus.Clear();
                _top.Children.Clear();
                _top.Children.Add(BuildHeader(s));
                if (PauseControl is not null)
                {
                    _top.Children.Add(BuildPauseArea(s));
                }
                _top.Children.Add(BuildNotices(s));
            }
            // Null until BuildSkeleton has run.
            if (_listLabel is not null)
            {
                _listLabel.Text = ListTitle.ToUpperInvariant();
                _listLabel.ToolTip = "The company folders on " + DriveLabel();
            }
            RebuildFolders(s);
            UpdateAddArea(s);
            UpdateMyCopyUnfinished();
            UpdateEmptyFileAlerts();

            // The lower sections are thrown away and rebuilt on every call, unlike the folder
            // card, which reuses its rows.
            _restHost.Children.Clear();
            if (IsManager())
                AddSection(_restHost, "deleted", "FloDrive Deleted Items", BuildDeletedFolders);
            // Managers see them only in the server's window.
            if (IsOwner() || (_serverWindow && IsManager()))
                AddSection(_restHost, "system", "Syderio's own files", () => BuildSystemFolderCard(s));
            AddResilioRemoveSection();
            if (_serverWindow)
                AddSection(_restHost, "history", "Change history", BuildHistory);
            else if (s?.Problem is null)
            {
                AddSection(_restHost, "activity", "Recent activity", () => BuildActivity(s));
                // Only while some remain: a drive with none gets no empty section.
                if (s?.ConflictCopies.Count > 0)
                    AddSection(_restHost, "conflicts", "Conflict copies: " + s.ConflictCopies.Count,
                        () => BuildConflicts(s));
            }

            AddSharedLinksSection();
            _restHost.Children.Add(BuildFooter(s));
        }

        /// <summary>
        /// Returns the override when one is set, null when there is no source, and otherwise rows
        /// re-read at most once per DriveRowsEvery. The read time is refreshed even when the read
        /// throws, so a failing source is retried only after another interval.
        /// </summary>
        private IReadOnlyList<DriveFolderRow> DriveRowsNow()
        {
            if (DriveFoldersOverride is not null)
            {
                return DriveFoldersOverride();
            }
            if (_source is null)
            {
                return null;
            }
            // A read time later than now means the clock moved back, which also forces a re-read.
            // Example: with a 30 s interval and a read 40 s ago, the rows are read again.
            if (DateTime.UtcNow - _driveRowsReadUtc > DriveRowsEvery || DateTime.UtcNow < _driveRowsReadUtc)
            {
                // A failed read keeps the rows read last time.
                try { _driveRows = _source.DriveFolders(); }
                catch { }
                _driveRowsReadUtc = DateTime.UtcNow;
            }
            return _driveRows;
        }

        /// <summary>
        /// Matches on canonical paths, ignoring case, and returns the first match, or null when no
        /// folder matches.
        /// </summary>
        private static FloSyncFolderView FolderAt(FloSyncSnapshot s, string relativePath)
        {
            return s.Folders.FirstOrDefault(f => string.Equals(
                FloSyncAccess.CanonPath(f.RelativePath),
                FloSyncAccess.CanonPath(relativePath),
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Fills a dictionary keyed by canonical path, ignoring case, in four passes: drive rows,
        /// snapshot folders, Resilio shares, then orphan ticks. A later pass overwrites an earlier
        /// row at the same key, except that shares never replace a FloSync row.
        /// </summary>
        internal List<DriveListRow> TopRows(FloSyncSnapshot s)
        {
            var rows = new Dictionary<string, DriveListRow>(StringComparer.OrdinalIgnoreCase);
            // A null from DriveRowsNow counts as no drive rows.
            foreach (var r in DriveRowsNow() ?? Array.Empty<DriveFolderRow>())
            {
                if (string.IsNullOrWhiteSpace(r.Name)) continue;
                // Looks the folder up by its id first and falls back to its path when there is no
                // id or no id match.
                var folder = (r.FolderId is not null ? s.Folders.FirstOrDefault(x => x.Id == r.FolderId) : null)
                    ?? FolderAt(s, r.RelativePath);

                // A synced mark with no folder of its own that sits inside a synced folder is
                // shown as a plain folder.
                if (r.Kind == DriveFolderKind.FloSync && folder is null
                    && s.Folders.Any(x => FloSyncAccess.StrictlyInside(
                        FloSyncAccess.CanonPath(r.RelativePath), FloSyncAccess.CanonPath(x.RelativePath))))
                {
                    // The key is canonical, but the row keeps the drive's own spelling of the
                    // path.
                    rows[FloSyncAccess.CanonPath(r.RelativePath)] =
                        new DriveListRow(r.Name, r.RelativePath, DriveFolderKind.Plain, null, 0, false);
                    continue;
                }

                if (r.Kind == DriveFolderKind.FloSync && folder is null)
                {
                    // A placeholder view keeps an unconfigured synced folder listed as FloSync. It
                    // uses the name as its id when the drive row has none.
                    folder = new FloSyncFolderView(r.FolderId ?? r.Name, r.Name, r.RelativePath, r.RelativePath,
                        "Not configured yet", 0, 0, 0, 0, 0, 0, null, null, null, false, null, null, null);
                }
                rows[FloSyncAccess.CanonPath(r.RelativePath)] = new DriveListRow(r.Name, r.RelativePath,
                    folder is not null ? DriveFolderKind.FloSync : r.Kind, folder, 0, false);
            }

            // Snapshot folders win over drive rows at the same path. A one-segment path becomes a
            // depth-0 row. A deeper path gets a depth-1 row plus a plain parent row under its
            // first segment when none exists. For example, "A\B\C" adds "A" at depth 0 and "A\B\C"
            // at depth 1.
            foreach (var f in s.Folders)
            {
                var path = FloSyncAccess.CanonPath(f.RelativePath);
                if (path.Length == 0) continue;
                var parts = path.Split('\\');
                if (parts.Length == 1)
                {
                    rows[path] = new DriveListRow(parts[0], parts[0], DriveFolderKind.FloSync, f, 0, false);
                }
                else
                {
                    if (!rows.ContainsKey(parts[0]))
                        rows[parts[0]] = new DriveListRow(parts[0], parts[0], DriveFolderKind.Plain, null, 0, false);
                    rows[path] = new DriveListRow(f.Name, path, DriveFolderKind.FloSync, f, 1, false);
                }
            }

            // Shares are keyed by their bare name, so they only collide with top-level rows of
            // that name.
            foreach (var share in s.Takeover?.ResilioShares ?? Array.Empty<ResilioShareView>())
            {
                if (!rows.TryGetValue(share.Name, out var existing) || existing.Kind != DriveFolderKind.FloSync)
                    rows[share.Name] = new DriveListRow(share.Name, share.Name, DriveFolderKind.Resilio, null, 0, false);
            }

            // A tick on an existing row just flags it as orphaned. Otherwise a plain orphan row is
            // added, at depth 1 when its path has a separator.
            foreach (var tick in s.OrphanTicks)
            {
                var path = FloSyncAccess.CanonPath(tick);
                if (path.Length == 0) continue;
                if (rows.TryGetValue(path, out var existing))
                    rows[path] = existing with { Orphan = true };
                else
                    rows[path] = new DriveListRow(path, path, DriveFolderKind.Plain, null,
                        path.Contains('\\') ? 1 : 0, true);
            }

            // Sorting by canonical path, with the separator ranked below every name character,
            // puts each child directly after its parent, as "A" comes before "A\B" and "A\B"
            // before "A B".
            return rows.Values
                .OrderBy(r => FloSyncAccess.CanonPath(r.RelativePath).Replace('\\', '\u0001'), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Takes the first FloSync row in list order, falls back to the snapshot's first folder,
        /// and returns null when there are neither.
        /// </summary>
        private string FirstFloSyncFolderId(FloSyncSnapshot s)
        {
            var id = TopRows(s).FirstOrDefault(r => r.Folder is not null)?.FolderId;
            if (id is null)
            {
                var first = s.Folders.FirstOrDefault();
                if (first is null)
                {
                    return null;
                }
                id = first.Id;
            }
            return id;
        }

        /// <summary>
        /// A path strictly below the folder whose files are open toggles a tree node inside that
        /// view; any other path toggles the files view itself. For example, with "A" open, "A\B"
        /// opens or closes a subfolder, while "A" closes the view.
        /// </summary>
        internal void ToggleExpand(string relativePath)
        {
            var path = FloSyncAccess.CanonPath(relativePath);
            if (_filesOpenPath is not null && path.Length > _filesOpenPath.Length
                && FloSyncAccess.Covers(_filesOpenPath, path))
            {
                ToggleTreeFolder(path);
                return;
            }
            ToggleFiles(path);
        }

        /// <summary>
        /// Clicking the open path closes it, and any other path opens it instead. Both cases clear
        /// the tree. Opening also closes the open folder and drops any _files entry for the path.
        /// </summary>
        internal void ToggleFiles(string relativePath)
        {
            var path = FloSyncAccess.CanonPath(relativePath);
            var opening = !string.Equals(_filesOpenPath, path, StringComparison.OrdinalIgnoreCase);
            _filesOpenPath = opening ? path : null;
            _treeOpen.Clear();
            if (opening)
            {
                _openFolderId = null;
                _files.Remove(path);
            }
            RebuildFolders(_last);
        }

        /// <summary>
        /// HashSet.Remove returns false when the path was absent, so that case opens the folder and
        /// drops its _files entry, and the else branch handles closing.
        /// </summary>
        internal void ToggleTreeFolder(string relativePath)
        {
            var path = FloSyncAccess.CanonPath(relativePath);
            if (!_treeOpen.Remove(path))
            {
                _treeOpen.Add(path);
                _files.Remove(path);
            }
            else
            {
                // Closing a folder closes everything opened beneath it.
                foreach (var inner in _treeOpen.Where(x => FloSyncAccess.Covers(path, x)).ToList())
                {
                    _treeOpen.Remove(inner);
                }
            }
            RebuildFolders(_last);
        }

        /// <summary>
        /// The files path comes first, then the tree nodes in name order, ignoring case.
        /// </summary>
        internal IReadOnlyList<string> ExpandedFolders =>
            (_filesOpenPath is null ? Array.Empty<string>() : new[] { _filesOpenPath })
                .Concat(_treeOpen.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                .ToList();

        internal string FilesOpenPath => _filesOpenPath;

        /// <summary>
        /// Ids are compared exactly. Opening a folder closes the files view and tree and resets the
        /// people state. It ends with Apply() rather than RebuildFolders.
        /// </summary>
        internal void ToggleFolder(string id)
        {
            var opening = !string.Equals(_openFolderId, id, StringComparison.Ordinal);
            _openFolderId = opening ? id : null;
            if (opening)
            {
                _filesOpenPath = null;
                _treeOpen.Clear();
                ResetPeople();
            }
            Apply();
        }

        internal string OpenFolderId => _openFolderId;

        /// <summary>
        /// Setting Text raises the box's TextChanged handlers, which store the search and rebuild
        /// the list.
        /// </summary>
        internal void SetSearch(string text)
        {
            _searchBox.Text = text;
        }

        /// <summary>
        /// Empty while the message is hidden, whatever text it still holds.
        /// </summary>
        internal string AddMessageText =>
            _addMessage.Visibility != Visibility.Visible ? "" : _addMessage.Text;

        /// <summary>
        /// Shows the search box according to ShowSearch, counting no rows while there is a problem
        /// or no snapshot. It keeps the single card in _rowsHost, moves the built rows into it and
        /// prunes the row cache.
        /// </summary>
        private void RebuildFolders(FloSyncSnapshot s)
        {
            var count = s is null || s.Problem is not null ? 0 : TopRows(s).Count;
            _searchHost.Visibility = FloSyncFolderRows.ShowSearch(count) ? Visibility.Visible : Visibility.Collapsed;
            if (_card is null)
            {
                _card = DarkCard(_cardStack, new Thickness(0, 0, 0, 14));
            }
            // The host is reset only when it holds anything other than exactly the card.
            if (_rowsHost.Children.Count != 1 || _rowsHost.Children[0] != _card)
            {
                _rowsHost.Children.Clear();
                _rowsHost.Children.Add(_card);
            }
            var rows = BuildFolderCard(s);
            SyncChildren(_cardStack, rows);

            // Forget cached rows that are no longer on the card.
            var keep = new HashSet<UIElement>(rows);
            // The keys are copied to a list first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var key in _rowCache.Where(kv => !keep.Contains(kv.Value.Item2)).Select(kv => kv.Key).ToList())
            {
                _rowCache.Remove(key);
            }
        }

        /// <summary>
        /// Makes <paramref name="host"/> hold exactly <paramref name="want"/>, in that order,
        /// moving the elements that are already there instead of rebuilding them.
        /// </summary>
        internal static void SyncChildren(Panel host, IReadOnlyList<UIElement> want)
        {
            var wanted = new HashSet<UIElement>(want);
            // Unwanted children are removed from the back, so the indices still to be visited stay
            // valid.
            for (var i = host.Children.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(host.Children[i]))
                {
                    host.Children.RemoveAt(i);
                }
            }
            // Places each wanted element at index i. One already further along in the host is
            // taken out there first. Example: host [B, A] and want [A, B]: at i=0, A is removed
            // from index 1 and inserted at 0, giving [A, B], and i=1 already matches.
            for (var i = 0; i < want.Count; i++)
            {
                if (i < host.Children.Count && host.Children[i] == want[i]) continue;
                var at = host.Children.IndexOf(want[i]);
                if (at > i)
                {
                    host.Children.RemoveAt(at);
                }
                if (at == i) continue;
                // A WPF element can have only one logical parent, so it is detached from another
                // panel or decorator before being inserted here.
                var parent = LogicalTreeHelper.GetParent(want[i]);
                if (parent is Panel panel && panel != host)
                {
                    panel.Children.Remove(want[i]);
                }
                else if (parent is Decorator decorator)
                {
                    decorator.Child = null;
                }
                host.Children.Insert(Math.Min(i, host.Children.Count), want[i]);
            }
            // Trims anything still left past the wanted count.
            while (host.Children.Count > want.Count)
            {
                host.Children.RemoveAt(host.Children.Count - 1);
            }
        }

        /// <summary>
        /// Returns the stored element while its signature string equals sig; otherwise it builds a
        /// new element and replaces the entry. Callers choose sig so that a change in shown content
        /// changes it.
        /// </summary>
        private UIElement Cached(string key, string sig, Func<UIElement> make)
        {
            if (_rowCache.TryGetValue(key, out var hit) && hit.Item1 == sig)
            {
                return hit.Item2;
            }
            var made = make();
            _rowCache[key] = (sig, made);
            return made;
        }

        /// <summary>
        /// Without a margin the card gets 12 below. ClipToBounds keeps children within the border's
        /// bounds.
        /// </summary>
        private static Border DarkCard(UIElement child, Thickness? margin = null)
        {
            return new Border
            {
                Background = DBody,
                BorderBrush = DLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = margin ?? new Thickness(0, 0, 0, 12),
                Child = child,
                SnapsToDevicePixels = true,
                ClipToBounds = true,
            };
        }

        /// <summary>
        /// With no snapshot it shows "Starting" with a syncing badge, and with a problem it shows
        /// the problem text with an error badge. Either entry is cached under "problem" with the
        /// text as its signature, so the same text reuses the element.
        /// </summary>
        private List<UIElement> BuildFolderCard(FloSyncSnapshot s)
        {
            var items = new List<UIElement>();
            if (s is null || s.Problem is not null)
            {
                var text = s?.Problem ?? "Starting";
                items.Add(Cached("problem", text, () =>
                {
                    var grid = new Grid { Margin = new Thickness(14, 12, 14, 12) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.Children.Add(Icon(s?.Problem is not null ? "badge-error-32.png" : "badge-syncing-32.png",
                        32, DPurpleSoft, 6));
                    var line = new TextBlock
                    {
                        Text = text,
                        Foreground = DText,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 0, 0),
                    };
                    Grid.SetColumn(line, 1);
                    grid.Children.Add(line);
                    return grid;
                }));
                return items;
            }

            // A row is kept when its name contains the trimmed query, or when a snapshot folder
            // whose name or path contains it lies under the row. For example, "inv" keeps row
            // "Finance" because of folder "Finance\Invoices".
            var q = _search.Trim();
            var rows = TopRows(s).Where(r =>
                q.Length == 0
                || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Folders.Any(f =>
                    (f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || f.RelativePath.Contains(q, StringComparison.OrdinalIgnoreCase))
                    && FloSyncAccess.Covers(r.RelativePath, FloSyncAccess.CanonPath(f.RelativePath))))
                .ToList();
            // The message tells a search with no hits apart from a drive with no folders.
            if (rows.Count == 0)
            {
                var text = q.Length > 0 ? "No folder matches “" + q + "”." : "No folders on " + DriveLabel() + " yet.";
                items.Add(Cached("empty", text, () => new TextBlock
                {
                    Text = text,
                    Foreground = DGrey,
                    FontSize = 12,
                    Margin = new Thickness(14, 12, 14, 12),
                }));
            }

            // The open folder is gone from the list and from the snapshot: nothing stays open.
            if (_openFolderId is not null
                && !rows.Any(r => r.FolderId == _openFolderId)
                && !s.Folders.Any(f => f.Id == _openFolderId))
            {
                _openFolderId = null;
            }

            // Roles are read once per build. The first flag is passed by reference so AddRow can
            // mark the first row across calls.
            var owner = IsOwner();
            var manager = IsManager();
            var first = true;
            foreach (var row in rows)
            {
                AddRow(items, s, row, owner, manager, ref first);
            }
            return items;
        }
    }
}
