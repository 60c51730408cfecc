/*
 * Lets the user pick a sample project folder, has FilingTemplateService confirm and then scan it
 * into a FilingTreeNode tree, and asks the same service to propose a filing template from that
 * tree. A successful browse stores the tree and project name in fields and enables Propose.
 * Propose reads those fields, runs asynchronously with the busy state locking the buttons, and
 * shows either the template text or an error. Save only copies the shown result to the clipboard.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// "Set up a filing structure" — pick a typical project folder, scan it (folder
    /// NAMES only), and ask Flo to propose a filing template drawn from it.
    /// </summary>
    public partial class FilingStructureDialog : Window
    {
        private readonly FilingTemplateService _filing;
        private readonly string _userName;
        private readonly string _companyName;

        /// <summary>
        /// Set together by a successful scan and read by Propose, which returns early while either
        /// is missing.
        /// </summary>
        private FilingTreeNode? _tree;
        private string? _projectName;

        public FilingStructureDialog(FilingTemplateService filing, string userName, string companyName)
        {
            InitializeComponent();
            _filing      = filing;
            _userName    = userName;
            _companyName = companyName;
            TxtFooter.Text = "Folder NAMES only are sent to Claude. File names and contents stay on this computer.";
        }

        private void BtnBrowse_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new FolderBrowserDialog
            {
                Description           = "Pick a typical project folder to use as the example",
                UseDescriptionForTitle = true
            };
            // Cancelling the folder picker leaves the previous path, tree and status untouched.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var path = dlg.SelectedPath;

            // Confirm before anything is scanned or sent.
            if (!_filing.ConfirmSampleScan(this, path)) return;

            TxtFolderPath.Text = path;
            TxtScanStatus.Visibility = Visibility.Visible;
            TxtScanStatus.Text = "Scanning…";

            try
            {
                // An unreadable folder can come back as null or as an exception, and both paths
                // disable Propose so no template is requested from a failed scan.
                _tree = _filing.ScanFolder(path);
                if (_tree == null)
                {
                    TxtScanStatus.Text = "Couldn't read that folder (permission denied or missing).";
                    BtnPropose.IsEnabled = false;
                    return;
                }

                // The project name is the selected folder's last segment, e.g.
                // "C:\Projects\Bridge" gives "Bridge".
                _projectName = new DirectoryInfo(path).Name;

                var folderCount = CountFolders(_tree);
                var fileCount   = SumFiles(_tree);
                TxtScanStatus.Text =
                    $"Found {folderCount:N0} folders and {fileCount:N0} files in \"{_projectName}\". " +
                    "Only the folder names will be sent.";
                BtnPropose.IsEnabled = true;
            }
            catch (Exception ex)
            {
                TxtScanStatus.Text = "Couldn't read that folder (" + ex.Message + ").";
                BtnPropose.IsEnabled = false;
            }
        }

        /// <summary>
        /// Counts the node itself plus every descendant, so a root with two childless subfolders
        /// gives 3.
        /// </summary>
        private static int CountFolders(FilingTreeNode n)
        {
            int c = 1;
            foreach (var ch in n.Children) c += CountFolders(ch);
            return c;
        }

        /// <summary>
        /// Totals FileCount over the whole tree; only this number is displayed, not file names.
        /// </summary>
        private static int SumFiles(FilingTreeNode n)
        {
            int c = n.FileCount;
            foreach (var ch in n.Children) c += SumFiles(ch);
            return c;
        }

        private async void BtnPropose_Click(object? sender, RoutedEventArgs e)
        {
            if (_tree == null || string.IsNullOrWhiteSpace(_projectName)) return;

            SetBusy(true);
            try
            {
                // A non-null text means success; otherwise the error, or a fallback message when
                // the error is also null, is shown in the same result panel.
                var (text, error) = await _filing.ProposeTemplateAsync(
                    _tree, _projectName!, _companyName, _userName);

                if (text != null)
                {
                    TxtResult.Text = text;
                    TxtPlaceholder.Visibility = Visibility.Collapsed;
                    ResultPanel.Visibility    = Visibility.Visible;
                    BtnSaveTemplate.IsEnabled = true;
                }
                else
                {
                    TxtResult.Text  = "⚠ " + (error ?? "Claude didn't return a template.");
                    TxtPlaceholder.Visibility = Visibility.Collapsed;
                    ResultPanel.Visibility    = Visibility.Visible;
                    // Save stays disabled on failure so the warning text can't be copied as a
                    // template.
                    BtnSaveTemplate.IsEnabled = false;
                }
            }
            finally
            {
                // Runs even if the service throws, so the buttons are never left locked; such an
                // exception still escapes this async void handler.
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            ThinkingBadge.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Propose comes back only when a scanned tree exists, so ending a busy period can't
            // enable it before a successful scan.
            BtnPropose.IsEnabled     = !busy && _tree != null;
            BtnBrowse.IsEnabled      = !busy;
            BtnPropose.Content       = busy ? "…" : "Propose template";
        }

        private void BtnSaveTemplate_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A null result text is copied as an empty string; clipboard failures are caught
                // below and reported instead of crashing the dialog.
                System.Windows.Clipboard.SetText(TxtResult.Text ?? "");
                System.Windows.MessageBox.Show(
                    "Template copied to your clipboard.\n\n" +
                    "Saving it as the company default will come once the Architecture agent adds " +
                    "tenant_settings.project_template — for now paste it wherever you keep your filing standards.",
                    "Saved (to clipboard)",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Couldn't copy to clipboard: " + ex.Message,
                    "Save template",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        private void BtnClose_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
