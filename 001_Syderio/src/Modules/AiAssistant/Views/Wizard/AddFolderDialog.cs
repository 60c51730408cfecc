/*
 * Two small modal prompts for naming a folder. FolderNamePrompt takes one name for a real
 * directory inside a parent path, checks it against the file system's invalid-name characters, and
 * previews whether the directory already exists on disk. AddFolderDialog works only on template
 * paths: it offers the template's folders as parents, joins parent and name with a forward slash,
 * and returns the result in NewFolderPath. Both recompute their preview on every text or selection
 * change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Views.Wizard
{
    /// <summary>
    /// Tiny prompt — a single name box for a new folder directly inside a
    /// parent path. FolderName is empty on cancel.
    /// </summary>
    public partial class FolderNamePrompt : Window
    {
        public string FolderName { get; private set; } = "";
        private readonly string _parent;

        public FolderNamePrompt(string parent)
        {
            InitializeComponent();
            _parent = parent ?? "";
            TxtParent.Text = "Inside:  " + _parent;
            TxtName.Focus();
            TxtName.TextChanged += (_, _) => UpdatePreview();
            // Called once here so the hint shows before anything is typed.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            string name = (TxtName?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name)) { TxtPreview.Text = "Type a name — Syderio will create the folder on disk and link the purpose to it."; return; }
            // Invalid names stop here, so the existence check below runs only on names that could
            // actually be created.
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) { TxtPreview.Text = "⚠ That name contains characters Windows doesn't allow."; return; }
            string full = System.IO.Path.Combine(_parent, name);
            // Example: parent C:\Jobs and name Site give C:\Jobs\Site, and an existing directory
            // is accepted rather than rejected.
            TxtPreview.Text = System.IO.Directory.Exists(full)
                ? "Already exists:  " + full + "  — that's fine, the purpose will be linked to it."
                : "Will create:  " + full;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string name = (TxtName?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name)) { MessageBox.Show(this, "Type a folder name first.", "New folder", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            FolderName = name;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { FolderName = ""; DialogResult = false; }
    }

    /// <summary>
    /// Simple modal for adding a new folder to the template. Shows a text
    /// box for the folder name + a dropdown for the parent folder (from
    /// the existing template). Live preview of the resulting path.
    ///
    /// Returns the new path via the public NewFolderPath property after
    /// DialogResult = true.
    /// </summary>
    public partial class AddFolderDialog : Window
    {
        public string NewFolderPath { get; private set; }

        public AddFolderDialog(ProjectTemplate template)
        {
            InitializeComponent();

            // The empty Tag marks top level, and both UpdatePreview and BtnAdd_Click treat an
            // empty or missing Tag as having no parent.
            CboParent.Items.Add(new ComboBoxItem { Content = "(top-level)", Tag = "" });
            // Sorting by path while ignoring case keeps nested paths such as admin/Notes directly
            // under admin.
            foreach (var f in template.Folders.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            {
                CboParent.Items.Add(new ComboBoxItem { Content = f.Path, Tag = f.Path });
            }
            // This fires SelectionChanged before the handlers below are attached, so no preview is
            // computed yet, and an empty name would clear it anyway.
            CboParent.SelectedIndex = 0;

            TxtName.TextChanged += (_, _) => UpdatePreview();
            CboParent.SelectionChanged += (_, _) => UpdatePreview();
            Loaded += (_, _) => TxtName.Focus();
        }

        private void UpdatePreview()
        {
            string name = TxtName.Text?.Trim() ?? "";
            string parent = (CboParent.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            if (string.IsNullOrEmpty(name))
            {
                TxtPreview.Text = "";
                return;
            }
            // Example: parent "Finance" and name "Invoices" preview as "Finance/Invoices", while
            // top-level gives just "Invoices".
            string full = string.IsNullOrEmpty(parent) ? name : parent + "/" + name;
            TxtPreview.Text = "Will be added as:  " + full;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Enter a folder name.", "Add folder",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Rough validation — reject characters that can't go in a
            // Windows folder name.
            if (name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                MessageBox.Show(this, "Folder name can't contain: / \\ : * ? \" < > |", "Add folder",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string parent = (CboParent.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Built the same way as the preview, so the returned path matches what the user saw.
            NewFolderPath = string.IsNullOrEmpty(parent) ? name : parent + "/" + name;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
