/*
 * Shows a filterable list of project names in a modal window and reports the one the user commits.
 * The constructor builds a cleaned, sorted master list. Search text swaps the list's source for a
 * filtered copy. Double-click and OK share one commit path, which sets the result only when an
 * item is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syderio.Modules.AiAssistant.Views {
    /// <summary>
    /// Modal list picker for starting a new Project chat: search + double-click/OK
    /// commits <see cref="SelectedProject"/> and closes OK; Cancel closes without it.
    /// </summary>
    public partial class PickProjectDialog : Window {
        /// <summary>
        /// The deduplicated, sorted master list. Filtering never changes it, so clearing the search
        /// shows every name again.
        /// </summary>
        private readonly List<string> _all;

        /// <summary>The picked project name; null when cancelled.</summary>
        public string SelectedProject { get; private set; }

        public PickProjectDialog(IEnumerable<string> projects) {
            InitializeComponent();
            // A null input gives an empty list and blank names are dropped. Names differing only
            // by case collapse to the first one seen, so "Alpha" and "alpha" become "Alpha".
            _all = (projects ?? Enumerable.Empty<string>())
                   .Where(p => !string.IsNullOrWhiteSpace(p))
                   .Distinct(System.StringComparer.OrdinalIgnoreCase)
                   .OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase)
                   .ToList();
            LstProjects.ItemsSource = _all;
            // Focus is set on Loaded so the user can type in the search box as soon as the window
            // shows.
            Loaded += delegate { TxtSearch.Focus(); };
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) {
            string q = (TxtSearch.Text ?? "").Trim();
            // Matching is a case-insensitive substring test on the trimmed query, so " ph "
            // matches "Alpha".
            LstProjects.ItemsSource = q.Length == 0
                                      ? _all
                                      : _all.Where(p => p.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private void LstProjects_MouseDoubleClick(object sender, MouseButtonEventArgs e) { Commit(); }
        private void BtnOk_Click(object sender, RoutedEventArgs e)                       { Commit(); }
        /// <summary>
        /// Setting DialogResult closes the modal window and leaves SelectedProject null.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)                   { DialogResult = false; }

        private void Commit() {
            // With nothing selected, for example after a double-click on empty space, the dialog
            // stays open and shows a hint.
            if (LstProjects.SelectedItem is string p && !string.IsNullOrWhiteSpace(p)) {
                SelectedProject = p;
                DialogResult = true;
            } else {
                MessageBox.Show("Pick a project from the list first.", "Start a project chat",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
