/*
 * Collects a folder root as a path, a marker, and a type. Index 0 means "extract"; index 1 means
 * "fixed", which pins the path to one project name. The properties read and trim the controls
 * live, so callers read them after the dialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.TimeTracker.Views;

public partial class AddRootDialog : Window
{
    public string RootPath => TxtPath.Text.Trim();
    public string Marker => TxtMarker.Text.Trim();
    /// <summary>
    /// Null unless the fixed type is selected, so extract roots never carry a project name.
    /// </summary>
    public string? FixedProjectName => CmbType.SelectedIndex == 1 ? TxtProjectName.Text.Trim() : null;
    public string RootType => CmbType.SelectedIndex == 0 ? "extract" : "fixed";

    public AddRootDialog()
    {
        InitializeComponent();
    }

    private void CmbType_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers the selection event firing before PnlFixedName has been assigned
        // during initialisation.
        if (PnlFixedName != null)
            PnlFixedName.Visibility = CmbType.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Select folder" };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtPath.Text = dialog.SelectedPath;
            // Auto-fill marker from folder name if empty
            if (string.IsNullOrWhiteSpace(TxtMarker.Text))
            {
                // Path.GetFileName takes the last segment, so C:\Work\Alpha gives Alpha.
                var folderName = Path.GetFileName(dialog.SelectedPath);
                TxtMarker.Text = folderName;
            }
        }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Only the marker and, for fixed roots, the project name are required; the path itself is
        // not checked here.
        if (string.IsNullOrWhiteSpace(Marker))
        {
            MessageBox.Show("Please enter a folder marker.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (RootType == "fixed" && string.IsNullOrWhiteSpace(FixedProjectName))
        {
            MessageBox.Show("Please enter a project name for this fixed path.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
