using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Views
{
    /// <summary>
    /// Tree-based folder picker for the Email Archive module.
    ///
    /// Shows the Outlook folder tree as a TreeView: each TreeViewItem shows its own
    /// expand arrow and indents by natural depth, so you can see at a glance which
    /// folder belongs where.
    /// </summary>
    public partial class OutlookFolderPickerDialog : Window
    {
        private readonly OutlookArchiver _archiver;
        private readonly string? _preselectOutlookPath;
        private DispatcherTimer? _slowLoadTimer;

        /// <summary>Full Outlook path of the node the user selected (e.g. "Mailbox - Foo\Inbox\Projects")</summary>
        public string? SelectedOutlookPath { get; private set; }

        public OutlookFolderPickerDialog(OutlookArchiver archiver, string? preselectOutlookPath = null)
        {
            InitializeComponent();
            _archiver = archiver ?? throw new ArgumentNullException(nameof(archiver));
            _preselectOutlookPath = string.IsNullOrWhiteSpace(preselectOutlookPath) ? null : preselectOutlookPath;

            if (_preselectOutlookPath != null)
            {
                txtCurrent.Text = "Currently: " + _preselectOutlookPath;
                txtCurrent.Visibility = Visibility.Visible;
            }

            Loaded += (_, _) => Refresh();
        }

        private async void Refresh()
        {
            pnlOfflineBanner.Visibility = Visibility.Collapsed;
            pnlLoadingBanner.Visibility = Visibility.Visible;
            txtLoadingBanner.Text = "Connecting to Outlook…";
            btnOk.IsEnabled = false;
            treeFolder.ItemsSource = null;

            // GetAllMailFolders enumerates every account/store/folder, which on a mailbox with
            // many accounts + folders can take minutes. So: no hard timeout; after 5s show a calm
            // "still working" note; only show the error if the call actually fails.
            _slowLoadTimer?.Stop();
            _slowLoadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _slowLoadTimer.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself after the first tick so the text is set only
                // once.
                _slowLoadTimer!.Stop();
                txtLoadingBanner.Text =
                    "Reading your Outlook folders — this is normal, can take 2–3 minutes if " +
                    "you have many email accounts and folders. Please wait…";
            };
            _slowLoadTimer.Start();

            List<(string OutlookPath, string DisplayPath)>? folders = null;
            Exception? error = null;
            try
            {
                folders = await System.Threading.Tasks.Task.Run(() =>
                {
                    _archiver.Connect(attachRetries: 3);
                    return _archiver.GetAllMailFolders();
                });
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Runs after both success and failure so the "still working" text can never replace a
            // result or error banner.
            _slowLoadTimer?.Stop();
            _slowLoadTimer = null;
            pnlLoadingBanner.Visibility = Visibility.Collapsed;

            // A null list is treated like a failure; an empty list is not, and just shows an empty
            // tree with OK enabled.
            if (error != null || folders == null)
            {
                Logger.Warn("OutlookFolderPickerDialog connect failed: " + (error?.Message ?? "(no folders returned)"));
                txtBanner.Text = error == null
                    ? "Couldn't reach Outlook — no folders returned."
                    : "Couldn't reach Outlook: " + error.Message;
                pnlOfflineBanner.Visibility = Visibility.Visible;
                btnOk.IsEnabled = false;
                return;
            }

            var roots = OutlookFolderTreeBuilder.Build(folders);
            treeFolder.ItemsSource = roots;
            btnOk.IsEnabled = true;

            // If the caller passed a previously-chosen folder, expand + select it for them.
            if (_preselectOutlookPath != null)
            {
                var path = FindNodePath(roots, _preselectOutlookPath);
                if (path != null)
                    Dispatcher.BeginInvoke(new Action(() => ExpandAndSelect(treeFolder, path, 0)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Walks the tree to find the chain of nodes leading to the one whose OutlookPath matches.
        /// Returns the path from a root node down to the target, or null if not found.
        /// </summary>
        private static List<FolderTreeNode>? FindNodePath(List<FolderTreeNode> roots, string outlookPath)
        {
            foreach (var r in roots)
            {
                var trail = new List<FolderTreeNode> { r };
                if (FindNodePathRec(r, outlookPath, trail))
                    return trail;
            }
            return null;
        }

        private static bool FindNodePathRec(FolderTreeNode node, string target, List<FolderTreeNode> trail)
        {
            // Intermediate grouping nodes have no OutlookPath, so they can never match; only nodes
            // that came from a real folder path are found.
            if (!string.IsNullOrEmpty(node.OutlookPath) &&
                string.Equals(node.OutlookPath, target, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var c in node.Children)
            {
                // The trail holds the current root-to-node chain: a child is pushed before
                // descending and popped on a miss, so on success it runs from root to target.
                trail.Add(c);
                if (FindNodePathRec(c, target, trail)) return true;
                trail.RemoveAt(trail.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// Expands the tree view from the top down along `path`, asking the container
        /// generator to realise each TreeViewItem as we go. The last node in the path
        /// gets selected instead of being expanded further.
        /// </summary>
        private static void ExpandAndSelect(ItemsControl parent, List<FolderTreeNode> path, int index)
        {
            if (index >= path.Count) return;

            var node = path[index];
            // Returns null until WPF has generated the item container, which for nested items
            // happens only after the parent is expanded and laid out.
            var container = parent.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
            if (container == null)
            {
                // Container not realised yet — try again after the UI updates.
                parent.Dispatcher.BeginInvoke(new Action(() => ExpandAndSelect(parent, path, index)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (index == path.Count - 1)
            {
                container.IsSelected = true;
                container.BringIntoView();
            }
            else
            {
                container.IsExpanded = true;
                // Forces layout so the children's containers can be generated before the next
                // level is looked up.
                container.UpdateLayout();
                parent.Dispatcher.BeginInvoke(new Action(() => ExpandAndSelect(container, path, index + 1)),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e) => Refresh();

        private void BtnOk_Click(object sender, RoutedEventArgs e) => TryAccept();

        private void TreeFolder_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click accepts only a node with a path; otherwise it does nothing, with no
            // message, unlike the OK button.
            if (treeFolder.SelectedItem is FolderTreeNode node &&
                !string.IsNullOrEmpty(node.OutlookPath))
            {
                TryAccept();
            }
        }

        private void TryAccept()
        {
            // Header and grouping nodes carry no OutlookPath and are refused, so
            // SelectedOutlookPath is only ever set to a path the archiver returned.
            if (treeFolder.SelectedItem is not FolderTreeNode node ||
                string.IsNullOrEmpty(node.OutlookPath))
            {
                MessageBox.Show(this,
                    "Please pick a real Outlook folder — the top-level mailbox / store header " +
                    "isn't a folder you can map.",
                    "Pick a folder",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedOutlookPath = node.OutlookPath;
            // Setting DialogResult closes the modal dialog; SelectedOutlookPath is assigned first
            // so it is set when ShowDialog returns true.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    /// <summary>
    /// Turns the flat (outlookPath, displayPath) list returned by GetAllMailFolders()
    /// into a properly nested tree we can feed straight into the TreeView.
    /// Each Outlook path is split on the backslash and walked down, creating
    /// intermediate folder nodes as needed.
    /// </summary>
    internal static class OutlookFolderTreeBuilder
    {
        public static List<FolderTreeNode> Build(List<(string OutlookPath, string DisplayPath)> folders)
        {
            // A synthetic root holds the per-account roots so we can hand back a clean list of
            // top-level nodes. It's never returned to the caller.
            var root = new FolderTreeNode { Name = "(root)" };

            foreach (var (outlookPath, _) in folders)
            {
                // Empty segments are dropped, so leading, trailing or doubled backslashes do not
                // create blank nodes; for example "\\A\\B" and "A\B" give the same chain A → B.
                var segments = outlookPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0) continue; // shouldn't happen — skip defensively.

                FolderTreeNode cursor = root;
                for (int i = 0; i < segments.Length; i++)
                {
                    string segment = segments[i];
                    // Names are matched ignoring case, so paths that differ only in case are
                    // merged into one node, and the last such path wins its OutlookPath.
                    var existing = cursor.Children.FirstOrDefault(c =>
                        c.Name.Equals(segment, StringComparison.OrdinalIgnoreCase));

                    if (existing == null)
                    {
                        // Intermediate nodes have no Outlook path of their own — that's fine,
                        // they act as a grouping.
                        existing = new FolderTreeNode { Name = segment };
                        cursor.Children.Add(existing);
                    }

                    cursor = existing;
                }

                // The full Outlook path is what we want back when the user picks this node.
                cursor.OutlookPath = outlookPath;
            }

            // Sorting is done once after every path is inserted, since inserting in sorted order
            // would also need the lookups above to stay ordered.
            SortChildrenRecursive(root);
            return root.Children.ToList();
        }

        private static void SortChildrenRecursive(FolderTreeNode node)
        {
            var sorted = node.Children
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rebuilds the same Children collection rather than replacing it, so the list the tree
            // is bound to keeps its identity.
            node.Children.Clear();
            foreach (var child in sorted)
            {
                node.Children.Add(child);
                SortChildrenRecursive(child);
            }
        }
    }
}
